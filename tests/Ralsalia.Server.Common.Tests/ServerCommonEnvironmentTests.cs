using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Moq;
using Ralsalia.Agent.Tests;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening.DiffFile;
using Ralsalia.Server.Common.Logging;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// The server's common environment as the server program builds it: over the database (the
    /// server's mappings on a SQLite file) and the server's file system (a temporary folder), with
    /// its volumes in the volume table.
    /// </summary>
    public class ServerCommonEnvironmentTests : IDisposable
    {
        /// <summary>
        /// The environment on a machine whose disk reports the given space (the Windows call
        /// itself cannot run here).
        /// </summary>
        private class EnvironmentOnDisk : ServerServiceCommonEnvironment
        {
            private readonly IWin32 win32;

            public EnvironmentOnDisk(IDatabaseEnvironment databaseEnvironment, IFileSystem fileSystem, IWin32 win32)
                : base(databaseEnvironment, fileSystem, null)
            {
                this.win32 = win32;
            }

            public override IWin32 Win32
            {
                get { return win32; }
            }
        }

        /// <summary>
        /// A volume's root on the native file system, whose Windows open call (which cannot run
        /// here) fails with the set error code, after the set number of opens: an open raises what
        /// the native file system raises for that code.
        /// </summary>
        private class NativeVolumeRoot : MountedFileSystem
        {
            public int Error;
            public int OpensBeforeError;

            public NativeVolumeRoot(IFileSystem disk, Volume volume)
                : base(disk, volume.Path)
            {
            }

            public override IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
            {
                if (Error != 0 && OpensBeforeError-- <= 0)
                {
                    Win32Error.ThrowProperIo(Error);
                }
                return base.OpenFile(properties, openMode, accessMask, shareMode, flags);
            }
        }

        private class StopAfter : ITaskBound
        {
            private int files;

            public StopAfter(int files)
            {
                this.files = files;
            }

            public bool TaskShouldStop()
            {
                return --files == 0;
            }
        }

        // The server's registration reports its event on a second connection while the first
        // holds the file, which SQLite makes wait: it gives up after a second.
        private readonly SqliteDatabase sqlite = new SqliteDatabase(timeout: 1);
        private readonly DiskFileSystem disk = new DiskFileSystem();
        private readonly CustomizableConfigProvider config = new CustomizableConfigProvider();
        private readonly DatabaseOnlyEnvironment database;
        private readonly Mock<IWin32> win32 = new Mock<IWin32>();
        private readonly ServerServiceCommonEnvironment environment;

        public ServerCommonEnvironmentTests()
        {
            database = sqlite.Environment;
            database.Storage.RunUpdate(session => database.CommonStorageOperations.SetConfigParam(session, ConfigParameter.SystemVersion, "1"));
            config.SetConfigString(ConfigParameter.ServerGuidLocation, "guid");
            ConfigEnvironment.SetProvider(config);

            environment = new EnvironmentOnDisk(database, disk, win32.Object);
            environment.InitGlobalFileSystems(disk, disk);
        }

        public void Dispose()
        {
            ConfigEnvironment.SetProvider(new CustomizableConfigProvider());
            disk.Dispose();
            sqlite.Dispose();
        }

        private Volume AddVolume(string path, VolumeState state, VolumeUserState userState)
        {
            var volume = new Volume { Name = path, Path = path, State = state, UserState = userState };
            database.Storage.RunUpdate(s => s.Save(volume));
            return volume;
        }

        private void Write(IFileSystem fileSystem, string path, string text)
        {
            using (IFileStream stream = fileSystem.CreateFile(new FileProperties { path = path }))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                stream.Write(data, 0, data.Length);
            }
        }

        private int RefCount(Volume volume, string text)
        {
            Signature signature = SignatureOf(text);
            using (IFileStream entry = disk.OpenFileRead(FileProperties.DiskOnly(volume.Path + @"\" + DedupFileSystem.GetSisPath(signature))))
            {
                return entry == null ? 0 : DedupFileSystem.ReadHeader(entry).RefCount;
            }
        }

        private static Signature SignatureOf(string text)
        {
            using (var calc = new SignatureCalc())
            {
                return calc.CalculateSignature(Encoding.UTF8.GetBytes(text));
            }
        }

        private static void Flush(IFileSystem volumeFileSystem)
        {
            using (var flushed = new ManualResetEvent(false))
            {
                ((IDedupFileSystem)volumeFileSystem).ForceFlush(() => flushed.Set());
                Assert.True(flushed.WaitOne(TimeSpan.FromSeconds(30)));
            }
        }

        [Fact]
        public void TheVolumesComeFromTheVolumeTable()
        {
            AddVolume("blocked", VolumeState.Mounted, VolumeUserState.Blocked);
            Volume unmounted = AddVolume("unmounted", VolumeState.Unmounted, VolumeUserState.Accepting);
            Volume accepting = AddVolume("accepting", VolumeState.Mounted, VolumeUserState.Accepting);
            Volume serviceFiles = AddVolume("service", VolumeState.Mounted, VolumeUserState.Accepting);

            Assert.Equal(accepting, environment.DefaultVolume);
            Assert.Equal(accepting, environment.ServiceFilesVolume);

            config.SetConfigString(ConfigParameter.ServiceFilesVolumeId, unmounted.Id.ToString());
            environment.LoadVolumes();
            Assert.Equal(accepting, environment.ServiceFilesVolume);
            config.SetConfigString(ConfigParameter.ServiceFilesVolumeId, serviceFiles.Id.ToString());
            environment.LoadVolumes();
            Assert.Equal(serviceFiles, environment.ServiceFilesVolume);
            Assert.Throws<Ralsalia.Common.Exceptions.RemoteStorageUnmountedByUserException>(() => environment.VolumeMounter.MountDedupFileSystem(unmounted));
        }

        /// <summary>
        /// The remover goes on where its task stopped it, and the data the CVD alone held goes with
        /// the references once they are written.
        /// </summary>
        [Fact]
        public void ACvdIsRemovedByTheRemoverScanner()
        {
            Volume volume = AddVolume("volume", VolumeState.Mounted, VolumeUserState.Accepting);
            IFileSystem store = environment.VolumeMounter.MountDedupFileSystem(volume);
            Write(store, @"CVD\7\Machine\0\a.txt", "own data");
            Write(store, @"CVD\7\Machine\0\sub\b.txt", "shared data");
            Write(store, @"CVD\8\Machine\0\c.txt", "shared data");
            Flush(store);

            IIterativeScanner remover = environment.CreateCvdRemover(volume, new PvdId(7), new StopAfter(1), false, 0);
            remover.Scan(null, new DummyQueueStatus());
            Assert.NotNull(remover.LastDone);
            remover.Scan(remover.LastDone, new DummyQueueStatus());
            Flush(store);

            Assert.Null(remover.LastDone);
            Assert.False(disk.IsDir(@"volume\CVD\7"));
            Assert.True(disk.Exists(FileProperties.DiskOnly(@"volume\CVD\8\Machine\0\c.txt")));
            Assert.Equal(new[] { 0, 1 }, new[] { RefCount(volume, "own data"), RefCount(volume, "shared data") });
        }

        private static string Read(IFileSystem fileSystem, FileProperties properties)
        {
            using (IFileStream stream = fileSystem.OpenFileRead(properties))
            {
                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                return Encoding.UTF8.GetString(data);
            }
        }

        /// <summary>
        /// The cloner copies a CVD to the task's place on the other volume (data the target holds
        /// already is linked, other data stored there anew, manifests copied as they are), and the
        /// mover then puts it in the CVD's folder there.
        /// </summary>
        [Fact]
        public void ACvdIsCopiedToAnotherVolume()
        {
            Volume source = AddVolume("source", VolumeState.Mounted, VolumeUserState.Accepting);
            Volume target = AddVolume("target", VolumeState.Mounted, VolumeUserState.Accepting);
            IFileSystem from = environment.VolumeMounter.MountDedupFileSystem(source);
            IFileSystem to = environment.VolumeMounter.MountDedupFileSystem(target);
            Write(from, @"CVD\5\Machine\0\a.txt", "own data");
            Write(from, @"CVD\5\Machine\0\sub\b.txt", "shared data");
            using (IFileStream manifest = from.CreateFile(FileProperties.DiskOnly(@"CVD\5\Machine\0\manifest")))
            {
                manifest.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            Write(to, @"CVD\9\c.txt", "shared data");
            int errors = 0;

            IIterativeScanner cloner = environment.CreateCvdCloner(source, target, new PvdId(5), false, new StopAfter(0), 77, () => errors++);
            cloner.Scan(null, new DummyQueueStatus());
            IIterativeScanner mover = environment.CreateOnVolumeMover(target, new StopAfter(0), @"Temp\77\5", @"CVD\5");
            mover.Scan(null, new DummyQueueStatus());
            Flush(to);

            Assert.Equal(0, errors);
            Assert.Equal(new[] { "own data", "shared data", "\u0001\u0002\u0003" }, new[]
            {
                Read(to, new FileProperties { path = @"CVD\5\Machine\0\a.txt" }), Read(to, new FileProperties { path = @"CVD\5\Machine\0\sub\b.txt" }),
                Read(to, FileProperties.DiskOnly(@"CVD\5\Machine\0\manifest"))
            });
            Assert.False(disk.IsDir(@"target\Temp\77\5"));
            Assert.Equal(new[] { 1, 2 }, new[] { RefCount(target, "own data"), RefCount(target, "shared data") });
        }

        /// <summary>
        /// A diff file: its header, its block index and the blocks it holds (null where it holds
        /// none), each block in turn.
        /// </summary>
        private IFileStream DiffFile(string path, long fileLength, params string[] blocks)
        {
            IFileStream stream = disk.OpenFile(FileProperties.DiskOnly(path), FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            long offset = DiffFileHeader.Size + blocks.Length * 8;
            byte[] header = new DiffFileHeader(fileLength, 4, offset).ToByteArray();
            stream.Write(header, 0, header.Length);
            long next = offset;
            foreach (string block in blocks)
            {
                stream.Write(BitConverter.GetBytes(block == null ? 0 : next), 0, 8);
                next += block == null ? 0 : 4;
            }
            foreach (string block in blocks.Where(b => b != null))
            {
                stream.Write(Encoding.ASCII.GetBytes(block), 0, 4);
            }
            return stream;
        }

        /// <summary>
        /// The lower layer's diff file takes the upper one's blocks and length, its index growing
        /// past the blocks that were in its way.
        /// </summary>
        [Fact]
        public void DiffFilesMergeBlockByBlock()
        {
            using (IFileStream lower = DiffFile("lower", 8, "AAAA", "BBBB"))
            using (IFileStream upper = DiffFile("upper", 12, null, "XXXX", "CCCC"))
            {
                environment.DiffFileMerger.Merge(Signature.NullSignature, upper, lower, new DummyQueueStatus());

                lower.Seek(0);
                DiffFileHeader header = DiffFileHeader.ReadHeader(lower);
                var content = new StringBuilder();
                foreach (BlockPosition block in DiffFileStream.LoadBlockIndex(lower, DiffFileStream.GetNumberOfBlocks(header.FileLen, header.BlockSize)))
                {
                    var data = new byte[4];
                    lower.Seek(block.Pos);
                    lower.Read(data, 0, 4);
                    content.Append(Encoding.ASCII.GetString(data));
                }
                Assert.Equal("AAAAXXXXCCCC", content.ToString());
            }
        }

        [Fact]
        public void TheDiskSpaceManagerTellsEachThresholdAsTheDiskFills()
        {
            Volume volume = AddVolume("volume", VolumeState.Mounted, VolumeUserState.Accepting);
            config.SetConfigString(ConfigParameter.WarningServerUsedDiskThresholdPerecentage, "70");
            config.SetConfigString(ConfigParameter.CriticalServerUsedDiskThresholdPerecentage, "90");
            config.SetConfigString(ConfigParameter.ReadDiskSpaceIntervalsSeconds, "0");
            ulong free = 500;
            win32.Setup(w => w.GetDiskFreeSpaceEx("volume")).Returns(() => new DiskFreeSpaceInfo(true, free, 1000, free));
            var events = new System.Collections.Generic.List<DiskSpaceState>();
            environment.DiskSpaceManager.DiskSpaceEvent += (v, state, left) => events.Add(state);

            Assert.Equal(DiskSpaceState.EnoughDiskspace, environment.DiskSpaceManager.GetCurrentDiskSpaceState(volume));
            Assert.True(environment.DiskSpaceManager.HaveEnoughDiskspace(volume, 390));
            Assert.False(environment.DiskSpaceManager.HaveEnoughDiskspace(volume, 410));
            free = 250;
            Assert.Equal(DiskSpaceState.ExceedDiskSpaceWarningThreshold, environment.DiskSpaceManager.GetCurrentDiskSpaceState(volume));
            free = 100;
            Assert.Equal(DiskSpaceState.ExceedDiskSpaceCriticalThreshold, environment.DiskSpaceManager.GetCurrentDiskSpaceState(volume));

            Assert.Equal(new[] { DiskSpaceState.EnoughDiskspace, DiskSpaceState.ExceedDiskSpaceWarningThreshold, DiskSpaceState.ExceedDiskSpaceCriticalThreshold }, events.ToArray());
            Volume stored = database.Storage.RunQuery(s => database.CommonStorageOperations.GetVolume(s, volume.Id));
            Assert.Equal(new[] { 1000L, 100L }, new[] { stored.Capacity, stored.FreeSpace });
        }

        /// <summary>
        /// The counts wait in the transaction log, which is compacted to each entry's net change,
        /// and reach the entries' headers when flushed, also from a log a stopped server left.
        /// </summary>
        [Fact]
        public void AReferenceCountIsUpdatedAndCompacted()
        {
            config.SetConfigString(ConfigParameter.RefCountPreAllocation, "4");
            config.SetConfigString(ConfigParameter.RefCountCompaction, "8");
            Volume volume = AddVolume("volume", VolumeState.Mounted, VolumeUserState.Accepting);
            IFileSystem store = environment.VolumeMounter.MountDedupFileSystem(volume);
            Write(store, @"CVD\1\a.txt", "data");
            Flush(store);
            IFileSystem root = environment.VolumeMounter.MountRawFileSystem(volume);
            var updater = (DelayedRefCountUpdater)environment.CreateRefCountUpdater(root, root, volume, new NullGen2Cache());
            Signature signature = SignatureOf("data");

            for (int i = 0; i < 3; i++)
            {
                updater.IncrementRefCount(signature, new SisHeader.ContextHint(1));
                updater.DecrementRefCount(signature);
            }
            updater.IncrementRefCount(signature, new SisHeader.ContextHint(2));
            updater.IncrementRefCount(signature, new SisHeader.ContextHint(2));

            Assert.Equal(new long[] { 1, 1 }, new long[] { updater.PendingRecords, RefCount(volume, "data") });
            var restarted = (DelayedRefCountUpdater)new WorkTaskTests.TestEnvironment(database, null).CreateRefCountUpdater(root, root, volume, new NullGen2Cache());
            restarted.Flush();
            Assert.Equal(new long[] { 0, 3 }, new long[] { restarted.PendingRecords, RefCount(volume, "data") });
        }

        /// <summary>
        /// A layer is on a volume where a capture or a clone writes its files.
        /// </summary>
        [Fact]
        public void TheLayersOnAVolumeAreTheLayerFoldersThere()
        {
            Volume volume = AddVolume("volume", VolumeState.Mounted, VolumeUserState.Accepting);
            var layer = new ImageIdentifier(4, new ImageVersion(1, 2));
            Write(environment.VolumeMounter.MountDedupFileSystem(volume), layer.ConstructBiVersionPath() + @"\a.txt", "layer data");

            Assert.Equal(new[] { layer }, environment.GetBisOnVolumeFileSystem(environment.VolumeMounter, volume));
        }

        /// <summary>
        /// A volume whose share is lost while its transaction log is written is marked
        /// malfunctioned, with the server's event; a lock on its log leaves it mounted.
        /// </summary>
        [Fact]
        public void AVolumeWhoseShareIsLostIsMalfunctionedButNotOneWhoseLogIsLocked()
        {
            Volume volume = AddVolume("volume", VolumeState.Mounted, VolumeUserState.Accepting);
            var root = new NativeVolumeRoot(disk, volume);
            IRefCountUpdater updater = environment.CreateRefCountUpdater(root, root, volume, new NullGen2Cache());
            updater.IncrementRefCount(SignatureOf("data"), new SisHeader.ContextHint(1));
            Func<VolumeState> state = () => database.Storage.RunQuery(s => database.CommonStorageOperations.GetVolume(s, volume.Id)).State;

            root.Error = Win32Error.LockViolation;
            Assert.Throws<LockViolationException>(() => updater.IncrementRefCount(SignatureOf("data"), new SisHeader.ContextHint(1)));
            Assert.Equal(VolumeState.Mounted, state());

            root.Error = Win32Error.NetworkNameNoLongerAvailable;
            Assert.Throws<RemoteStorageTemporarilyNotAvailableException>(() => updater.IncrementRefCount(SignatureOf("data"), new SisHeader.ContextHint(1)));
            Assert.Equal(VolumeState.Malfunctioned, state());
            Assert.Contains((long)ServerEventMajorCode.VOLUME_MARKED_AS_MALFUNCTIONED,
                            database.Storage.RunQuery(s => s.CreateCriteria(typeof(Entities.Event)).List<Entities.Event>().Select(e => e.ShortDescription.Id).ToList()));
        }

        /// <summary>
        /// The references a volume's ref count updater adds and removes reach the volume's counts in
        /// the volume table, at the latest when the server stops.
        /// </summary>
        [Fact]
        public void TheReferencesOfAVolumeAreCountedInTheVolumeTable()
        {
            Volume volume = AddVolume("volume", VolumeState.Mounted, VolumeUserState.Accepting);
            IFileSystem store = environment.VolumeMounter.MountDedupFileSystem(volume);
            Write(store, @"CVD\1\a.txt", "kept");
            Write(store, @"CVD\1\b.txt", "dropped");
            Flush(store);
            IFileSystem root = environment.VolumeMounter.MountRawFileSystem(volume);
            IRefCountUpdater updater = environment.CreateRefCountUpdater(root, root, volume, new NullGen2Cache());
            updater.IncrementRefCount(SignatureOf("kept"), new SisHeader.ContextHint(1));
            updater.IncrementRefCount(SignatureOf("kept"), new SisHeader.ContextHint(1));
            updater.DecrementRefCount(SignatureOf("dropped"));

            environment.SignalShutdown();
            Assert.Equal(1, database.Storage.RunQuery(s => database.CommonStorageOperations.GetVolume(s, volume.Id)).StatSisPointers);
        }

        /// <summary>
        /// A share lost while the transaction log is compacted marks the volume malfunctioned, and
        /// the changes the log held reach the entries once the share is back.
        /// </summary>
        [Fact]
        public void TheChangesOfALogWhoseShareIsLostWhileCompactedAreKept()
        {
            config.SetConfigString(ConfigParameter.RefCountCompaction, "2");
            Volume volume = AddVolume("volume", VolumeState.Mounted, VolumeUserState.Accepting);
            var root = new NativeVolumeRoot(disk, volume);
            IRefCountUpdater updater = environment.CreateRefCountUpdater(root, root, volume, new NullGen2Cache());
            IFileSystem store = environment.VolumeMounter.MountDedupFileSystem(volume);
            Write(store, @"CVD\1\a.txt", "data");
            Flush(store);
            updater.IncrementRefCount(SignatureOf("data"), new SisHeader.ContextHint(1));

            root.Error = Win32Error.NetworkNameNoLongerAvailable;
            root.OpensBeforeError = 1;
            Assert.Throws<RemoteStorageTemporarilyNotAvailableException>(() => updater.IncrementRefCount(SignatureOf("data"), new SisHeader.ContextHint(1)));
            Assert.Equal(VolumeState.Malfunctioned, database.Storage.RunQuery(s => database.CommonStorageOperations.GetVolume(s, volume.Id)).State);

            root.Error = 0;
            Flush(store);
            Assert.Equal(3, RefCount(volume, "data"));
        }
    }
}
