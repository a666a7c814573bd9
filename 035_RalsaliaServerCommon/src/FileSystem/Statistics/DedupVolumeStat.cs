// The statistics of a volume's single instance store that the server's common environment hands to
// the volume's ref count updaters.
using System.Threading;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.FileSystem.Statistics
{
    /// <summary>
    /// Gathers the changes of a volume's counts and adds them to the volume's Stat columns every
    /// "clusteredStatUpdateInterval" milliseconds (each server of the system adds its own), and
    /// once more on stop.
    /// </summary>
    public class DedupVolumeStat : SafeRecursiveTask, IDedupVolumeStat
    {
        private readonly IServerCommonEnvironment environment;
        private readonly Volume volume;
        private long sisPointers;
        private long virtualPointers;
        private long gen1Entries;
        private long gen2Entries;
        private long diffFiles;
        private long smallFiles;
        private long metaSisEntries;

        public DedupVolumeStat(IServerCommonEnvironment environment, Volume volume)
            : base(environment.Scheduler, ConfigParameter.ClusteredStatUpdateInterval, 60000L)
        {
            this.environment = environment;
            this.volume = volume;
            timer = Scheduler.Schedule(t => Flush(), "DedupVolumeStat " + volume.Id);
        }

        /// <summary>
        /// Writes the changes gathered since the last flush; a stopped stat may be stopped again to
        /// write what came after.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            Flush();
        }

        private void Flush()
        {
            long sis = Interlocked.Exchange(ref sisPointers, 0);
            long virtualOnes = Interlocked.Exchange(ref virtualPointers, 0);
            long gen1 = Interlocked.Exchange(ref gen1Entries, 0);
            long gen2 = Interlocked.Exchange(ref gen2Entries, 0);
            long diff = Interlocked.Exchange(ref diffFiles, 0);
            long small = Interlocked.Exchange(ref smallFiles, 0);
            long meta = Interlocked.Exchange(ref metaSisEntries, 0);
            if ((sis | virtualOnes | gen1 | gen2 | diff | small | meta) == 0)
            {
                return;
            }
            environment.Storage.RunUpdate(s => environment.CommonStorageOperations.UpdateVolumeStat(s, volume.Id, sis, virtualOnes, gen1, gen2, diff, small, meta));
        }

        public void UpdateVirtualPointers(int value) { Interlocked.Add(ref virtualPointers, value); }
        public void UpdateSisPointers(int value) { Interlocked.Add(ref sisPointers, value); }
        public void UpdateGen1Entries(int value) { Interlocked.Add(ref gen1Entries, value); }
        public void IncGen2Entries() { Interlocked.Increment(ref gen2Entries); }
        public void UpdateDiffFiles(int value) { Interlocked.Add(ref diffFiles, value); }
        public void UpdateSmallFiles(int value) { Interlocked.Add(ref smallFiles, value); }
        public void IncMetaSisEntries() { Interlocked.Increment(ref metaSisEntries); }
    }
}
