/*
 * Builds and holds the server's long-lived services on top of the database environment. The
 * constructor reads configuration and wires the work queue, the optional chunk store cache, the
 * write-back counter, the back-pressure memory pool, the bandwidth management chain and the
 * WolCoordinator. The rest of the class hands these out through properties or creates per-request
 * objects such as download managers and execution controllers. Counters buffered by the write-back
 * counter are written back through the inherited Storage in one batch update. Start, Stop and
 * Dispose each forward only to the bandwidth management thread.
 */
namespace Ralsalia.Server.Server
{
    using System;
    using System.Collections.Generic;
    using Ralsalia.Common.Io;

    using Ralsalia.Common;
    using Ralsalia.Common.ConfigEnvironments;
    using Ralsalia.Common.DataStructures;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.OfflineDomainJoin;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Time;
    using Ralsalia.Common.WakeOnLan;
    using Ralsalia.Common.Win32Interop;
    using Ralsalia.Net;
    using Ralsalia.Net.ChunkStore;
    using Ralsalia.Net.Client;
    using Ralsalia.Net.DataTransfer;
    using Ralsalia.Net.Dedup;
    using Ralsalia.Server.Common;
    using Ralsalia.Server.Common.BackRunner;
    using Ralsalia.Server.Common.Dedup;
    using Ralsalia.Server.Common.Entities;
    using Ralsalia.Server.Common.Environments;
    using Ralsalia.Server.Common.Filter;
    using Ralsalia.Server.Common.FileSystem;
    using Ralsalia.Server.Common.FileSystem.OperationsWrapper;
    using Ralsalia.Server.Common.Reports;
    using Ralsalia.Server.Common.Server;
    using Ralsalia.Server.Server.BandwidthLimitation;
    using Ralsalia.Server.Server.Database;
    using Ralsalia.Server.Server.Download;
    using Ralsalia.Server.Server.Net;
    using Ralsalia.Server.Server.Upload;

    /// <summary>
    /// Represents the server environment and provides several services to the server module.
    /// </summary>
    public class RealServerEnvironment : ServerDatabaseEnvironment, IServerEnvironment
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RealServerEnvironment));

        private readonly IFileSystem globalFileSystem;
        private readonly IServerCommonEnvironment serverCommonEnvironment;
        private readonly IWorkQueueScheduler workQueueScheduler;
        private readonly IChunkStoreCache chunkStoreCache;
        private readonly IWriteBackCounter writeBackCounter;
        /// <summary>
        /// Computed once at construction by DiskBasedInternalDedupDictionary.CalcMinimalSize and
        /// served unchanged afterwards.
        /// </summary>
        private readonly long internalDedupDictionaryMinimalSize;
        private readonly ICvdUtils cvdUtils;
        private readonly IQueueGlobalPoolManager queueGlobalPoolManager;
        private readonly IServerPublisher publisher;
        private readonly RestoreTokenGenerator tokenGenerator;
        private readonly IComplianceCalculator complianceCalculator;
        private readonly IConnectedClientsTracker connectedClientsTracker;
        private readonly IBandwidthManager bandwidthManager;
        /// <summary>
        /// Background updater built over bandwidthManager; it is the only member this class starts,
        /// stops and disposes.
        /// </summary>
        private readonly BandwidthManagementThread bandwidthLimitsUpdater;
        private readonly IWolCoordinator wolCoordinator;
        /// <summary>
        /// Filled lazily by the DesktopInstaller getter and stays null until an installer image has
        /// been found in storage.
        /// </summary>
        private byte[] desktopInstaller;
        
        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="fileSystem">Opened filesystem object.</param>
        /// <param name="serverCommonEnvironment">The common environment</param>
        public RealServerEnvironment(IFileSystem fileSystem, IServerCommonEnvironment serverCommonEnvironment)
            : base(serverCommonEnvironment)
        {
            this.globalFileSystem = fileSystem;
            // Must be assigned before the Configure calls below, which read
            // this.serverCommonEnvironment; moving it after them would hand them null.
            this.serverCommonEnvironment = serverCommonEnvironment;
            this.publisher = new ServerTcpPublisher(serverCommonEnvironment.EventLogger);
            this.workQueueScheduler = this.ConfigureWorkQueueScheduler();
            // Null unless the useServerChunkStoreCache setting is on; a failure while setting up
            // the cache throws out of this constructor.
            this.chunkStoreCache = this.ConfigureChuckStoreCache(fileSystem, serverCommonEnvironment.NetEnvironment);
            // WriteBackCounter invokes this with its buffered per-container counters; all of them
            // are written in a single storage batch update, with the entry count passed along.
            Action<IDictionary<ContainerId, CounterInfo>> counterCache = counterCacheMap =>
                {
                    this.Storage.RunBatchUpdate(
                        session => ServerStorageOperations.BatchUpdateCounters(session, counterCacheMap), counterCacheMap.Count);
                };
            // ServerEnvironment is set so the counter can reach this environment; the second
            // argument is the current UTC time at construction.
            this.writeBackCounter = new WriteBackCounter(counterCache, DateTime.UtcNow) { ServerEnvironment = this };
            this.cvdUtils = new CvdUtils(this);
            this.internalDedupDictionaryMinimalSize = DiskBasedInternalDedupDictionary.CalcMinimalSize();
            this.queueGlobalPoolManager = ConfigureQueueGlobalPoolManager();
            this.tokenGenerator = new RestoreTokenGenerator();
            this.complianceCalculator = new ComplianceCalculator();
            this.connectedClientsTracker = new ConnectedClientsTracker();
            // Bandwidth chain: the allocation logic reads common storage for this server id, the
            // allocation manager combines it with the scheduler and link rate limiters, AkaRouter
            // adds the connected-clients tracker, and BandwidthManagementThread drives the result
            // on the scheduler.
            IAllocationLogicProvider allocLogic = new AllocationLogicProvider(
                        serverCommonEnvironment.CommonStorageOperations, serverCommonEnvironment.ServerId);
            IBandwidthAllocationManager bandwidthAllocationManager = 
                new BandwidthAllocationManager(serverCommonEnvironment, serverCommonEnvironment.Scheduler, 
                    new LinkRateLimiterCreator(), allocLogic, serverCommonEnvironment.ServerId);
            // Relies on connectedClientsTracker already being created above, so this line has to
            // stay after that assignment.
            this.bandwidthManager = new AkaRouter(bandwidthAllocationManager,this.connectedClientsTracker, new RealTimeService());
            this.bandwidthLimitsUpdater = new BandwidthManagementThread(serverCommonEnvironment, 
                serverCommonEnvironment.Scheduler, this.bandwidthManager);

            this.wolCoordinator = new WolCoordinator(new WolPitcher(new WolClient()), this.CommonStorageOperations, this.Storage);
        }

        public void QueueWorkItem(Action callback)
        {
            // Forwards the callback to ThreadUtils.QueueWorkItem without waiting for it or
            // reporting its outcome.
            ThreadUtils.QueueWorkItem(callback);
        }
        
        /// <summary>
        /// Open filesystem object.
        /// </summary>
        public IFileSystem GlobalFileSystem
        {
            get { return globalFileSystem; }
        }

        public IServerPublisher Publisher
        {
            get { return publisher; }
        }

        public IServerCommonEnvironment ServerCommonEnvironment
        {
            get { return serverCommonEnvironment; }
        }

        public byte[] DesktopInstaller
        {
            get
            {
                // Loads the installer image from the image store on the first read and caches it.
                // If storage has no DesktopInstaller entry, null is returned and the query runs
                // again on the next read.
                if (desktopInstaller == null)
                {
                    var image =
                        Storage.RunQuery(session => CommonStorageOperations.GetImageStoreEntity(session, (short)ImageEntityType.DesktopInstaller));
                    if (image != null)
                    {
                        desktopInstaller = image.Image;
                    }
                }

                return desktopInstaller;
            }
        }

        public long InternalDedupDictionaryMinimalSize
        {
            get { return this.internalDedupDictionaryMinimalSize; }
        }

        public IWolCoordinator WolCoordinator
        {
            get
            {
                return this.wolCoordinator;
            }
        }

        public IWorkQueueScheduler WorkQueue
        {
            get { return this.workQueueScheduler; }
        }

        public IChunkStoreCache ChunkStoreCache
        {
            get { return this.chunkStoreCache; }
        }

        public IWriteBackCounter WriteBackCounter
        {
            get { return this.writeBackCounter; }
        }

        public Guid StorageId
        {
            get { return this.serverCommonEnvironment.StorageId; }
        }

        public IConnectedClientsTracker ConnectedClientsTracker
        {
            get { return this.connectedClientsTracker; }
        }

        public IExecutionController CreateExecutionController()
        {
            // Each call builds a new controller that shares the one back-pressure memory pool,
            // with 2 listeners and 1 heavy task taken from the fixed helpers below.
            return new ExecutionController(this.queueGlobalPoolManager, GetNumListeners(), GetMaxNumberOfHeavyTasks());
        }
        
        private static int GetMaxNumberOfHeavyTasks()
        {
            return 1;
        }

        private static int GetNumListeners()
        {
            return 2;
        }

        public IDeviceAuthenticator CreateDeviceAuthenticator()
        {
            return new DeviceAuthenticator(this);
        }

        public IDownloadManager CreateDownloadManager(IServerConnector context, IThrottleManager throttleManager,
            ThrottleRequestHandle throttleRequestHandle, long requestId)
        {
            return new DownloadManager(this, context, throttleManager, throttleRequestHandle, requestId);
        }

        public IOfflineDomainJoin CreateOfflineDomainJoiner()
        {
            return new OfflineDomainJoin(this.serverCommonEnvironment.Win32, new UserImpersonatorFactory());
        }

        public ICvdUtils CvdUtils
        {
            get { return this.cvdUtils; }
        }

        public IVolumeMounter VolumeMounter
        {
            get { return this.serverCommonEnvironment.VolumeMounter; }
        }

        public IBandwidthManager BandwidthManager
        {
            get { return this.bandwidthManager; }
        }

        public IVolumeSynchronizer VolumeSynchronizer
        {
            // Returns the same VolumeMounter object as the VolumeMounter property, here seen
            // through its IVolumeSynchronizer interface.
            get { return this.serverCommonEnvironment.VolumeMounter; }
        }

        private IWorkQueueScheduler ConfigureWorkQueueScheduler()
        {
            // Without the settings, the queue polls every 15000 ms (15 s) and uses 5 worker
            // threads.
            int pollingIntervalMs = ConfigEnvironment.GetConfigNumericInt("workQueuePollingInterval", 15000);
            int workQueueThreadNumber = ConfigEnvironment.GetConfigNumericInt("workQueueThreadNumber", 5);

            logger.DebugFormat("Initializing work queue (poll time: {0}ms)", pollingIntervalMs);
            // The queue is built over the inherited ServerStorageAdapter with the ServerTask
            // dispatcher type, and the scheduler wraps it with the polling interval and thread
            // count.
            var workQueue = new WorkQueue(this.serverCommonEnvironment, this.ServerStorageAdapter, TaskDispatcherType.ServerTask);
            var workQueueScheduler = new WorkQueueScheduler(workQueue, pollingIntervalMs, workQueueThreadNumber,
                                                            this.serverCommonEnvironment.Scheduler,
                                                            this.serverCommonEnvironment.ThreadSleepUtils,
                                                            this.serverCommonEnvironment, new WaitServices(), new ReportProvider(this.serverCommonEnvironment));
            return workQueueScheduler;
        }

        private IChunkStoreCache ConfigureChuckStoreCache(IFileSystem nativeFileSystem, INetEnvironment netEnvironment)
        {
            // The cache is off by default, and cacheRoot defaults to the relative path cacheDir.
            bool useChunkStoreCache = ConfigEnvironment.GetConfigBool("useServerChunkStoreCache", false);
            string cacheRoot = ConfigEnvironment.GetConfigString("serverCacheDir", "cacheDir");
            logger.DebugFormat("Using ChunkStoreCache is set to {0}, cache root at '{1}'", useChunkStoreCache, cacheRoot);

            if (useChunkStoreCache)
            {
                try
                {
                    // Errors handled by the ChunkStoreCache object.
                    IFileSystemOperationsWrapper fsWrapper = new FileSystemErrorWrapper(new ChunkStoreFileSystemErrorHandler(this.serverCommonEnvironment), null);

                    // Needed since the chunk store cache is external to repository.
                    IFileSystem wrappedFileSystem = new ErrorHandlingRemoteFileSystem(new MountedFileSystem(nativeFileSystem, cacheRoot), fsWrapper);

                    return new ChunkStoreCache(wrappedFileSystem, netEnvironment);
                }
                catch (Exception e)
                {
                    logger.Error("Unable to initialize ChunkStoreCache", e);
                    // Any failure while wrapping or opening the cache is logged and rethrown as an
                    // ApplicationException naming the path, so construction fails instead of
                    // running without the configured cache.
                    throw new ApplicationException(string.Format("Unable to initialize Local Chunk Store Cache at '{0}' - please check that path is correct and Write is allowed", cacheRoot), e);
                }
            }

            // With the cache disabled, the ChunkStoreCache property returns null, and callers must
            // check for that.
            return null;
        }

        private static IQueueGlobalPoolManager ConfigureQueueGlobalPoolManager()
        {
            // The defaults are 268435456 (256 × 1024 × 1024) for the shared pool and 1048576 (1024
            // × 1024) per client.
            long globalPoolSize = ConfigEnvironment.GetConfigNumericLong("serverBackPressureGlobalMemoryPoolSize", 268435456L);
            long totalSizePerClient = ConfigEnvironment.GetConfigNumericLong("serverBackPressureTotalSizePerClient", 1048576L);
            logger.DebugFormat("Back pressure memory pool size: {0}, total size per client: {1}", globalPoolSize, totalSizePerClient);
            return new ExecutionQueueGlobalMemoryPool(globalPoolSize, totalSizePerClient);
        }

        /// <summary>
        /// Generates a token to be used for safe restore through the Desktop Client.
        /// This function uses ContainerIds and not global ids because it is needed for the management console which communicates on container ids.
        /// </summary>
        /// <param name="id">The id that is allowed to be used with the generated token.</param>
        /// <returns>The generated token</returns>
        public long GenerateToken(ContainerId id)
        {
            return tokenGenerator.GenerateToken(id);
        }

        public IComplianceCalculator ComplianceCalculator
        {
            get { return this.complianceCalculator; }
        }

        public void Dispose()
        {
            // Releases only the bandwidth updater; the other services held here are not disposed
            // by this method.
            bandwidthLimitsUpdater.Dispose();
        }

        public void Start()
        {
            // Start and Stop likewise act only on the bandwidth management thread.
            bandwidthLimitsUpdater.Start();
        }

        public void Stop()
        {
            bandwidthLimitsUpdater.Stop();
        }

        public IProcessRunner GetProccesRunner()
        {
            // Each call returns a new ProcessRunner.
            return new ProcessRunner();
        }
    }
}
