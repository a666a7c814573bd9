namespace Ralsalia.Server.Common.FileSystem.Statistics
{
    /// <summary>
    /// Volume statistics that count nothing, for tools that work on a volume offline.
    /// </summary>
    public class DummyDedupVolumeStat : IDedupVolumeStat
    {
        public void Stop() { }
        public void UpdateVirtualPointers(int value) { }
        public void UpdateSisPointers(int value) { }
        public void UpdateGen1Entries(int value) { }
        public void IncGen2Entries() { }
        public void UpdateDiffFiles(int value) { }
        public void UpdateSmallFiles(int value) { }
        public void IncMetaSisEntries() { }
    }
}
