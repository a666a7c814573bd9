/*
 * Command-line tool that runs once per volume root. It finds every machine directory under the SIS
 * transaction log storage derived from that root. For each one it builds a DelayedRefCountUpdater
 * over the volume and that log directory, forces a flush and drains the environment's task queue.
 * Each machine gets its own SisFlushState instance, so the environment and file systems are never
 * shared between machines. A console interrupt handler is registered for each flush, and it shares
 * a static lock with the completion step so that shutdown and the success message never
 * interleave.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Statistics;
using Ralsalia.Server.Tools.Sis;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Tools.Installation
{    
    /// <summary>
    /// Resets the counters in the SIS and destroys the SIS transaction logs. 
    /// </summary>
    [PublicTool]
    public class SisFlushState
    {
        /// <summary>
        /// Environment handed to the updater. Its task queue is drained after the forced flush, and
        /// it is signalled when an interrupt arrives.
        /// </summary>
        private readonly SyncSisTransLogEnvironment serverEnv;
        private readonly IFileSystem fileSystem;
        private readonly IFileSystem sisFileSystem;

        /// <summary>
        /// Static, so the interrupt handler and the end of FlushSisLogs lock the same object across
        /// all instances. An interrupt that arrives during the unregister-and-report block waits
        /// until that block finishes.
        /// </summary>
        private static readonly object shutdownLock = new object();

        /// <summary>
        /// The main entry point of the tool.
        /// </summary>
        /// <param name="args">Program command line args.</param>
        /// <returns>Tool result code.</returns>
        public static int Main(string[] args)
        {
            // Exit code 2 means no volume root was given; any arguments after the first are
            // ignored.
            if (args.Length < 1)
            {
                PrintUsage();
                return 2;
            }

            string root = args[0];
            string storageRoot = StaticUtils.ConstructSisTransLogDir(root);
            IReadOnlyFileSystem nativeFs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);

            // Each subdirectory of the log storage is treated as one server's log set and flushed
            // in turn. With no subdirectories nothing is flushed and 0 is returned.
            var machineNames = nativeFs.ListDirectories(storageRoot);
            foreach (string machineName in machineNames)
            {
                Console.WriteLine("");
                Console.WriteLine("Flushing state for server: {0}", machineName);

                SisFlushState flusher = new SisFlushState(root);
                flusher.FlushSisLogs(StringUtils.ConcatPath(storageRoot, machineName));
            }

            return 0;
        }
        
        private static void PrintUsage()
        {
            Console.WriteLine("The tool synchronizes cached SIS state (SIS transaction log) with given SIS. ");
            Console.WriteLine("Usage:");
            Console.WriteLine("  {0} <volume root>", typeof(SisFlushState).Name);
            Console.WriteLine("Tool requirements:");
            Console.WriteLine("  1. Server service must be stopped when running the tool");
            Console.WriteLine("  2. If multiple volumes are used, the tool should be run separately for each volume");
        }

        public SisFlushState(string root)
        {
            serverEnv = new SyncSisTransLogEnvironment();

            fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            // SIS paths are resolved relative to the volume root, while the plain native file
            // system is used for the log storage path.
            sisFileSystem = new MountedFileSystem(fileSystem, root);
        }

        /// <summary>
        /// Syncs the information in the root of the file system and the sis log directories found in the
        /// given log storage.
        /// </summary>
        public void FlushSisLogs(string logStorage)
        {
            ConsoleSignalHandler.Register(OnInterrupt);
            Console.WriteLine("Flushing SIS transaction logs [storage: {0}]...", logStorage);
            Console.WriteLine("[!] Please do not interrupt the run at this point [!]");

            // The task queue runs inside the using block, so work queued by ForceFlush executes
            // before the updater is disposed. The empty callback means nothing extra happens when
            // the flush completes.
            using (DelayedRefCountUpdater updater = CreateRefCountUpdater(logStorage))
            {
                updater.ForceFlush(() => { });
                serverEnv.RunTaskQueue();
            }

            // Holding the lock here means an interrupt either finishes its exit first or waits
            // until the handler is unregistered and the success line is printed.
            lock (shutdownLock)
            {
                ConsoleSignalHandler.Unregister();
                Console.WriteLine("Successfully flushed SIS transaction logs, [{0}] has been deleted", logStorage);
            }
        }

        private DelayedRefCountUpdater CreateRefCountUpdater(string logStorage)
        {
            // Fixed volume descriptor; only its name is set before it is passed to the updater.
            var volume = new Volume { Name = "<MirageStorage>" }; 
            return new DelayedRefCountUpdater(sisFileSystem, fileSystem, logStorage, new NullGen2Cache(), serverEnv, new DummyDedupVolumeStat(), volume, new EmptyRemoteStorageNotAvailableNotifier());
        }

        private void OnInterrupt()
        {
            lock (shutdownLock)
            {
                // Shutdown is signalled to the environment before the process exits with code 1.
                // Holding the lock keeps this from running in the middle of the completion block.
                serverEnv.SignalShutdown();
                Environment.Exit(1);
            }
        }
    }
}
