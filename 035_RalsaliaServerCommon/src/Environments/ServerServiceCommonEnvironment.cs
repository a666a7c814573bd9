// The server program's common environment, which ServerLoader (036) creates;
// ManagementServiceCommonEnvironment (029) extends it. It holds what the
// programs call: the database (the given IDatabaseEnvironment), time, scheduling, threads, the network
// environment, the global file systems and the volumes over them (mounter, store, disk space), the SIS
// reference counts (the transaction log and its task queue), the stores, caches and helpers the server's
// jobs use, the server id, shutdown actions and the config refresh notifier. Settings are read through
// ConfigEnvironment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Randomness;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Common.Time;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Net;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskStepFactory;
using Ralsalia.Server.Common.ConfigEnvironments;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Dedup;
using Ralsalia.Server.Common.DirectoryServices;
using Ralsalia.Server.Common.Drivers;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.FileSystem.Flattening.DiffFile;
using Ralsalia.Server.Common.FileSystem.Statistics;
using Ralsalia.Server.Common.Filter;
using Ralsalia.Server.Common.Gateway;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management;
using Ralsalia.Server.Common.Management.Server.BackRunner;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Reports;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.MongoServices;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Common.Registration;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Common.Environments
{
    public class ServerServiceCommonEnvironment : IServerCommonEnvironment
    {
        /// <summary>
        /// Where the server keeps the guid it registers under, when the "serverGuidLocation"
        /// setting names no file.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServerServiceCommonEnvironment));

        private const int DefaultTaskRetryTime = 60000;
        private const uint MetaDataCacheSize = 100;
        private const uint DefaultSisInMemoryCacheSize = 64 * 1024 * 1024;
        private const int DefaultDiffFileBlockSize = 64 * 1024;

        private const string DefaultServerGuidFolder = "Ralsalia Mirage\\Mirage Server";

        private readonly IDatabaseEnvironment databaseEnvironment;
        private readonly INetEnvironment netEnvironment;
        private readonly int serverId;
        private readonly ITimeService timeService = new RealTimeService();
        private readonly IScheduler scheduler = new Scheduler();
        private readonly IRandomGenerator randomGenerator = new RandomGenerator();
        private readonly IThreadSleepUtils threadSleepUtils = new RealThreadSleepUtils();
        private readonly IThreadUtils threadUtils = new AsyncThreading();
        private readonly IEnvironment environment = new MachineEnvironment();
        private readonly CentralizedConfigRefreshNotifier configRefreshNotifier = new CentralizedConfigRefreshNotifier();
        private readonly List<Action> shutdownActions = new List<Action>();
        private readonly IEmailSender emailSender = new EmailSender();
        private readonly IDiffFileMerger diffFileMerger = new DiffFileMerger();
        private readonly IAdUserAuthenticator adUserAuthenticator = new AdUserAuthenticator();
        private readonly ILoadIndicator loadIndicator = new LoadIndicator();
        private readonly IServerCvdUtils serverCvdUtils = new ServerCvdUtils();
        private readonly IReportTemplateStore reportTemplateStore = new ReportTemplateStore();
        private readonly Dictionary<string, IRefCountUpdater> refCountUpdaters = new Dictionary<string, IRefCountUpdater>();
        private readonly Dictionary<int, DedupVolumeStat> dedupVolumeStats = new Dictionary<int, DedupVolumeStat>();
        private readonly Queue<Action> refCountTasks = new Queue<Action>();
        private readonly object volumesLock = new object();
        private bool refCountTasksRunning;
        private bool volumesLoaded;
        private Volume defaultVolume;
        private Volume serviceFilesVolume;
        private IVolumeMounter volumeMounter;
        private IFileSystemErrorHandler fileSystemErrorHandler;
        private IVolumeStore volumeStore;
        private IDiskSpaceManager diskSpaceManager;
        private IBatchFileSystem sis2FileSystem;
        private IMetaDataCache metaDataCache;
        private ICommonFilesList commonFilesList;
        private ICvdAccessorCreator cvdAccessorCreator;
        private IAuthenticatorCreator authenticatorCreator;
        private IUsmtStore usmtStore;
        private ISimpleLruCache<Signature, byte[]> sisInMemoryCache;
        private Guid? storageId;
        private IFileSystem globalFileSystem;
        private IFileSystem globalNasFileSystem;
        private IScrambler scrambler;
        private IWin32 win32;
        private ISimpleValidations simpleValidations;

        /// <summary>
        /// The server registers under the guid kept in its guid store (made on the first start), and
        /// the id the database gives it is its server id.
        /// </summary>
        public ServerServiceCommonEnvironment(IDatabaseEnvironment databaseEnvironment, IFileSystem fileSystem, INetEnvironment netEnvironment)
            : this(databaseEnvironment, netEnvironment, RegisterServer(databaseEnvironment, fileSystem))
        {
        }

        protected ServerServiceCommonEnvironment(IDatabaseEnvironment databaseEnvironment, INetEnvironment netEnvironment, int serverId)
        {
            this.databaseEnvironment = databaseEnvironment;
            this.netEnvironment = netEnvironment;
            this.serverId = serverId;
        }

        /// <summary>
        /// The guid store is the one the server registration tool keeps: the folder that
        /// "serverGuidLocation" names, else the server's folder under CommonApplicationData.
        /// </summary>
        private static int RegisterServer(IDatabaseEnvironment databaseEnvironment, IFileSystem fileSystem)
        {
            string location = ConfigEnvironment.GetConfigString(ConfigParameter.ServerGuidLocation, null);
            Guid serverGuid = ReadOrCreateGuid(new ServerNodeGuidProvider(location == null
                ? StaticUtils.GetCommonAppDataFs(fileSystem, DefaultServerGuidFolder)
                : new MountedFileSystem(fileSystem, location)));
            return databaseEnvironment.Storage.RunUpdate(session => databaseEnvironment.CommonStorageOperations.RegisterServer(
                session, serverGuid, System.Environment.MachineName, false, databaseEnvironment.EventLogger, VersionUtils.GetServerVersion().ToString()));
        }

        /// <summary>
        /// The stored guid; a new one is stored when there is none.
        /// </summary>
        public static Guid ReadOrCreateGuid(IServerNodeGuidProvider guidStore)
        {
            try
            {
                return guidStore.StoredGuid;
            }
            catch (GuidException)
            {
                Guid guid = Guid.NewGuid();
                guidStore.StoredGuid = guid;
                return guid;
            }
        }

        public IStorage Storage { get { return databaseEnvironment.Storage; } }
        public IEventLogger EventLogger { get { return databaseEnvironment.EventLogger; } }
        public ICommonStorageOperations CommonStorageOperations { get { return databaseEnvironment.CommonStorageOperations; } }
        public IManagementStorageOperations ManagementStorageOperations { get { return databaseEnvironment.ManagementStorageOperations; } }
        public IPagingStorageOperations PagingStorageOperations { get { return databaseEnvironment.PagingStorageOperations; } }
        public ICollectionStorageOperations CollectionStorageOperations { get { return databaseEnvironment.CollectionStorageOperations; } }
        public IProjectionTransformer CreateProjectionTransformer() { return databaseEnvironment.CreateProjectionTransformer(); }
        public IQueryFilterManager CreateQueryFilterManager() { return databaseEnvironment.CreateQueryFilterManager(); }
        public IMessageEnqueuer CreateMessageEnqueuer() { return new MessageEnqueuer(this); }

        /// <summary>
        /// Reads the volume table: the default volume is the first (by id) mounted one that accepts
        /// new desktops, else the first mounted one; the service files volume is the one
        /// "serviceFilesVolumeId" names, else the default one.
        /// </summary>
        public virtual void LoadVolumes()
        {
            IList<Volume> loaded = Storage.RunQuery(s => CommonStorageOperations.GetMountedVolumeList(s, true, true));
            List<Volume> mountedVolumes = loaded.Where(v => v.State == VolumeState.Mounted).OrderBy(v => v.Id).ToList();
            Volume defaultOne = mountedVolumes.FirstOrDefault(v => v.UserState != VolumeUserState.Blocked) ?? mountedVolumes.FirstOrDefault();
            int serviceFilesVolumeId = ConfigEnvironment.GetConfigNumericInt(ConfigParameter.ServiceFilesVolumeId, 0);
            Volume serviceFiles = loaded.FirstOrDefault(v => v.Id == serviceFilesVolumeId) ?? defaultOne;
            lock (volumesLock)
            {
                defaultVolume = defaultOne;
                serviceFilesVolume = serviceFiles;
                volumesLoaded = true;
            }
            logger.InfoFormat("Loaded {0} volumes, default volume: {1}, service files volume: {2}", loaded.Count, defaultOne, serviceFiles);
        }

        private void EnsureVolumesLoaded()
        {
            bool loaded;
            lock (volumesLock)
            {
                loaded = volumesLoaded;
            }
            if (!loaded)
            {
                LoadVolumes();
            }
        }

        public virtual Volume DefaultVolume
        {
            get
            {
                EnsureVolumesLoaded();
                lock (volumesLock) return defaultVolume;
            }
        }

        public virtual Volume ServiceFilesVolume
        {
            get
            {
                EnsureVolumesLoaded();
                lock (volumesLock) return serviceFilesVolume;
            }
        }

        public virtual IVolumeStore VolumeStore { get { return volumeStore ?? (volumeStore = new VolumeStore(this)); } }
        public virtual TaskExecutionResult InProgress { get { return new TaskExecutionResult(false, true, TimeSpan.Zero); } }
        public virtual TaskExecutionResult InProgressOnYield
        {
            get { return new TaskExecutionResult(false, false, TimeSpan.FromMilliseconds(ConfigEnvironment.GetConfigNumericInt(ConfigParameter.TaskRetryOnWaitInterval, DefaultTaskRetryTime))); }
        }
        public virtual TaskExecutionResult InProgressOnException
        {
            get { return new TaskExecutionResult(false, false, TimeSpan.FromMilliseconds(ConfigEnvironment.GetConfigNumericInt(ConfigParameter.TaskRetryOnExceptionInterval, DefaultTaskRetryTime))); }
        }
        public virtual TaskExecutionResult Completed { get { return new TaskExecutionResult(true, false, TimeSpan.Zero); } }
        public virtual IIterativeScanner CreateCvdRemover(Volume volume, PvdId cvdId, ITaskBound taskBound, bool temporaryStorage, long serializedId)
        {
            return CvdRemoverScanner.Create(VolumeMounter, volume, cvdId, taskBound, temporaryStorage, serializedId);
        }
        public virtual IIterativeScanner CreateCvdCloner(Volume sourceVolume, Volume targetVolume, PvdId cvdId, bool isReference, ITaskBound taskBound, long serializedId, Action onError)
        {
            return CvdClonerScanner.Create(VolumeMounter, sourceVolume, targetVolume, cvdId, taskBound, serializedId, onError);
        }
        public virtual IIterativeScanner CreateOnVolumeMover(Volume volume, ITaskBound taskBound, string sourcePath, string targetPath)
        {
            return OnVolumeMoverScanner.Create(VolumeMounter, volume, taskBound, sourcePath, targetPath);
        }
        public virtual IUsmtImporter CreateUsmtImporter() { return new UsmtImporter(this); }
        public virtual int TaskRetryTime { get { return ConfigEnvironment.GetConfigNumericInt(ConfigParameter.TaskRetryTime, DefaultTaskRetryTime); } }
        public virtual int LockRetryCount { get { return ConfigEnvironment.GetConfigNumericInt(ConfigParameter.LockRetryCount, 20); } }
        public virtual int LockRetrySleepMin { get { return ConfigEnvironment.GetConfigNumericInt(ConfigParameter.LockRetrySleepMin, 10); } }
        public virtual int LockRetrySleepMax { get { return ConfigEnvironment.GetConfigNumericInt(ConfigParameter.LockRetrySleepMax, 100); } }
        public virtual int OpenRetryCount { get { return ConfigEnvironment.GetConfigNumericInt(ConfigParameter.OpenRetryCount, 20); } }
        public virtual int OpenRetrySleepMin { get { return ConfigEnvironment.GetConfigNumericInt(ConfigParameter.OpenRetrySleepMin, 10); } }
        public virtual int OpenRetrySleepMax { get { return ConfigEnvironment.GetConfigNumericInt(ConfigParameter.OpenRetrySleepMax, 100); } }
        public virtual int RefCountPreAllocation { get { return ConfigEnvironment.GetConfigNumericInt(ConfigParameter.RefCountPreAllocation, 4096); } }
        public virtual int RefCountPreAllocationFactor { get { return ConfigEnvironment.GetConfigNumericInt(ConfigParameter.RefCountPreAllocationFactor, 2); } }
        public virtual int RefCountCompaction { get { return ConfigEnvironment.GetConfigNumericInt(ConfigParameter.RefCountCompaction, 65536); } }
        public virtual int RefCountDirectDecrementThreshold { get { return ConfigEnvironment.GetConfigNumericInt(ConfigParameter.RefCountDirectDecrementThreshold, 1024); } }
        public virtual IDiskSpaceManager DiskSpaceManager { get { return diskSpaceManager ?? (diskSpaceManager = new DiskSpaceManager(this)); } }
        public virtual IDiffFileMerger DiffFileMerger { get { return diffFileMerger; } }
        public virtual DiffFileHeader DefaultDiffFileHeader { get { return new DiffFileHeader(0, DefaultDiffFileBlockSize, DiffFileHeader.Size); } }
        public virtual ITimeService TimeService { get { return timeService; } }
        public virtual IScheduler Scheduler { get { return scheduler; } }
        public virtual IRandomGenerator RandomGenerator { get { return randomGenerator; } }
        public virtual IThreadSleepUtils ThreadSleepUtils { get { return threadSleepUtils; } }
        public virtual IThreadUtils ThreadUtils { get { return threadUtils; } }
        public virtual IBatchFileSystem Sis2FileSystem { get { return sis2FileSystem ?? (sis2FileSystem = new Sis2FileSystem()); } }

        /// <summary>
        /// One updater a volume (by its path), which keeps the counts in the SIS transaction log of
        /// this server on the volume, unless "sisTransactionBypass" is set; the updaters write
        /// their pending counts at shutdown.
        /// </summary>
        public virtual IRefCountUpdater CreateRefCountUpdater(IFileSystem fileSystem, IFileSystem sisFileSystem, Volume volume, IPersistentSisEntriesCache volumeGen2Cache)
        {
            if (ConfigEnvironment.GetConfigBool(ConfigParameter.SisTransactionBypass, false))
            {
                return CreateBypassRefCountUpdater(fileSystem, sisFileSystem, volume, volumeGen2Cache);
            }
            lock (refCountUpdaters)
            {
                IRefCountUpdater updater;
                if (!refCountUpdaters.TryGetValue(volume.Path, out updater))
                {
                    string logStorage = StringUtils.ConcatPath(StaticUtils.ConstructSisTransLogDir(string.Empty), System.Environment.MachineName);
                    IDedupVolumeStat stat = GetDedupVolumeStat(volume);
                    updater = new DelayedRefCountUpdater(sisFileSystem, fileSystem, logStorage, volumeGen2Cache, this, stat, volume,
                                                         new FileSystemErrorNotifier(FileSystemErrorHandler, volume));
                    refCountUpdaters.Add(volume.Path, updater);
                    RegisterForShutdown(updater.Dispose);
                    RegisterForShutdown(stat.Stop);
                }
                return updater;
            }
        }

        public virtual IRefCountUpdater CreateBypassRefCountUpdater(IFileSystem fileSystem, IFileSystem sisFileSystem, Volume volume, IPersistentSisEntriesCache volumeGen2Cache)
        {
            return new RefCountUpdater(sisFileSystem, this, volumeGen2Cache, GetDedupVolumeStat(volume), volume);
        }

        /// <summary>
        /// The tasks run one after another, in the order given, on a pool thread.
        /// </summary>
        public virtual void EnqueueRefCountTask(Action task)
        {
            lock (refCountTasks)
            {
                refCountTasks.Enqueue(task);
                if (refCountTasksRunning)
                {
                    return;
                }
                refCountTasksRunning = true;
            }
            ThreadUtils.QueueWorkItem(RunRefCountTasks);
        }

        private void RunRefCountTasks()
        {
            while (true)
            {
                Action task;
                lock (refCountTasks)
                {
                    if (refCountTasks.Count == 0)
                    {
                        refCountTasksRunning = false;
                        return;
                    }
                    task = refCountTasks.Dequeue();
                }
                try
                {
                    task();
                }
                catch (Exception e)
                {
                    if (e.IsExceptionFatal())
                    {
                        throw;
                    }
                    logger.Error("A ref count task failed", e);
                }
            }
        }
        public virtual void RegisterForShutdown(Action action) { lock (shutdownActions) shutdownActions.Add(action); }
        public virtual void SignalShutdown()
        {
            Action[] actions;
            lock (shutdownActions) { actions = shutdownActions.ToArray(); shutdownActions.Clear(); }
            foreach (Action action in actions) action();
        }
        public virtual INetEnvironment NetEnvironment { get { return netEnvironment; } }
        public virtual IEnvironment Environment { get { return environment; } }
        public virtual void InitGlobalFileSystems(IFileSystem mirageFileSystem, IFileSystem nasFileSystem)
        {
            globalFileSystem = mirageFileSystem;
            globalNasFileSystem = nasFileSystem;
        }
        public virtual IVolumeMounter VolumeMounter { get { return volumeMounter ?? (volumeMounter = new VolumeMounter(this)); } }
        public virtual IFileSystem GlobalFileSystem { get { return globalFileSystem; } }
        public virtual IFileSystem GlobalNasFileSystem { get { return globalNasFileSystem; } }
        public virtual int ServerId { get { return serverId; } }

        /// <summary>
        /// The guid of the storage (all the volumes of this system), kept in the database.
        /// </summary>
        public virtual Guid StorageId
        {
            get
            {
                if (!storageId.HasValue)
                {
                    storageId = Storage.RunQuery(s => CommonStorageOperations.GetStorageGuid(s));
                }
                return storageId.Value;
            }
        }

        /// <summary>
        /// Marks a volume whose storage cannot be reached as malfunctioned.
        /// </summary>
        public virtual IFileSystemErrorHandler FileSystemErrorHandler
        {
            get { return fileSystemErrorHandler ?? (fileSystemErrorHandler = new VolumeFileSystemErrorHandler(this)); }
        }
        public virtual IFileSystemErrorHandler Sis2FileSystemErrorHandler { get { return FileSystemErrorHandler; } }
        public virtual CentralizedConfigRefreshNotifier CentralizedConfigRefreshNotifier { get { return configRefreshNotifier; } }
        public virtual IAdUserAuthenticator AdUserAuthenticator { get { return adUserAuthenticator; } }
        public virtual IScrambler Scrambler { get { return scrambler ?? (scrambler = new Scrambler()); } }
        public virtual IEmailSender EmailSender { get { return emailSender; } }
        public virtual ICvdAccessorCreator CvdAccessorCreator { get { return cvdAccessorCreator ?? (cvdAccessorCreator = new CvdAccessorCreator(this)); } }
        public virtual IAuthenticatorCreator AuthenticatorCreator { get { return authenticatorCreator ?? (authenticatorCreator = new AuthenticatorCreator(this)); } }
        public virtual ISimpleValidations SimpleValidations { get { return simpleValidations ?? (simpleValidations = new SimpleValidations(this)); } }
        public virtual void QueueWorkItem<T>(Action<T> callback, T param) { Ralsalia.Common.ThreadUtils.QueueWorkItem(callback, param); }

        /// <summary>
        /// The base image and layers the CVD's current image rests on.
        /// </summary>
        public virtual ImageIdentifier[] GetCvdBaseImages(Volume volume, PvdId cvdId, IVolumeMounter volumeMounter)
        {
            LayersInfo layers = CvdAccessor.CreateMachineFileSystem(this, cvdId, volume, volumeMounter.MountDedupFileSystem(volume),
                                                                    volumeMounter.MountDedupIndex(volume)).GetLayersInfo(null);
            var images = new List<ImageIdentifier>();
            if (layers.CoreLayer != null)
            {
                images.Add(layers.CoreLayer);
            }
            if (layers.AppLayers != null)
            {
                images.AddRange(layers.AppLayers);
            }
            return images.ToArray();
        }

        /// <summary>
        /// The base image versions whose folders ("BI\&lt;id&gt;\&lt;version&gt;", as StaticUtils.ConstructBiVersionPath
        /// names them) are on the volume.
        /// </summary>
        public virtual IList<ImageIdentifier> GetBisOnVolumeFileSystem(IVolumeMounter volumeMounter, Volume volume)
        {
            const string BaseImagesFolder = "BI";
            IFileSystem fileSystem = volumeMounter.MountDedupFileSystem(volume);
            var images = new List<ImageIdentifier>();
            if (!fileSystem.IsDir(BaseImagesFolder))
            {
                return images;
            }
            foreach (string idFolder in fileSystem.ListDirectories(BaseImagesFolder))
            {
                int id;
                if (!int.TryParse(idFolder, out id))
                {
                    continue;
                }
                foreach (string versionFolder in fileSystem.ListDirectories(StringUtils.ConcatPath(BaseImagesFolder, idFolder)))
                {
                    ImageVersion version;
                    try
                    {
                        version = ImageVersion.Parse(versionFolder);
                    }
                    catch (FormatException)
                    {
                        continue;
                    }
                    var image = new ImageIdentifier(id, version);
                    BaseImage known = Storage.RunQuery(s => CommonStorageOperations.GetBaseImageByBiIdentifier(s, image, true));
                    images.Add(known == null ? image : known.GetImageIdentifier());
                }
            }
            return images;
        }

        /// <summary>
        /// Reads the configuration anew from the database, keeping the given settings as they are.
        /// </summary>
        public virtual void BeforeConfigReload(IList<string> configsToPreserve)
        {
            var provider = new DatabaseBasedConfigProvider();
            foreach (string key in configsToPreserve)
            {
                if (ConfigEnvironment.HasConfigString(key))
                {
                    provider.SetConfigString(key, ConfigEnvironment.GetConfigString(key));
                }
            }
            provider.LoadCommonConfigFromDatabase(this);
            provider.LoadSpecificServerConfigFromDatabase(this);
            MongoDbUtils.PrepareSis2Connection(this, provider);
            ConfigEnvironment.SetProvider(provider);
        }

        /// <summary>
        /// The parts that keep settings of their own take the reloaded configuration.
        /// </summary>
        public virtual void ReloadConfig()
        {
            Sis2FileSystem.RefreshConnection();
            LoadVolumes();
            configRefreshNotifier.OnConfigurationRefresh();
        }

        public virtual IBiLocator GetBiLocator() { return new BiLocator(this); }
        public virtual ITaskStepFactory GetTaskStepFactory() { return new UniversalTaskStepFactory(); }
        public virtual IDeviceOperations GetDeviceOperations() { return new DeviceOperations(this); }
        public virtual IOsManipulationMapUtil GetOsManipulationMapUtil() { return new OsManipulationMapUtil(); }
        public virtual IProfileStore GetProfileStore() { return new ProfileStore(CommonStorageOperations); }
        public virtual Management.Server.Server.Modules.IAssignmentStore GetAssignmentStore() { return new AssignmentStore(this); }
        public virtual IUsmtStore GetUsmtStore() { return usmtStore ?? (usmtStore = new UsmtStore(this)); }
        public virtual ISimpleFtpClient GetFtpClient() { return new SimpleFtpClient(); }
        public virtual IPersistentSisEntriesCache LoadPersistentSisEntriesCache(IFileSystem fs) { return LoadPersistentCache(fs, PersistentSisEntriesCache.SisEntriesFileName); }
        public virtual IPersistentSisEntriesCache LoadPersistentMetaEntriesCache(IFileSystem fs) { return LoadPersistentCache(fs, PersistentSisEntriesCache.MetaEntriesFileName); }

        /// <summary>
        /// The cache kept in the volume's file, written back there at shutdown.
        /// </summary>
        private IPersistentSisEntriesCache LoadPersistentCache(IFileSystem volumeFileSystem, string fileName)
        {
            PersistentSisEntriesCache cache = PersistentSisEntriesCache.Load(volumeFileSystem, fileName);
            RegisterForShutdown(() => cache.Store(volumeFileSystem, fileName));
            return cache;
        }

        public virtual IMetaDataCache MetaDataCache
        {
            get { return metaDataCache ?? (metaDataCache = new MetaDataInMemoryCache(new SimpleLruCache<Signature, MetaData>(MetaDataCacheSize, CounterNames.MetaDataInMemoryCacheSize))); }
        }

        /// <summary>
        /// Holds up to "sisInMemoryCacheSize" bytes of SIS entries' data.
        /// </summary>
        public virtual ISimpleLruCache<Signature,byte[]> SisInMemoryCache
        {
            get
            {
                return sisInMemoryCache ?? (sisInMemoryCache = new SimpleLruCache<Signature, byte[]>(
                    ConfigEnvironment.GetConfigNumericUint(ConfigParameter.SisInMemoryCacheSize, DefaultSisInMemoryCacheSize), CounterNames.DataInMemoryCacheSize));
            }
        }
        public virtual ILoadIndicator LoadIndicator { get { return loadIndicator; } }
        public virtual ICommonFilesList CommonFilesList { get { return commonFilesList ?? (commonFilesList = new CommonFilesList(new CommonFilesStore(this).GetData())); } }
        public virtual IThrottleEnforcer CreateThrottleEnforcer(Volume volume) { return new ThrottleEnforcer(); }

        /// <summary>
        /// One stat a volume, stopped at shutdown; the volume's delayed ref count updater stops it once
        /// more after writing its pending counts.
        /// </summary>
        public virtual IDedupVolumeStat GetDedupVolumeStat(Volume volume)
        {
            lock (dedupVolumeStats)
            {
                DedupVolumeStat stat;
                if (!dedupVolumeStats.TryGetValue(volume.Id, out stat))
                {
                    stat = new DedupVolumeStat(this, volume);
                    dedupVolumeStats.Add(volume.Id, stat);
                    stat.Start();
                    RegisterForShutdown(stat.Stop);
                }
                return stat;
            }
        }
        public virtual IStorageWrapper GetStorageWrapper() { return new StorageWrapper(this); }
        public virtual IServerCvdUtils ServerCvdUtils { get { return serverCvdUtils; } }
        public virtual IReportTemplateStore GetTemplateReportStore() { return reportTemplateStore; }
        public virtual IGatewayRestProxy GetGatewayRestProxy(GatewayServerNode gateway) { return new GatewayRestProxy(new GatewayHttpsChannel(gateway)); }
        public virtual IDirectoryServicesStore GetDirectoryServicesStore() { return new DirectoryServicesStore(); }
        public virtual IWin32 Win32 { get { return win32 ?? (win32 = Win32Real.CreateWin32()); } }

        /// <summary>
        /// This machine, as System.Environment tells it.
        /// </summary>
        private class MachineEnvironment : IEnvironment
        {
            public string CommandLine { get { return System.Environment.CommandLine; } }
            public string CurrentDirectory { get { return System.Environment.CurrentDirectory; } }
            public int ExitCode { get { return System.Environment.ExitCode; } }
            public bool HasShutdownStarted { get { return System.Environment.HasShutdownStarted; } }
            public bool Is64BitOperatingSystem { get { return System.Environment.Is64BitOperatingSystem; } }
            public bool Is64BitProcess { get { return System.Environment.Is64BitProcess; } }
            public string MachineName { get { return System.Environment.MachineName; } }
            public string NewLine { get { return System.Environment.NewLine; } }
            public OperatingSystem OSVersion { get { return System.Environment.OSVersion; } }
            public int ProcessorCount { get { return System.Environment.ProcessorCount; } }
            public string StackTrace { get { return System.Environment.StackTrace; } }
            public string SystemDirectory { get { return System.Environment.SystemDirectory; } }
            public int SystemPageSize { get { return System.Environment.SystemPageSize; } }
            public int TickCount { get { return System.Environment.TickCount; } }
            public string UserDomainName { get { return System.Environment.UserDomainName; } }
            public bool UserInteractive { get { return System.Environment.UserInteractive; } }
            public string UserName { get { return System.Environment.UserName; } }
            public Version Version { get { return System.Environment.Version; } }
            public long WorkingSet { get { return System.Environment.WorkingSet; } }
        }
    }
}
