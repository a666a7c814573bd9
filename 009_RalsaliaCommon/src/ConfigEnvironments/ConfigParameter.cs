using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

namespace Ralsalia.Common.ConfigEnvironments
{
    /// <summary>
    /// Place here constants of names that will be used as the configuration 
    /// </summary>
    public static class ConfigParameter
    {
        /// <summary>
        /// Marked to be skipped when settings are imported, so an imported file keeps the local
        /// value of this key.
        /// </summary>
        [SkipOnImport]
        public const string SystemVersion = "systemVersion";

        /// <summary>
        /// Configuration parameter: "mongoDisconnectsTimespanInDaysWarning"
        /// </summary>
        [OverwriteOnImport]
        public const string MongoDisconnectsTimespanInDaysWarning = "mongoDisconnectsTimespanInDaysWarning";

        /// <summary>
        /// Configuration parameter: "mongoDisconnectsEventsCountWarning"
        /// </summary>
        [OverwriteOnImport]
        public const string MongoDisconnectsEventsCountWarning = "mongoDisconnectsEventsCountWarning";


        /// <summary>
        /// Configuration parameter: "uploadFileThreshold"
        /// </summary>
        [OverwriteOnImport]
        public const string UploadFileThreshould = "uploadFileThreshold";

        /// <summary>
        /// Configuration parameter: "maxConcurrentUploadClients"
        /// </summary>
        [OverwriteOnImport]
        public const string MaxConcurrentUploadClients = "maxConcurrentUploadClients";

        /// <summary>
        /// Configuration parameter: "maxConcurrentDownloadBiClients" - OBSOLETE
        /// </summary>
        [OverwriteOnImport]
        public const string MaxConcurrentDownloadBiClients_Obsolete = "maxConcurrentDownloadBiClients";

        /// <summary>
        /// Sets the maximum packet size in bytes, can influence throughput
        /// Configuration parameter: "layerDownloadCredits"
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string LayerDownloadCredits = "layerDownloadCredits";

        /// <summary>
        /// Maximum concurrent file download will be allowed by dataReply task, throttling for 
        /// the receiving side
        /// Configuration parameter: "downloadBiFileThreshold"
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string DownloadBiFileThreshold = "downloadBiFileThreshold";

        /// <summary>
        /// Use local persistent store (in database) after a restart to archive tracked blocks
        /// </summary>
        [OverwriteOnImport]
        public const string UseLocalStore = "useLocalStore";

        /// <summary>
        /// The maximum network block size in bytes
        /// </summary>
        [OverwriteOnImport]
        public const string NetBlockSize = "netBlockSize";

        /// <summary>
        /// Disk buffer size for uploading files from storage in bytes. Shouldn't exceed 20MB.
        /// for the zip layer -> 1.5*this configuration parameter will be used.
        /// </summary>
        [OverwriteOnImport]
        public const string IoBlockSize = "ioBlockSize";

        /// <summary>
        /// Sets if the PgmClient should use the IO manager async API for reading the files. Could affect the 
        /// rand and sequential IOPS on the client side.
        /// </summary>
        [OverwriteOnImport]
        public const string UseAsyncIo = "useAsyncIo";

        /// <summary>
        /// How often to send echo to the server (in Ms).
        /// </summary>
        [OverwriteOnImport]
        public const string ClientServerEchoInterval = "clientServerEchoInterval";

        /// <summary>
        /// How many echo retries to send to the server.
        /// </summary>
        [OverwriteOnImport]
        public const string ClientServerEchoRetries = "clientServerEchoRetries";

        /// <summary>
        /// True if the client should update all mo-changeable properties with the 
        /// server's
        /// </summary>
        [OverwriteOnImport]
        public const string ClientOverwriteServerSettings = "overwriteServerSettings";

        /// <summary>
        /// The name of the directory under which all server files and directories will be stored.
        /// </summary>
        [SkipOnImport]
        public const string ServerWorkDir = "serverDir";

        /// <summary>
        /// The name of the directory under Server Work Dir where all cache files should be  stored 
        /// </summary>
        [SkipOnImport]
        public const string ServerCacheDir = "serverCacheDir";

        /// <summary>
        /// The name of the directory under Server Work Dir where all new metadata files should be  stored 
        /// </summary>
        [SkipOnImport]
        public const string ServerMetaDataCacheDir = "serverMetaDataCacheDir";

        /// <summary>
        /// The ip address to bind the server to.
        /// </summary>
        [SkipOnImport]
        public const string ServerBindAddress = "serverBindAddress";

        /// <summary>
        /// The port to bind the server to.
        /// </summary>
        [SkipOnImport]
        public const string ServerBindPort = "serverBindPort";

        /// <summary>
        /// The allowed storage operators and their respective archives
        /// </summary>
        [SkipOnImport]
        public const string ImportedLayerArchives = "importedArchives";

        /// <summary>
        /// How strong is the Rsync algorithm. The minimum value is 1024  * BlockSize
        /// </summary>
        [OverwriteOnImport]
        public const string FileSizeForBlockDiff = "fileSizeForBlockDiff";

        /// <summary>
        /// Memory limit for block diff calculation. In KB. -1 defualt.
        /// </summary>
        [OverwriteOnImport]
        public const string MemoryCounterLimit = "blockDiffMaxMemory";

        /// <summary>
        /// How often to refresh the statistics in the dashboard non-admin mode, in seconds
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string DashboardRefreshInterval = "dashboardRefreshInterval";

        /// <summary>
        /// Interval (in Ms) on which to refresh server stats to clients
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ServerStatsRefreshInterval = "serverStatsRefreshInterval";

        /// <summary>
        /// Interval (in working set sizes) in which forced GC cleanup should be called. For 
        /// example, if current working set is 50MB, and this parameter is set to 10, the task
        /// will call the GC every 500MB written. return 0 for disabling this feature.
        /// </summary>
        [OverwriteOnImport]
        public const string GcGarbageCollectInterval = "gcGarbageCollectInterval";

        /// <summary>
        /// How often to refresh database stats to clients. Update rate is counted in dashboardRefreshInterval clicks.
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string DatabaseServerStatsRefreshInterval = "databaseServerStatsRefreshIntervalCycles";

        /// <summary>
        /// Delay in engine cycles between aggregation of server events
        /// </summary>
        [OverwriteOnImport]
        public const string EventAggregationInterval = "eventAggregationInterval";

        /// <summary>
        /// True to use a chunk caching mechanism at the client (recommended)
        /// </summary>
        [OverwriteOnImport]
        public const string UseClientChunkStoreCache = "useClientChunkStoreCache";

        /// <summary>
        /// True to use a chunk caching mechanism at the server (recommended)
        /// </summary>
        [OverwriteOnImport]
        public const string UseServerChunkStoreCache = "useServerChunkStoreCache";

        /// <summary>
        /// The cache of a a specific CVD files. Check description for useChunkStoreCache
        /// </summary>
        [OverwriteOnImport]
        public const string ChunkStoreCacheSize = "chunkStoreCacheSize";

        /// <summary>
        /// Will flush the writes in cache to disk every write flush size
        /// </summary>
        [OverwriteOnImport]
        public const string ChunkStoreCacheWriteFlushSize = "chunkStoreCacheWriteFlushSize";

        /// <summary>
        /// Maximum number of chunks that can be downlaoded/written concurrently per transaction 
        /// </summary>
        [OverwriteOnImport]
        public const string ChunkStoreCacheConcurrentWrites = "chunkStoreCacheConcurrentWrites";

        /// <summary>
        /// Whether the PGM should use LZ algorithm for times of no16 upload/download. 
        /// </summary>
        [OverwriteOnImport]
        public const string UseLzCompression = "useLzCompression";

        /// <summary>
        /// Timeout for authorization for a specific group. 
        /// </summary>
        [OverwriteOnImport]
        public const string AuthorizationVerificationTimeout = "authorizationVerificationTimeout";

        /// <summary>
        ///  Whether the group memebers should be enumerated recursively
        /// </summary>
        [OverwriteOnImport]
        public const string AuthorizationRecursiveGroupSearch = "authorizationRecursiveGroupSearch";

        /// <summary>
        /// Time interval in which messages to work queue would be polled. Values are milliseconds.
        /// </summary>
        [OverwriteOnImport]
        public const string MessageQueuePollingInterval = "messageQueuePollingInterval";
        [OverwriteOnImport]
        public const string WorkQueuePollingInterval = "workQueuePollingInterval";

        /// <summary>
        /// Number of threads that handles work queue messages
        /// </summary>
        [OverwriteOnImport]
        public const string WorkQueueThreadNumber = "workQueueThreadNumber";

        /// <summary>
        /// Time in seconds before work queue starts processing items
        /// </summary>
        [OverwriteOnImport]
        public const string WorkQueueStartDelay = "workQueueStartDelay";

        /// <summary>
        /// The name of the database server to connect with
        /// </summary>
        [SkipOnImport]
        public const string DatabaseServer = "dbServer";

        /// <summary>
        /// The name of the database catalog to use
        /// </summary>
        [SkipOnImport]
        public const string DatabaseServerCatalog = "dbServerCatalog";

        /// <summary>
        /// Size of connection pool
        /// </summary>
        [SkipOnImport]
        public const string DatabaseConnectionPoolSize = "dbConnectionPoolSize";

        /// <summary>
        /// Defines the maximum concurrent IO workitems that we can have in the io threadpool at any time
        /// </summary>
        [OverwriteOnImport]
        public const string IoThreadPoolCapacity = "ioThreadPoolCapacity";

        /// <summary>
        /// Defines the maximum concurrent active IO workitems  
        /// </summary>
        [OverwriteOnImport]
        public const string IoThreadPoolActiveCount = "ioThreadPoolActiveCount";

        /// <summary>
        /// Whether to validate signature on all data messages for this configuration
        /// </summary>
        [OverwriteOnImport]
        public const string ValidateDataSignature = "validateDataSignature";

        /// <summary>
        /// Whether to validate signature on all meta data messages for this configuration
        /// </summary>
        [OverwriteOnImport]
        public const string ValidateMetaSignature = "validateMetaSignature";

        /// <summary>
        /// Key for hashtable registry storage key.
        /// </summary>
        [OverwriteOnImport]
        public const string Key = "key";

        /// <summary>
        /// Value for hashtable registry storage value.
        /// </summary>
        [OverwriteOnImport]
        public const string Value = "value";

        /// <summary>
        /// Use SSL to encapsulate the connection.
        /// </summary>
        [OverwriteOnImport]
        public const string UseSslTransport = "useSslTransport";

        /// <summary>
        /// The reg key of the UI to view the server URL on the client.
        /// </summary>
        [OverwriteOnImport]
        public const string MirageServerUrlViewKey = "mirageServerUrlViewKey";

        /// <summary>
        /// The reg key value in HKLM of the UI to view the server URL on the client.
        /// </summary>
        [OverwriteOnImport]
        public const string MirageServerUrlViewValueName = "mirageServerUrlViewValueName";

        /// <summary>
        /// Find by subject name
        /// </summary>
        [OverwriteOnImport]
        public const string FindCertificateBySubjectName = "findCertificateBySubjectName";

        /// <summary>
        /// Find by issuer name
        /// </summary>
        [OverwriteOnImport]
        public const string FindCertificateByIssuerName = "findCertificateByIssuerName";

        /// <summary>
        /// Duration in seconds of archive layer-1
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string ArchiveDurationLayer1 = "archiveDurationSecondsLayer1";

        /// <summary>
        /// Amount of archive layer-1 snapshots to keep
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ArchiveMaxSnapshotsLayer1 = "archiveMaxSnapshotsLayer1";

        /// <summary>
        /// Duration in seconds of archive layer-2
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string ArchiveDurationLayer2 = "archiveDurationSecondsLayer2";

        /// <summary>
        /// Amount of archive layer-2 snapshots to keep
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ArchiveMaxSnapshotsLayer2 = "archiveMaxSnapshotsLayer2";

        /// <summary>
        /// Duration in seconds of archive layer-3
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string ArchiveDurationLayer3 = "archiveDurationSecondsLayer3";

        /// <summary>
        /// Amount of archive layer-3 snapshots to keep
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ArchiveMaxSnapshotsLayer3 = "archiveMaxSnapshotsLayer3";

        /// <summary>
        /// Duration in seconds of archive layer-4
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string ArchiveDurationLayer4 = "archiveDurationSecondsLayer4";

        /// <summary>
        /// Amount of archive layer-4 snapshots to keep
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ArchiveMaxSnapshotsLayer4 = "archiveMaxSnapshotsLayer4";

        /// <summary>
        /// Maximum allowed layers, excluding archives, not including fixup layer
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string MaxLayersExcludingArchives = "maxLayersExcludingArchives";

        /// <summary>
        /// Amount of Bytes in the global pool of memory for slow connections.
        /// </summary>
        [OverwriteOnImport]
        public const string ServerBackPressureGlobalMemoryPoolSize = "serverBackPressureGlobalMemoryPoolSize";

        /// <summary>
        /// Amount of bytes queued and not sent per client
        /// </summary>
        [OverwriteOnImport]
        public const string ServerBackPressureTotalSizePerClient = "serverBackPressureTotalSizePerClient";

        /// <summary>
        /// Amount of Bytes in the global pool of memory for slow connections.
        /// </summary>
        [OverwriteOnImport]
        public const string DesktopBackPressureGlobalMemoryPoolSize = "desktopBackPressureGlobalMemoryPoolSize";

        /// <summary>
        /// After deleting a SIS transaction log, how much milliseconds to wait till even older transaction log should be deleted for space optimization.
        /// </summary>
        [OverwriteOnImport]
        public const string TransactionTimeWaitPeriod = "transactionTimeWaitPeriod";

        /// <summary>
        /// Forces the management snapin to continue loading and provide less functionality if version mismatch exists
        /// between the management server and the snapin.
        /// </summary>
        [OverwriteOnImport]
        public const string OverrideManagementSnapinVersionCheck = "overrideManagementSnapinVersionCheck";

        /// <summary>
        /// Specifies the check interval of the deduplication memory throttle 
        /// </summary>
        [OverwriteOnImport]
        public const string DedupThrottleCheckInterval = "dedupThrottleCheckInterval";

        /// <summary>
        /// Specifies the sleep duration in case memory throttle is reached 
        /// </summary>
        [OverwriteOnImport]
        public const string DedupThrottleSleepDuration = "dedupThrottleSleepDuration";

        /// <summary>
        /// Specifies threshold (in MB) that raises warning when dedup statistics CVD size exceeds this number. 
        /// </summary>
        [OverwriteOnImport]
        public const string CvdSizeWarningThresholdMBs = "cvdSizeWarningThresholdMBs";

        /// <summary>
        /// SIS transaction log will auto-flush in several back-to-back transactions. 
        /// </summary>
        [OverwriteOnImport]
        public const string SisTransactionLogAutoFlush = "sisTransactionLogAutoFlush";

        /// <summary>
        /// Set how long does a transaction log stays alive for cache purposes.
        /// </summary>
        [OverwriteOnImport]
        public const string SisTransactionLogEvictionPeriod = "sisTransactionLogEvictionPeriod";

        /// <summary>
        /// True to bypass the SIS sis transaction cachong mechanism.
        /// </summary>
        [OverwriteOnImport]
        public const string SisTransactionBypass = "sisTransactionBypass";

        /// <summary>
        /// How long (ms) a server task waits before it runs again.
        /// </summary>
        [OverwriteOnImport]
        public const string TaskRetryTime = "taskRetryTime";

        /// <summary>
        /// How many times a SIS entry's header lock is tried, and the range (ms) of the random sleep
        /// between tries.
        /// </summary>
        [OverwriteOnImport]
        public const string LockRetryCount = "lockRetryCount";

        [OverwriteOnImport]
        public const string LockRetrySleepMin = "lockRetrySleepMin";

        [OverwriteOnImport]
        public const string LockRetrySleepMax = "lockRetrySleepMax";

        /// <summary>
        /// How many times a SIS entry is tried to be opened for writing, and the range (ms) of the
        /// random sleep between tries.
        /// </summary>
        [OverwriteOnImport]
        public const string OpenRetryCount = "openRetryCount";

        [OverwriteOnImport]
        public const string OpenRetrySleepMin = "openRetrySleepMin";

        [OverwriteOnImport]
        public const string OpenRetrySleepMax = "openRetrySleepMax";

        /// <summary>
        /// The SIS transaction log: the records a new log file is allocated for, the factor it grows
        /// by when full, the records at which it is compacted, and the pending decrements of one
        /// entry at which they are applied at once.
        /// </summary>
        [OverwriteOnImport]
        public const string RefCountPreAllocation = "refCountPreAllocation";

        [OverwriteOnImport]
        public const string RefCountPreAllocationFactor = "refCountPreAllocationFactor";

        [OverwriteOnImport]
        public const string RefCountCompaction = "refCountCompaction";

        [OverwriteOnImport]
        public const string RefCountDirectDecrementThreshold = "refCountDirectDecrementThreshold";

        /// <summary>
        /// How often to dump the lmirage_stat file.
        /// </summary>
        [OverwriteOnImport]
        public const string LogStatsInterval = "logStatsInterval";

        /// <summary>
        /// Directory where to dump logs for server troubleshooting
        /// </summary>
        [OverwriteOnImport]
        public const string ServerDumpInfoDir = "serverInfoDumpDir";

        /// <summary>
        /// Maximum number of .net threads
        /// </summary>
        [OverwriteOnImport]
        public const string ServerMaxThreads = "maxServerThreads";

        /// <summary>
        /// Specifies threshold on how much space is availible for snapshot stores. The threshold is compared with the precentage of the used disk space 
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string WarningServerUsedDiskThresholdPerecentage = "warningServerUsedDiskThresholdPrecentage";

        /// <summary>
        /// Pairs with WarningServerUsedDiskThresholdPerecentage above. Both are read against used
        /// disk space percentage, and both belong to the Volumes wizard group.
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string CriticalServerUsedDiskThresholdPerecentage = "criticalServerUsedDiskThresholdPrecentage";

        /// <summary>
        /// the time interval in seconds to read disk space
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ReadDiskSpaceIntervalsSeconds = "readDiskSpaceIntervalsSeconds";         

        /// <summary>
        /// Enables/disables diff-files detection
        /// </summary>
        [OverwriteOnImport]
        public const string IsDiffFileEnabled = "diffFileEnabled";

        /// <summary>
        /// A semi-colon separated string signifying file types to be considered as diff files
        /// </summary>
        [OverwriteOnImport]
        public const string DiffFileIncludeList = "diffFileIncludeList";

        /// <summary>
        /// A semi-colon separated string signifying file types NOT to be considered as diff files
        /// </summary>
        [OverwriteOnImport]
        public const string DiffFileExcludeList = "diffFileExcludeList";

        /// <summary>
        /// Minimum file size considered as diff-file
        /// </summary>
        [OverwriteOnImport]
        public const string MinDiffFileSize = "minDiffFileSize";

        /// <summary>
        /// Icrease throughput(downloaded bytes) by broadcasting brach reflectors to desktops
        /// </summary>
        [OverwriteOnImport]
        public const string UseBranchPeers = "useBranchPeers";

        /// <summary>
        /// Copmletly static list of branch reflectors (name, connections, size). If a branch name contains AD sites
        /// then the list will be bypassed
        /// </summary>
        [OverwriteOnImport]
        public const string BranchReflectorsList = "branchReflectorsList";

        /// <summary>
        /// Uses local files instead of broadcasting to servers in network via wake-on-lan. Useful for large datacenters.
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string BranchReflectorsUseLocalFiles = "branchReflectorsUseLocalFiles";

        /// <summary>
        /// Allows server registration as branch reflector on server start.
        /// </summary>
        [OverwriteOnImport]
        public const string EnableBranchReflector = "enableBranchReflector";

        /// <summary>
        /// A client trying to find a reflector will skip searches of already found reflectors and will stay idle 
        /// for one check cycle.
        /// </summary>
        [OverwriteOnImport]
        public const string PauseBranchReflector = "pauseBranchReflector";

        /// <summary>
        /// Which port to bind if enableBranchReflector.
        /// </summary>
        [OverwriteOnImport]
        public const string BranchReflectorBindPort = "branchReflectorBindPort";

        /// <summary>
        /// Size of cache branch reflector cache (in GB).
        /// </summary>
        [OverwriteOnImport]
        public const string BranchReflectorCacheSize = "branchReflectorCacheSize";

        /// <summary>
        /// Drive on which branch reflector cache expands.
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string BranchReflectorCacheDrive = "branchReflectorCacheDrive";

        /// <summary>
        /// Maximum ammount of connections this reflector will have.
        /// </summary>
        [OverwriteOnImport]
        public const string BranchReflectorConnectionLimit = "branchReflectorConnectionLimit";

        /// <summary>
        /// How high can latency of a single ping request (ms) be for peers to be accepted in branchPeers list
        /// </summary>
        [NoRestartNeeded]
        [SkipOnImport]
        public const string BranchPeersProximityMs = "branchPeersProximityMs";

        /// <summary>
        /// Maximum ping retries (trials to discover peers) a client has when trying to get peer from reflector for specific cycle
        /// </summary>
        [OverwriteOnImport]
        public const string BranchPeersProximityRetries = "branchPeersProximityRetries";
                
        /// <summary>
        /// If false, peers will not be grouped by their ad sites.
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string BranchPeersIncludeAdSite = "branchPeersIncludeAdSite";

        /// <summary>
        /// Applies without a restart. It is part of the BranchReflector wizard group.
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string BranchPeersNoFallbackToServer = "branchPeersNoFallbackToServer";

        /// <summary>
        /// Part of the BranchReflector wizard group. It changes without a restart.
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string BranchReflectorDefaultConnectionLimit = "branchReflectorDefaultConnectionLimit";

        /// <summary>
        /// Part of the BranchReflector wizard group. It changes without a restart.
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string BranchReflectorDefaultCacheSizeGb = "branchReflectorDefaultCacheSizeGb";

        /// <summary>
        /// Configures whether or not a message informing user that the management server is not running in
        /// a high-availability configuration.
        /// </summary>
        [OverwriteOnImport]
        public const string ShouldShowManagementHighAvailabilityWarning = "shouldShowManagementHighAvailabilityWarning";

        /// <summary>
        /// Location of server's unique identifier.
        /// </summary>
        [SkipOnImport]
        public const string ServerGuidLocation = "serverGuidLocation";

        /// <summary>
        /// Location of management's unique identifier.
        /// </summary>
        [SkipOnImport]
        public const string ManagementGuidLocation = "managementGuidLocation";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string PruneSubTransactions = "pruneSubTransactions";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string PruneSteadyStateTransactions = "pruneSteadyStateTransactions";

        [OverwriteOnImport]
        public const string PruneUpdateBiTransactions = "pruneUpdateBITransactions";

        /// <summary>
        /// Specifies the prune application transaction interval in minutes 
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string PruneAllTransactions = "pruneAllTransactions";

        /// <summary>
        /// Specifies the prune expired events interval in minutes 
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string PruneEventsInterval = "pruneEventsInterval";

        /// <summary>
        /// Specifies the prune expired DEBUG events interval in minutes 
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string PruneDebugEventsInterval = "pruneDebugEventsInterval";

        /// <summary>
        /// Specifies the prune expired IOPS stats interval in minutes 
        /// </summary>
        [OverwriteOnImport]
        public const string PruneIopsStatInterval = "pruneIopsStatInterval";

        /// <summary>
        /// Specifies the prune expired statistics interval in minutes 
        /// </summary>
        [OverwriteOnImport]
        public const string PruneStatisticsInterval = "pruneStatisticsInterval";

        /// <summary>
        /// A master/slave architecture is responsible for create/update
        /// collection members, their implementation is a simple iteration
        /// on a table and sleeping for a designated time.
        /// Specifies the sleep interval time in seconds.
        /// </summary>
        [OverwriteOnImport]
        public const string MoveElementSleepInterval = "moveElementSleepInterval";

        /// <summary>
        /// Specifies the execution intreval in days of the collection member
        /// task.
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string MoveElementExecutionInterval = "moveElementExecutionInterval";

        /// <summary>
        /// How much to wait before retrying after exception was thrown by a server task.
        /// </summary>
        [OverwriteOnImport]
        public const string TaskRetryOnExceptionInterval = "taskRetryOnExceptionInterval";

        /// <summary>
        /// How much to wait before retrying due to a connection error
        /// </summary>
        [OverwriteOnImport]
        public const string TaskRetryOnWaitInterval = "taskRetryOnWaitInterval";

        /// <summary>
        /// Specifies the maximum number of reports in the report log file 
        /// </summary>
        [OverwriteOnImport]
        public const string MaxNumberOfReports = "maxNumberOfReports";

        /// <summary>
        /// Forces FS requests to be less optimized
        /// </summary>
        [OverwriteOnImport]
        public const string EnablePartialDiffCache = "enablePartialDiffCache";

        [OverwriteOnImport]
        public const string ChunkCacheCalcGroupStat = "chunkCacheCalcGroupStat";

        [OverwriteOnImport]
        public const string ChunkCacheSkipSignatureValidation = "chunkCacheSkipSignatureValidation";

        [OverwriteOnImport]
        public const string RemoteStorageNotAvailableRetryPeriod = "remoteStorageNotAvailableRetryPeriod"; 

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string RemoteStorageNotAvailableMinErrorPeriod = "remoteStorageNotAvailableMinErrorPeriod"; 

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string RemoteStorageNotAvailableMaxErrorPeriod = "remoteStorageNotAvailableMaxErrorPeriod";

        /// <summary>
        /// Skipped on import because the volume id is specific to the local server. It also belongs
        /// to the Volumes wizard group.
        /// </summary>
        [SkipOnImport]
        public const string ServiceFilesVolumeId = "serviceFilesVolumeId";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string DiskSpaceReporterCheckPeriod = "diskSpaceReporterCheckPeriod";

        /// <summary>
        /// Validate all volumes to match given configuration according to signature
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string PeriodicVolumeCompatibilityCheckPeriod = "periodicVolumeCompatibilityCheckPeriod";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string AlarmsFrameworkPeriod = "alarmsFrameworkPeriod";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string AlarmsFrameworkActivated = "alarmsFrameworkActivated";

        /// <summary>
        /// Skipped on import, so the local alarm processing position is not overwritten.
        /// </summary>
        [SkipOnImport]
        public const string AlarmsLastProcessedEventTime = "alarmsLastProcessedEventTime";

        [OverwriteOnImport]
        public const string AlarmsEventsAgeToProcessInDays = "alarmsEventsAgeToProcessInDays";

        [OverwriteOnImport]
        public const string VolumeCompatibilityCheckEnabled = "volumeCompatibilityCheckEnabled";
        
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string EternalCleanerRescheduleInterval = "eternalCleanerRescheduleInterval";

        [OverwriteOnImport]
        public const string ExplorerManifestCacheMaxSize = "explorerManifestCacheMaxSize"; 

        [OverwriteOnImport]
        public const string ExplorerProfileInfoCacheMaxSize = "explorerProfileInfoCacheMaxSize"; 

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string CollectDesktopSysReportTimeToLive = "collectDesktopSysReportTimeToLive"; 

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string CollectServerSysReportTimeToLive = "collectServerSysReportTimeToLive"; 

        [OverwriteOnImport]
        public const string FileSystemRetriesOnTempError = "fileSystemRetriesOnTempError"; 

        [OverwriteOnImport]
        public const string FileSystemPauseOnTempError = "fileSystemPauseOnTempError";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string EnableCvdAutoCreation = "enableCvdAutoCreation";

        /// <summary>
        /// Skipped on import even though it is listed in the CVDs and CVDAutoCreation wizard
        /// groups.
        /// </summary>
        [SkipOnImport]
        [NoRestartNeeded]
        public const string CvdAutoCreationPolicyId = "cvdAutoCreationPolicyId";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string CvdAutoCreationUserMessage = "cvdAutoCreationMessage";

        [OverwriteOnImport]
        public const string CvdAutoCreationRetryTimeout = "cvdAutoCreationRetryTimeout";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string EnableWebAccess = "enableWebAccess";

        /// <summary>
        /// Skipped on import. It is also listed in the FilePortal wizard group.
        /// </summary>
        [NoRestartNeeded]
        [SkipOnImport]
        public const string WebAccessUrl = "webAccessUrl";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string WebAccessActivationMessage = "webAccessActivationMessage";

        [NoRestartNeeded]
        [SkipOnImport]
        public const string JoinDomainAccountUser = "jdau";

        /// <summary>
        /// Skipped on import, so domain join credentials stay local to each server. NoRestartNeeded
        /// means a change takes effect without restarting.
        /// </summary>
        [NoRestartNeeded]
        [SkipOnImport]
        public const string JoinDomainAccountPassword = "jdap";

        /// <summary>
        /// License key (encrypted and encoded)
        /// </summary>
        [SkipOnImport]
        public const string LicesenKey = "licenseKey";

        /// <summary>
        /// The path of the license file as provided by the GUI
        /// </summary>
        [SkipOnImport]
        public const string LicesenFile = "licenseFile";

        /// <summary>
        /// LicenseKeyExpiration
        /// </summary>
        [SkipOnImport]
        public const string LicenseExpiration = "expiration";

        /// <summary>
        /// List of incompatible programs 
        /// </summary>
        [OverwriteOnImport]
        public const string BadProgramsSection = "IncompatiblePrograms/ProgramList";

        /// <summary>
        /// Usmt import AD domain account session timeout in minutes
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string UsmtImportSessionTimeout = "usmtImportSessionTimeout";

        [OverwriteOnImport]
        public const string AuthenticatorType = "authenticatorType";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ListenerPurgeConnectionsInterval = "listenerPurgeConnectionsInterval";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ListenerPublishingRetryInterval = "listenerPublishingRetryInterval";

        [OverwriteOnImport]
        public const string ServerUpdateRatesInterval = "serverUpdateRatesInterval";

        /// <summary>
        /// Threshold for marking a CVD as corrupted
        /// </summary>
        [OverwriteOnImport]
        public const string CvdIntegrityErrorThreshold = "cvdIntegrityErrorThreshold";

        [OverwriteOnImport]
        public const string EnableAutoCvdIntegrity = "enableAutoCvdIntegrity"; 

        [OverwriteOnImport]
        public const string PrunerDelayInterval = "prunerDelayInterval";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string PrunerRescheduleInterval= "prunerRescheduleInterval";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string MinSizeForCrossVolumeDedup = "minSizeForCrossVolumeDedup";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string VolumeLimitForCrossVolumeDedup = "volumeLimitForCrossVolumeDedup";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string VolumePathOptimizationEnabled = "volumePathOptimizationEnabled";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string NewVolumeDefaultConfig = "newVolumeDefaultConfig";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ClearAbandonedAdGroupsConnection = "clearAbandonedAdGroupsConnection";

        [OverwriteOnImport]
        public const string ClearDuplicateCvds = "clearDuplicateCvds";        

        /// <summary>
        /// Whether to use the net wndow throttling mechanism to control network bursts.
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string NetThrottlingEnabled = "netThrottlingEnabled";

        /// <summary>
        /// How often to measure the network parameters (in sec)
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string NetThrottlingProbePeriod = "netThrottlingProbePeriod";

        /// <summary>
        /// The frequency in which a client will send throttling probes whens stable.
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string NetThrottlingBaseProbePeriod = "netThrottlingBaseProbePeriod";

        /// <summary>
        /// How much latency in microseconds penalties are allowed without applying congestion penalities
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string NetThrottlingMinLatencySpike = "netThrottlingMinLatencySpike";

        /// <summary>
        /// Above how much latency in microseconds will a client penalize a send window
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string NetThrottlingMaxLatencySpike = "netThrottlingMaxLatencySpike";

        /// <summary>
        /// Will be used instead of actual RTT measurements for LAN connections.
        /// in microseconds
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string NetThrottlingLanRtt = "netThrottlingLanRtt";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string NetThrottlingLanBandwidth = "netThrottlingLanBandwidth";

        /// <summary>
        /// How much in percent of the current send window to increase on a send window update. 
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string NetThrottlingIncreaseRate = "netThrottlingIncreaseRate";

        /// <summary>
        /// How much(in percent) to decrease the send window on a latency penalty. 
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string NetThrottlingDecreaseRate = "netThrottlingDecreaseRate";

        [OverwriteOnImport]
        public const string ConsolePageSize = "consolePageSize";

        /// <summary>
        /// Sets the size of the outpout for database stats
        /// </summary>
        [OverwriteOnImport]
        public const string DbTableSizeThreshold = "dbTableSizeThreshold";

        /// <summary>
        /// Whether to enable the quick on demand mechanism with runtime estimations.
        /// </summary>
        [OverwriteOnImport]
        public const string QuickOnDemandEnableTimeEstimation = "quickOnDemandEnableTimeEstimation";

        /// <summary>
        /// Always allow by time estimation if it's not worse than that number
        /// </summary>
        [OverwriteOnImport]
        public const string QuickOnDemandAlwaysAllowRate = "quickOnDemandAlwaysAllowRate";

        [OverwriteOnImport]
        public const string QuickOnDemandLanRate = "quickOnDemandLanRate";

        [OverwriteOnImport]
        public const string QuickOnDemandConcurrentDownloadsLimit = "quickOnDemandConcurrentDownloadsLimit";

        [OverwriteOnImport]
        public const string FailedToDeserializeTaskDelayInterval = "failedToDeserializeTaskDelayInterval";

        /// <summary>
        /// Limits table size to number of rows
        /// </summary>
        [OverwriteOnImport]
        public const string SqlLimitNumberInsertRows = "sqlLimitNumberInsertRows";
        
        /// <summary>
        /// Limits table size to number of rows
        /// </summary>
        [OverwriteOnImport]
        public const string SqlLimitNumberInValues = "sqlLimitNumberInValues";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string EnableBackgroundSisIntegrity = "enableBackgroundSisIntegrity";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string BackgroundSisIntegrityThrottleRatio = "backgroundSisIntegrityThrottlingRatio";

        /// <summary>
        /// Blocks network upload in order to fail it
        /// This setting is used by test automation, as it's a very efficient way to simulate failure
        /// </summary>
        [NoRestartNeeded]
        [SkipOnImport]
        public const string DoNotFailUploadRules = "doNotFailUploadRules";

        /// <summary>
        /// Exclude Devices from Metadata upload  
        /// This setting is used by test automation, as it's a very efficient way to simulate failure for specifically configured devices.
        /// </summary>
        [NoRestartNeeded]
        [SkipOnImport]
        public const string DeviceIdExcludeRules = "deviceIdExcludeRules";

        [OverwriteOnImport]
        public const string AssignBiIterationSize = "assignBiIterationSize";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string ServerDedupPhaseWorkInterval = "serverDedupPhaseWorkInterval";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ServerDedupPhaseSleepIntervalForOfflineDevices = "serverDedupPhaseSleepIntervalForOfflineDevices";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string ServerDedupStateAutoBackup = "serverDedupStateAutoBackup";        

        /// <summary>
        /// Escapes specific symbols that can hurt filter when
        /// evaluating a registered collection
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string EscapeWildcardSymbolsInFilterSearches = "escapeWildcardSymbolsInFilterSearches";

        /// <summary>
        /// Emulated batch ads enumeration
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string EmulateAdsEnumeration = "emulateAdsEnumeration";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string RootLogLevel = "rootLogLevel";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string SisGen2ClearenceThreshold = "sisGen2ClearenceThreshold";

        [OverwriteOnImport]
        public const string ClusteredStatUpdateInterval = "clusteredStatUpdateInterval";

        /// <summary>
        /// Disconnect the annonymous client on which we determined no remote operation was issued to the server
        /// An anonymous client disconnection can occur due to malicious activity or network stuttering.
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string ShortDisconnectInterval = "shortDisconnectInterval";

        /// <summary>
        /// By default getAvailableTaskWork and set peerInfo updates the connected time, theses methods are invoked by the client every 60 seconds
        /// max interval specified by this configuration key. Setting this key to a larger value will reduce server load but it may yield problems when update short disconnect interval in range of 25-125 seconds or when a client is involved with a huge blob.
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ShortDisconnectInfoCacheRenewalInterval = "shortDisconnectInfoCacheRenewalInterval";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string ServerLoadSamplingSize = "serverLoadSamplingSize";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string ServerLoadSamplingResolution = "serverLoadSamplingResolution";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ServerDbThrottleThreshold = "serverDbThrottleThreshold";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string ServerDiskThrottleThreshold = "serverDiskThrottleThreshold";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ServerThrottleDelay = "serverThrottleDelay";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string ServerThrottleDensity = "serverThrottleDensity";
        
        /// <summary>
        /// CVDs that have never been scanned will not be detected if they were created in this threshold
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string CvdNotScannedAgeThreshold = "cvdNotScannedAgeThreshold";

        /// <summary>
        /// Attempt to rescan failed CVDs never previously scanned after a specified time
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string CvdFailedToScanRescanInterval = "cvdFailedToScanRescanInterval";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string DataIntegrityRescheduleInterval = "dataIntegrityRescheduleInterval";

        /// <summary>
        /// Determines the maximum number of parallel data integrity (full) task instances
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string TotalCvdIntegrityTasksSpawnLimit = "totalCvdIntegrityTasksSpawnLimit";

        /// <summary>
        /// Determines the maximum number of parallel data integrity (full) task instances for a volume.
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string TotalCvdIntegrityTasksPerVolumeSpawnLimit = "totalCvdIntegrityTasksPerVolumeSpawnLimit";

        /// <summary>
        /// Determines the maximum number of parallel data integrity (lite) task instances.
       /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string TotalLightIntegrityTasksSpawnLimit = "totalLightCvdIntegrityTasksSpawnLimit";

        /// <summary>
        /// Determines the maximum number of parallel data integrity (lite) task instances for a volume.
        /// </summary>
        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string TotalLightIntegrityTasksPerVolumeSpawnLimit = "totalLightCvdIntegrityTasksPerVolumeSpawnLimit";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string ThrowingFileSystemThrowingThreshold = "throwingFileSystemThrowingThreshold";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string PredictedAverageCvdSize = "predictedAverageCvdSize";

        [OverwriteOnImport]
        public const string SisInMemoryCacheSize = "sisInMemoryCacheSize";

        [OverwriteOnImport]
        public const string SisInMemoryCacheThreshold = "sisInMemoryCacheThreshold";

        [OverwriteOnImport]
        public const string NetworkBlockDiffOptimizationEnabled = "blockDiffOptimizationEnabled";

        /// <summary>
        /// Will activate certain internal optimization mechanism for case of view layers. 
        /// </summary>
        [OverwriteOnImport]
        public const string OptimizedForHorizonView = "optimizedForHorizonView";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string HorizonViewLayerConcurrencyLimit = "horizonViewLayerConcurrencyLimit";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string HorizonViewLayerOperationTimeout = "horizonViewLayerConcurrencyTimeout";

        [OverwriteOnImport]
        public const string MaximumDeleteDirDepth = "MaximumDeleteDirDepth";

        [OverwriteOnImport]
        public const string FailOnMaximumDeleteDirDepthReached = "FailOnMaximumDeleteDirDepthReached";

        /// <summary>
        /// The only key marked MergeOnImport. Imported content is combined with the local value
        /// instead of replacing or skipping it. It also applies without a restart.
        /// </summary>
        [MergeOnImport]
        [NoRestartNeeded]
        public const string CustomValidationConfig = "customValidationConfig";

        [SkipOnImport]
        public const string GettingStartedUrl = "gettingStartedUrl";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string NotEnoughDiskSpaceValidationThreshold = "notEnoughDiskSpaceValidationThreshold";

        /// <summary>
        /// Skipped on import. It applies without a restart.
        /// </summary>
        [SkipOnImport]
        [NoRestartNeeded]
        public const string HwDeviceRegexFilterList = "hwDeviceRegexFilterList";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string FailuresTillAutoPauseTask = "failuresTillAutoPauseTask";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string DaysFailedTillAutoPauseTask = "daysFailedTillAutoPauseTask";

        /// <summary>
        /// Synced protocol version
        /// </summary>
        [SkipOnImport]
        [NoRestartNeeded]
        public const string ProtocolVersion = "protocolVersion";

        /// <summary>
        /// Sync protocol version
        /// </summary>
        [SkipOnImport]
        [NoRestartNeeded]
        public const string DynamicProtocolVersion = "dynamicProtocolVersion";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string SuppressXpEmbeddedValidation = "suppressXpEmbeddedValidation";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string UiaCompliance = "uiaCompliance";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string StatisticsInfrastructureEnabled = "statisticsInfrastructureEnabled";

        [OverwriteOnImport]
        public const string StatisticsInfrastructureBufferSizeLimit = "statisticsInfrastructureBufferSizeLimit";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string StatisticsInfrastructureWithdrawTimerIntervalMs = "statisticsInfrastructureWithdrawTimerIntervalMs";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string StatisticsInfrastructureBufferFlushTimerIntervalMs = "statisticsInfrastructureBufferFlushTimerIntervalMs";

        [OverwriteOnImport]
        public const string StatisticsInfrastructureStorageDALInsertBufferThreshold = "statisticsInfrastructureStorageDALInsertBufferThreshold";

        [OverwriteOnImport]
        public const string StatisticsCollectionPageSize = "statisticsCollectionPageSize";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string StatisitcsIgnitionIntervalMs = "statisticsIgnitionIntervalMs";

        [OverwriteOnImport]
        public const string ProtectedCvdStatisticThresholdDays = "protectedCvdStatisticThresholdDays";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string BandwidthLimitsUpdate = "bandwidthLimitsUpdate";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string BandwidthLimitsNumberofUpdatesPerRecalculation = "bandwidthLimitNumberofUpdatesPerRecalculation";

        [OverwriteOnImport]
        public const string BandwidthLimitSlidingWindowLength = "bandwidthLimitSlidingWindowLength";

        [OverwriteOnImport]
        public const string BandwidthLimitSlidingWindowGranularity = "bandwidthLimitSlidingWindowGranularity";

        [OverwriteOnImport]
        public const string BandwidthLimitExponentialWeightedAverageAlpha = "bandwidthLimitExponentialWeightedAverageAlpha";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string BandwidthLimitInclusiveSubnets = "bandwidthLimitInclusiveSubnets";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string BandwidthLimitEffectiveMultiplier = "bandwidthLimitEffectiveMultiplier";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string BandwidthLimitPacingResetTime = "bandwidthLimitPacingResetTime";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string BandwidthLimitAllocationAlgorithm = "bandwidthLimitAllocationAlgorithm";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ActiveDirectoryCachingPeriod = "activeDirectoryCachingPeriod";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string ActiveDirectorySyncOu = "activeDirectorySyncOu";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string EnableOfflineDomainJoin = "enableOfflineDomainJoin";

        [OverwriteOnImport]
        public const string OfflineDomainJoinApiTimeoutMs = "offlineDomainJoinApiTimeoutMs";

        [SkipOnImport]
        public const string EnableVmdkMount = "enableVmdkMount"; 
            
        [SkipOnImport]
        public const string VcHost = "vcHost";

        [SkipOnImport]
        public const string VcUser = "vcUser"; 

        /// <summary>
        /// Skipped on import, so connection credentials are never copied between servers.
        /// </summary>
        [SkipOnImport]
        public const string VcPassword = "vcPassword";

        [OverwriteOnImport]
        public const string DesktopStreamingEnabled = "streamingEnabled";

        [OverwriteOnImport]
        public const string DesktopAddRandomIntervalToBootSnooze = "addRandomIntervalToBootSnooze";

        [OverwriteOnImport]
        public const string DesktopThrottlingMode =	"throttlingMode";

        [OverwriteOnImport]
        public const string DesktopDataProtectionEnabled = "dataProtectionEnabled";

        [OverwriteOnImport]
        public const string DesktopReconnectInterval = "reconnectIntervalMs";

        [OverwriteOnImport]
        public const string DesktopVerificationThresholdInMinutes = "verificationThresholdInMinutes";

        [OverwriteOnImport]
        public const string DesktopMaxVerifications = "maxVerifications";

        [OverwriteOnImport]
        public const string DesktopAutoRebootMode = "autoRebootMode";

        [OverwriteOnImport]
        public const string DesktopBootNagTimeoutInSeconds = "bootNagTimeoutInSeconds";

        /// <summary>
        /// Toggles notification balloons in the notification bar.
        /// </summary>
        [OverwriteOnImport]
        public const string ShowBalloons = "showBalloons";

        [OverwriteOnImport]
        public const string UsePersistentVssForScan = "usePersistentVssForScan";

        [OverwriteOnImport]
        public const string GeneralizeSysprepCommands = "generalizeSysprepCommands";

        [OverwriteOnImport]
        public const string SpecializeSysprepCommands = "specializeSysprepCommands";

        [OverwriteOnImport]
        public const string EnableGatewayCustomizeLogonMessage = "enableGatewayCustomizeLogonMessage";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string GatewayAuthenticationMessage = "gatewayAuthenticationMessage";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string GatewayRefreshRate = "gatewayRefreshRate";

        [SkipOnImport]
        public const string EmailSettingsEnabled = "emailSettingEnabled";

        [SkipOnImport]
        public const string EmailSettingsSmtpHost = "smtpHost";

        [SkipOnImport]
        public const string EmailSettingsSmtpPort = "smtpPort";

        [SkipOnImport]
        public const string EmailSettingsSmtps = "smtps";

        [SkipOnImport]
        public const string EmailSettingsSender = "sender";

        [SkipOnImport]
        public const string EmailSettingsFrom = "from";

        /// <summary>
        /// Email settings are all SkipOnImport, so each server keeps its own mail setup.
        /// </summary>
        [SkipOnImport]
        public const string EmailSettingsPassword = "emailpassword";

        [SkipOnImport]
        public const string ReportServerURL = "reportServerUrl";

        [OverwriteOnImport]
        public const string ReportServerAutoDeployTimespan = "reportServerAutoDeployTimespan";

        /// <summary>
        /// Retrieves the data timespan from which rdl auto upgrade provides reports for.
        /// Restarting the server can cause the value to increase.
        /// </summary>
        [OverwriteOnImport]
        public const string ReportServerAutoUpgradeRdlTimespan = "reportServerAutoUpgradeRdlTimespan";

        /// <summary>
        /// Is the metadata io pattern is heavy for this system
        /// </summary>
        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string IsMetaDataHeavy = "isMetaDataHeavy";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string IsCloseDataHeavy = "isCloseDataHeavy";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string IsBlockDiffDataHeavy = "isBlockDiffDataHeavy";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string IsPartialBlockDiffDataHeavy = "isPartialBlockDiffDataHeavy";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string IsBlockDiffCloseHeavy = "isBlockDiffCloseHeavy";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string IsPartialBlockDiffCloseHeavy = "isPartialBlockDiffCloseHeavy";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string NumberOfExecutionQueueListeners = "numberOfExecutionQueueListeners";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string MaxNumberOfHeavyTasks = "maxNumberOfHeavyTasks";

        [OverwriteOnImport]
        public const string AppLayersRequireBaseLayer = "appLayersRequireBaseLayer";

        /// <summary>
        /// Composed of authentication user name and password in format of username:password
        /// </summary>
        [SkipOnImport]
        public const string MongoScrambledConnectionString = "mongoDBConnectionString";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string Sis2FileSizeThreshold = "sis2FileSizeThreshold";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string MaxSis2FileSizeThreshold = "maxSis2FileSizeThreshold";
 
        [OverwriteOnImport]
        public const string Sis2BatchSize = "sis2BatchSize";

        [OverwriteOnImport]
        public const string Sis2BatchWritesSize = "sis2BatchWritesSize";

        [OverwriteOnImport]
        public const string ShouldFallThrough = "shouldFallThrough";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string FailedMongoWriteRetryCount = "failedMongoWriteRetryCount";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string FailedMongoConnectionRetryCount = "failedMongoConnectionRetryCount";

        [OverwriteOnImport]
        public const string UseOnlyMongoDbConnectionString = "useOnlyMongoDbConnectionString";

        [OverwriteOnImport]
        public const string Sis2MinimumDiskSpaceOnVolume = "sis2MinimumDiskSpaceOnVolume";

        [SkipOnImport]
        public const string MongoDbLocalVolume = "mongoDbLocalVolume";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string Sis2MinRecommendedDirSize = "sis2MinRecommendedDirSize";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string Sis2SizeSafetyThreshold = "sis2SizeSafetyThreshold";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string Sis2MinDataDirSizeInGb = "Sis2MinDataDirSizeInGb";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string Sis2IgnorePermissionCheck = "sis2IgnorePermissionCheck";

        /// <summary>
        /// Mongo account keys are SkipOnImport, so credentials and keys stay per server.
        /// </summary>
        [SkipOnImport]
        public const string MongoUserName = "mongoUserName";

        [SkipOnImport]
        public const string MongoUserPassword = "mongoUserPassword";

        [SkipOnImport]
        public const string MongoSecurityKey = "mongoSecurityKey";

        [SkipOnImport]
        public const string UseMongoAuthenticaton = "useMongoAuthenticaton";

        [SkipOnImport]
        public const string LogMongoAuthenticationDebug = "logMongoAuthenticationDebug";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string MongoRecoveryCheckInterval = "mongoRecoveryCheckInterval";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string MongoRecoveryCanDeactivateNodes = "mongoRecoveryCanDeactivateNodes";

        [SkipOnImport]
        public const string UseIpForMongoConnectionString = "useIpForMongoConnectionString";

        [OverwriteOnImport]
        public const string LimitWindowsCacheInGb = "limitWindowsCacheInGb";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string PreviousWindowsCacheLimitInGb = "previousWindowsCacheLimitInGb";

        [OverwriteOnImport]
        public const string MongoCacheSizeGB = "mongoCacheSizeGB";

        [OverwriteOnImport]
        public const string MongoServiceCheckAliveCheckInterval = "mongoServiceCheckAliveCheckInterval";

        [OverwriteOnImport]
        public const string MongoServiceCheckAliveLoopInterval = "mongoServiceCheckAliveLoopInterval";

        [OverwriteOnImport]
        public const string MongoOplogSizeLimitInMb = "mongoOplogSizeLimit";

        [OverwriteOnImport]
        public const string MongoServiceStartMode = "mongoServiceStartMode";

        [OverwriteOnImport]
        public const string RenameMongoServerOnHostNameChange = "renameMongoServerOnHostNameChange";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string Sis2VolumeLatencyTimeSpan = "sis2VolumeLatencyTimeSpan";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string Sis2VolumeLatencySampleRateInSeconds = "sis2VolumeLatencySampleRate";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string Sis2VolumeLatencyThreshold = "sis2VolumeLatencyThreshold";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string Sis2CrashThreshold = "sis2CrashLatencyThreshold";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string Sis2CrashTimeSpan = "sis2VolumeCrashTimeSpan";

        [OverwriteOnImport]
        public const string Sis2VolumeLatencySamplesThreshold = "sis2VolumeLatencySamplesThreshold";

        [OverwriteOnImport]
        public const string Sis2VolumeLatencyMaxSampleValue = "sis2VolumeLatencyMaxSampleValue";

        [OverwriteOnImport]
        public const string DontAllowNegativeValuesForSamplig = "dontAllowNegativeValuesForSamplig";

        [OverwriteOnImport]
        public const string ResetMongoSamplingMetrics = "resetMongoSamplingMetrics";

        [OverwriteOnImport]
        public const string Sis2CriticalServerUsedDiskThresholdPerecentage = "sis2CriticalServerUsedDiskThresholdPerecentage";

        [OverwriteOnImport]
        public const string Sis2WarningServerUsedDiskThresholdPerecentage = "sis2WarningServerUsedDiskThresholdPerecentage";

        [OverwriteOnImport]
        public const string DisableActiveDirectoryCaching = "disableActiveDirectoryCaching";

        [OverwriteOnImport]
        public const string DisableGatewayStatisticAgent = "disableGatewayStatisticAgent";

        [OverwriteOnImport]
        public const string DisableMongoServiceRecoveryTask = "disableMongoServiceRecoveryTask";

        [OverwriteOnImport]
        public const string IsProductionSystem = "isProductionSystem";

        [OverwriteOnImport]
        public const string DoBatchWrites = "doBatchWrites";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string CheshireTimerMaxIntervalInMinutes = "cheshireTimerMaxIntervalInMinutes";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string CheshireTimerScaleFactor = "cheshireTimerScaleFactor";

        [OverwriteOnImport]
        public const string CheckWritesSuccessInterval = "checkWritesSuccessInterval";

        [OverwriteOnImport]
        public const string CheckWriteSuccessRetries = "checkWriteSuccessRetries";

        [OverwriteOnImport]
        public const string ActiveDirectorySyncOuOwnerMgmtServer = "activeDirectorySyncOuOwnerMgmtServer";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string IgnoreAssembliesOnReflection = "ignoreAssembliesOnReflection";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string IgnoreAllSameNullVariables = "ignoreAllSameNullVariables";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string Sis2NotEnoughFreeSpaceThreshold = "sis2NotEnoughFreeSpaceThreshold";

        [NoRestartNeeded]
        [OverwriteOnImport]
        public const string Sis2LeastAcceptableFreeSpaceThreshold = "sis2LeastAcceptableFreeSpaceThreshold";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string Sis2EnableWrites = "sis2EnableWrites";

        [OverwriteOnImport]
        [NoRestartNeeded]
        public const string WakeOnLanEnabled = "wakeOnLanEnabled";

        /// <summary>
        /// Skipped on import, so the local value is kept.
        /// </summary>
        [SkipOnImport]
        public const string GlobalCatalogNamingContext = "globalCatalogNamingContext";      

        #region Configuration tree nodes constants

        /// <summary>
        /// Snapshots settings in the wizard
        /// </summary>
        public const string ConfigurationGroupSnapshot = "Snapshot";

        /// <summary>
        /// Server volumes settings in the wizard
        /// </summary>
        public const string ConfigurationGroupVolumes = "Volumes";

        /// <summary>
        /// Server CVDs settings in the wizard
        /// </summary>
        public const string ConfigurationGroupCVDs = "CVDs";

        /// <summary>
        /// Branch reflector settings in the wizard
        /// </summary>
        public const string ConfigurationGroupBranchReflector = "BranchReflector";

        /// <summary>
        /// Server report settings in the wizard
        /// </summary>
        public const string ConfigurationGroupReport = "Report";

        /// <summary>
        /// Domain join account settings in the wizard
        /// </summary>
        public const string ConfigurationGroupDomainAccount = "DomainAccount";

        /// <summary>
        /// Gateway authentication message settings in the wizard
        /// </summary>
        public const string ConfigurationGroupGatewayAuthentication = "GatewayAuthentication";

        /// <summary>
        /// File portal settings in the wizard
        /// </summary>
        public const string ConfigurationGroupWebAccess = "FilePortal";

        /// <summary>
        /// CVD auto creation settings in the wizard
        /// </summary>
        public const string ConfigurationGroupCVDAutoCreation = "CVDAutoCreation";

        /// <summary>
        /// Server license group in the wizard
        /// </summary>
        public const string ConfigurationGroupLicense = "License";
        #endregion

        #region Public-read API
        /// <summary>
        /// A readonly list containing all configuration parameters that can be imported.
        /// </summary>
        public static readonly string[] CentralizedConfigParams = new string[]
        {
            ConfigParameter.ActiveDirectoryCachingPeriod,
            ConfigParameter.AlarmsFrameworkActivated,
            ConfigParameter.AlarmsFrameworkPeriod,
            ConfigParameter.AppLayersRequireBaseLayer,
            ConfigParameter.ArchiveDurationLayer1,
            ConfigParameter.ArchiveDurationLayer2,
            ConfigParameter.ArchiveDurationLayer3,
            ConfigParameter.ArchiveDurationLayer4,
            ConfigParameter.ArchiveMaxSnapshotsLayer1,
            ConfigParameter.ArchiveMaxSnapshotsLayer2,
            ConfigParameter.ArchiveMaxSnapshotsLayer3,
            ConfigParameter.ArchiveMaxSnapshotsLayer4,
            ConfigParameter.AuthorizationRecursiveGroupSearch,
            ConfigParameter.AuthorizationVerificationTimeout,
            ConfigParameter.BackgroundSisIntegrityThrottleRatio,
            ConfigParameter.BadProgramsSection,
            ConfigParameter.BandwidthLimitAllocationAlgorithm,
            ConfigParameter.BandwidthLimitEffectiveMultiplier,
            ConfigParameter.BandwidthLimitInclusiveSubnets,
            ConfigParameter.BandwidthLimitPacingResetTime,
            ConfigParameter.BandwidthLimitsUpdate,
            ConfigParameter.BranchPeersIncludeAdSite,
            ConfigParameter.BranchPeersNoFallbackToServer,
            ConfigParameter.BranchPeersProximityMs,
            ConfigParameter.BranchReflectorDefaultCacheSizeGb,
            ConfigParameter.BranchReflectorDefaultConnectionLimit,
            ConfigParameter.BranchReflectorsUseLocalFiles,
            ConfigParameter.CheshireTimerMaxIntervalInMinutes,
            ConfigParameter.CheshireTimerScaleFactor,
            ConfigParameter.ClearAbandonedAdGroupsConnection,
            ConfigParameter.CollectDesktopSysReportTimeToLive,
            ConfigParameter.CollectServerSysReportTimeToLive,
            ConfigParameter.CriticalServerUsedDiskThresholdPerecentage,
            ConfigParameter.CustomValidationConfig,
            ConfigParameter.CvdAutoCreationPolicyId,
            ConfigParameter.CvdAutoCreationRetryTimeout,
            ConfigParameter.CvdAutoCreationUserMessage,
            ConfigParameter.CvdFailedToScanRescanInterval,
            ConfigParameter.CvdNotScannedAgeThreshold,
            ConfigParameter.CvdSizeWarningThresholdMBs,
            ConfigParameter.DashboardRefreshInterval,
            ConfigParameter.DatabaseServerStatsRefreshInterval,
            ConfigParameter.DataIntegrityRescheduleInterval,
            ConfigParameter.DaysFailedTillAutoPauseTask,
            ConfigParameter.DeviceIdExcludeRules,
            ConfigParameter.DiffFileIncludeList,
            ConfigParameter.DiffFileExcludeList,
            ConfigParameter.DisableActiveDirectoryCaching,
            ConfigParameter.DisableGatewayStatisticAgent,
            ConfigParameter.DisableMongoServiceRecoveryTask,
            ConfigParameter.DiskSpaceReporterCheckPeriod,
            ConfigParameter.DoNotFailUploadRules,
            ConfigParameter.DownloadBiFileThreshold,
            ConfigParameter.DynamicProtocolVersion,
            ConfigParameter.EmulateAdsEnumeration,
            ConfigParameter.EnableCvdAutoCreation,
            ConfigParameter.EnableBackgroundSisIntegrity,
            ConfigParameter.EnableOfflineDomainJoin,
            ConfigParameter.EnableWebAccess,
            ConfigParameter.EscapeWildcardSymbolsInFilterSearches,
            ConfigParameter.EternalCleanerRescheduleInterval,
            ConfigParameter.ExplorerManifestCacheMaxSize,
            ConfigParameter.FailedMongoConnectionRetryCount,
            ConfigParameter.FailedMongoWriteRetryCount,
            ConfigParameter.FailedToDeserializeTaskDelayInterval,
            ConfigParameter.FailuresTillAutoPauseTask,
            ConfigParameter.GatewayAuthenticationMessage,
            ConfigParameter.GatewayRefreshRate,
            ConfigParameter.GcGarbageCollectInterval,
            ConfigParameter.HorizonViewLayerConcurrencyLimit,
            ConfigParameter.HorizonViewLayerOperationTimeout,
            ConfigParameter.HwDeviceRegexFilterList,
            ConfigParameter.IgnoreAllSameNullVariables,
            ConfigParameter.IgnoreAssembliesOnReflection,
            ConfigParameter.IsBlockDiffCloseHeavy,
            ConfigParameter.IsBlockDiffDataHeavy,
            ConfigParameter.IsCloseDataHeavy,
            ConfigParameter.IsDiffFileEnabled,
            ConfigParameter.IsMetaDataHeavy,
            ConfigParameter.IsPartialBlockDiffCloseHeavy,
            ConfigParameter.IsPartialBlockDiffDataHeavy,
            ConfigParameter.IsProductionSystem,
            ConfigParameter.JoinDomainAccountPassword,
            ConfigParameter.JoinDomainAccountUser,
            ConfigParameter.LayerDownloadCredits,
            ConfigParameter.LimitWindowsCacheInGb,
            ConfigParameter.ListenerPublishingRetryInterval,
            ConfigParameter.ListenerPurgeConnectionsInterval,
            ConfigParameter.MaxLayersExcludingArchives,
            ConfigParameter.MaxNumberOfHeavyTasks,
            ConfigParameter.MaxSis2FileSizeThreshold,
            ConfigParameter.MessageQueuePollingInterval,
            ConfigParameter.MinDiffFileSize,
            ConfigParameter.MinSizeForCrossVolumeDedup,
            ConfigParameter.MongoCacheSizeGB,
            ConfigParameter.MongoRecoveryCanDeactivateNodes,
            ConfigParameter.MongoRecoveryCheckInterval,
            ConfigParameter.MoveElementExecutionInterval,
            ConfigParameter.MoveElementSleepInterval,
            ConfigParameter.NetThrottlingBaseProbePeriod,
            ConfigParameter.NetThrottlingDecreaseRate,
            ConfigParameter.NetThrottlingEnabled,
            ConfigParameter.NetThrottlingIncreaseRate,
            ConfigParameter.NetThrottlingLanBandwidth,
            ConfigParameter.NetThrottlingLanRtt,
            ConfigParameter.NetThrottlingMaxLatencySpike,
            ConfigParameter.NetThrottlingMinLatencySpike,
            ConfigParameter.NetThrottlingProbePeriod,
            ConfigParameter.NewVolumeDefaultConfig,
            ConfigParameter.NotEnoughDiskSpaceValidationThreshold,
            ConfigParameter.NumberOfExecutionQueueListeners,
            ConfigParameter.PeriodicVolumeCompatibilityCheckPeriod,
            ConfigParameter.PredictedAverageCvdSize,
            ConfigParameter.PreviousWindowsCacheLimitInGb,
            ConfigParameter.ProtocolVersion,
            ConfigParameter.PruneAllTransactions,
            ConfigParameter.PruneEventsInterval,
            ConfigParameter.PruneDebugEventsInterval,
            ConfigParameter.PrunerDelayInterval,
            ConfigParameter.PrunerRescheduleInterval,
            ConfigParameter.PruneSteadyStateTransactions,
            ConfigParameter.PruneSubTransactions,
            ConfigParameter.PruneUpdateBiTransactions,
            ConfigParameter.ReadDiskSpaceIntervalsSeconds,
            ConfigParameter.RemoteStorageNotAvailableMaxErrorPeriod,
            ConfigParameter.RemoteStorageNotAvailableMinErrorPeriod,
            ConfigParameter.RemoteStorageNotAvailableRetryPeriod,
            ConfigParameter.RootLogLevel,
            ConfigParameter.ServerDbThrottleThreshold,
            ConfigParameter.ServerDedupPhaseSleepIntervalForOfflineDevices,
            ConfigParameter.ServerDedupPhaseWorkInterval,
            ConfigParameter.ServerDedupStateAutoBackup,
            ConfigParameter.ServerDiskThrottleThreshold,
            ConfigParameter.ServerLoadSamplingResolution,
            ConfigParameter.ServerLoadSamplingSize,
            ConfigParameter.ServerStatsRefreshInterval,
            ConfigParameter.ServerThrottleDelay,
            ConfigParameter.ServerThrottleDensity,
            ConfigParameter.ServerUpdateRatesInterval,
            ConfigParameter.ShortDisconnectInfoCacheRenewalInterval,
            ConfigParameter.ShortDisconnectInterval,
            ConfigParameter.Sis2EnableWrites,
            ConfigParameter.Sis2FileSizeThreshold,
            ConfigParameter.Sis2IgnorePermissionCheck,
            ConfigParameter.Sis2LeastAcceptableFreeSpaceThreshold,
            ConfigParameter.Sis2MinDataDirSizeInGb,
            ConfigParameter.Sis2MinRecommendedDirSize,
            ConfigParameter.Sis2NotEnoughFreeSpaceThreshold,
            ConfigParameter.Sis2SizeSafetyThreshold,
            ConfigParameter.SisInMemoryCacheSize,
            ConfigParameter.SisInMemoryCacheThreshold,
            ConfigParameter.Sis2CrashThreshold,
            ConfigParameter.Sis2CrashTimeSpan,
            ConfigParameter.Sis2VolumeLatencyTimeSpan,
            ConfigParameter.Sis2VolumeLatencySampleRateInSeconds,
            ConfigParameter.Sis2VolumeLatencyThreshold,
            ConfigParameter.StatisticsInfrastructureBufferFlushTimerIntervalMs,
            ConfigParameter.StatisticsInfrastructureWithdrawTimerIntervalMs,
            ConfigParameter.SuppressXpEmbeddedValidation,
            ConfigParameter.SystemVersion,
            ConfigParameter.UiaCompliance,
            ConfigParameter.TaskRetryOnExceptionInterval,
            ConfigParameter.TaskRetryOnWaitInterval,
            ConfigParameter.ThrowingFileSystemThrowingThreshold,
            ConfigParameter.TotalCvdIntegrityTasksPerVolumeSpawnLimit,
            ConfigParameter.TotalCvdIntegrityTasksSpawnLimit,
            ConfigParameter.TotalLightIntegrityTasksPerVolumeSpawnLimit,
            ConfigParameter.TotalLightIntegrityTasksSpawnLimit,
            ConfigParameter.UsmtImportSessionTimeout,
            ConfigParameter.VolumeLimitForCrossVolumeDedup,
            ConfigParameter.VolumePathOptimizationEnabled,
            ConfigParameter.WakeOnLanEnabled,
            ConfigParameter.WarningServerUsedDiskThresholdPerecentage,
            ConfigParameter.WebAccessActivationMessage,
            ConfigParameter.WebAccessUrl,
            ConfigParameter.WorkQueuePollingInterval,
            ConfigParameter.WorkQueueStartDelay,
        };

        /// <summary>
        /// A mapping between a configuration group and its paramaters.
        /// </summary>
        public static readonly Dictionary<string, string[]> ConfigurationGroup = new Dictionary<string, string[]>()
        {
            { ConfigParameter.ConfigurationGroupSnapshot, 
                new string[]{ ConfigParameter.ArchiveMaxSnapshotsLayer1,
                              ConfigParameter.ArchiveMaxSnapshotsLayer2,
                              ConfigParameter.ArchiveMaxSnapshotsLayer3,
                              ConfigParameter.ArchiveMaxSnapshotsLayer4 }},
            
            { ConfigParameter.ConfigurationGroupVolumes,
                new string[] {ConfigParameter.WarningServerUsedDiskThresholdPerecentage,
                              ConfigParameter.CriticalServerUsedDiskThresholdPerecentage,
                              ConfigParameter.ReadDiskSpaceIntervalsSeconds,
                              ConfigParameter.ServiceFilesVolumeId} },

            { ConfigParameter.ConfigurationGroupCVDs, 
                new string[] {ConfigParameter.CvdSizeWarningThresholdMBs,
                              ConfigParameter.HorizonViewLayerConcurrencyLimit,
                              ConfigParameter.CvdAutoCreationPolicyId} },

            { ConfigParameter.ConfigurationGroupBranchReflector,
                new string[] {ConfigParameter.BranchReflectorDefaultConnectionLimit,
                              ConfigParameter.BranchReflectorDefaultCacheSizeGb,
                              ConfigParameter.BranchPeersProximityMs,
                              ConfigParameter.BranchPeersIncludeAdSite,
                              ConfigParameter.BranchPeersNoFallbackToServer,
                              ConfigParameter.WakeOnLanEnabled}},

            { ConfigParameter.ConfigurationGroupReport, 
                new string[]{ ConfigParameter.ReportServerURL}},

            { ConfigParameter.ConfigurationGroupDomainAccount, 
                new string[]{ ConfigParameter.JoinDomainAccountUser,
                              ConfigParameter.JoinDomainAccountPassword}},

            { ConfigParameter.ConfigurationGroupLicense, 
                new string[]{ ConfigParameter.LicesenKey}},

            { ConfigParameter.ConfigurationGroupGatewayAuthentication, 
                new string[]{ ConfigParameter.EnableGatewayCustomizeLogonMessage,
                              ConfigParameter.GatewayAuthenticationMessage,
                              ConfigParameter.GatewayRefreshRate}},

            { ConfigParameter.ConfigurationGroupWebAccess, 
                new string[]{ ConfigParameter.EnableWebAccess,
                              ConfigParameter.WebAccessUrl,
                              ConfigParameter.WebAccessActivationMessage}},

            { ConfigParameter.ConfigurationGroupCVDAutoCreation, 
                new string[]{ ConfigParameter.EnableCvdAutoCreation,
                              ConfigParameter.CvdAutoCreationPolicyId,
                              ConfigParameter.CvdAutoCreationUserMessage}}
        };
        #endregion        

        #region Xml reflection Logic
        /// <summary>
        /// Validates the fild representing the config parameter is indeed existing in the constant names class
        /// exactly with all lower and Upper cases.
        /// </summary>
        /// <param name="configNametoCheck">Old style string search method</param>
        public static string ValidateParameter(string configNametoCheck)
        {
            // Walks every public static field of this class by reflection on each call. Only
            // fields typed exactly as string are compared, so the string[] and Dictionary members
            // further down never match. The group-name constants such as "Snapshot" or "License"
            // are string fields too, so they also count as valid names here.
            foreach (FieldInfo field in typeof(ConfigParameter).GetFields())
            {
                if (field.FieldType == typeof(System.String))
                {
                    // A static field is read with a null target. Every string field in this class
                    // is a const, so the value is always the literal assigned above.
                    string fieldValue = field.GetValue(null).ToString();
                    // The comparison ignores case under the current culture, so "ROOTLOGLEVEL"
                    // matches "rootLogLevel". If two constants differed only by case, the first
                    // one in declaration order would win.
                    if (string.Equals(fieldValue, configNametoCheck, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Returns the declared spelling rather than the caller's, so callers can
                        // normalise user input to the exact key, e.g. "sis2mindatadirsizeingb"
                        // becomes "Sis2MinDataDirSizeInGb".
                        return fieldValue;
                    }
                }
            }
            
            // Null means no constant matched, which includes an empty or null input.
            return null;
        }

        /// <summary>
        /// Returns wether or not restart is required on this configuration/
        /// </summary>
        public static bool IsRestartRequired(string configParameter)
        {
            // An unknown name is reported as not needing a restart, because ParameterExists
            // short-circuits first. A known name needs a restart unless it carries
            // [NoRestartNeeded]. The attribute list is stored in lower case, so the input is
            // lowered before lookup. A null input throws inside ParameterExists.
            return ParameterExists(configParameter) && !GetConfigurationListWithAttribute(typeof(NoRestartNeeded)).Contains(configParameter.ToLower());
        }

        /// <summary>
        /// Checks whether the config parameter exists in this class
        /// </summary>
        /// <param name="configParameter">configuration parameter name</param>
        /// <returns>true if exists, false otherwise</returns>
        public static bool ParameterExists(string configParameter)
        {
            // Reflection runs on every call. The field set is fixed at compile time, so the result
            // for a given name never changes while the process runs.
            FieldInfo[] configFields = typeof(ConfigParameter).GetFields();
            foreach (FieldInfo field in configFields)
            {
                // The string type check must come before GetRawConstantValue. That call works only
                // on const fields and would throw on the readonly arrays and the dictionary. The
                // match ignores case using the current culture's ToLower. A null configParameter
                // throws a NullReferenceException here.
                if (field.FieldType == typeof(string) && field.GetRawConstantValue().ToString().ToLower() == configParameter.ToLower())
                {
                    return true;
                }
            }

            // Reached for any name with no const of the same text, group names excepted.
            return false;
        }

        /// <summary>
        /// Returns the lower-cased values of every field marked with the given attribute type, for
        /// example SkipOnImport, OverwriteOnImport, MergeOnImport or NoRestartNeeded. Callers must
        /// lower their own keys before calling Contains on the result.
        /// </summary>
        public static List<string> GetConfigurationListWithAttribute(Type attribute)
        {
            FieldInfo[] configFields = typeof(ConfigParameter).GetFields();
            // GetRawConstantValue is safe only because every attributed field is a const. Putting
            // one of these attributes on a non-const field would make this query throw. A type
            // that no field carries yields an empty list, not null.
            return (from field in configFields where Attribute.IsDefined(field, attribute) select field.GetRawConstantValue().ToString().ToLower()).ToList();
        }
        #endregion
    }
}
