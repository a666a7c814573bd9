// Written for the build: the server program's common environment, which ServerLoader (036) creates and no
// file of the first commit declares; ManagementServiceCommonEnvironment (029) extends it. It holds what the
// programs call: the database (the given IDatabaseEnvironment), time, scheduling, threads, the network
// environment, the global file systems, the server id, shutdown actions and the config refresh notifier. A
// member whose class is not part of this build throws NotSupportedException naming it, as
// ManagementEnvironmentProvider does.
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Randomness;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Time;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Net;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskStepFactory;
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
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Common.Environments
{
    public class ServerServiceCommonEnvironment : IServerCommonEnvironment
    {
        /// <summary>
        /// Where the server keeps the guid it registers under, when the "serverGuidLocation"
        /// setting names no file.
        /// </summary>
        private const string DefaultServerGuidFile = "Ralsalia Mirage\\Mirage Server\\ServerGuid.txt";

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
        private IFileSystem globalFileSystem;
        private IFileSystem globalNasFileSystem;
        private IScrambler scrambler;
        private IWin32 win32;
        private ISimpleValidations simpleValidations;

        /// <summary>
        /// The server registers under the guid kept in its guid file (made on the first start), and
        /// the id the database gives it is its server id.
        /// </summary>
        public ServerServiceCommonEnvironment(IDatabaseEnvironment databaseEnvironment, IFileSystem fileSystem, INetEnvironment netEnvironment)
            : this(databaseEnvironment, netEnvironment, RegisterServer(databaseEnvironment))
        {
        }

        protected ServerServiceCommonEnvironment(IDatabaseEnvironment databaseEnvironment, INetEnvironment netEnvironment, int serverId)
        {
            this.databaseEnvironment = databaseEnvironment;
            this.netEnvironment = netEnvironment;
            this.serverId = serverId;
        }

        private static int RegisterServer(IDatabaseEnvironment databaseEnvironment)
        {
            string guidFile = ConfigEnvironment.GetConfigString(ConfigParameter.ServerGuidLocation, null) ??
                              Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), DefaultServerGuidFile);
            Guid serverGuid = ReadOrCreateGuid(guidFile);
            return databaseEnvironment.Storage.RunUpdate(session => databaseEnvironment.CommonStorageOperations.RegisterServer(
                session, serverGuid, System.Environment.MachineName, false, databaseEnvironment.EventLogger, VersionUtils.GetServerVersion().ToString()));
        }

        /// <summary>
        /// The guid kept in the file; a new one is written there when the file does not exist.
        /// </summary>
        protected static Guid ReadOrCreateGuid(string guidFile)
        {
            if (File.Exists(guidFile))
            {
                return new Guid(File.ReadAllText(guidFile).Trim());
            }
            Guid guid = Guid.NewGuid();
            Directory.CreateDirectory(Path.GetDirectoryName(guidFile));
            File.WriteAllText(guidFile, guid.ToString());
            return guid;
        }

        private static NotSupportedException Missing(string name)
        {
            return new NotSupportedException(name + " is not part of this build");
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
        public virtual void LoadVolumes() { throw Missing("LoadVolumes"); }
        public virtual Volume DefaultVolume { get { throw Missing("DefaultVolume"); } }
        public virtual Volume ServiceFilesVolume { get { throw Missing("ServiceFilesVolume"); } }
        public virtual IVolumeStore VolumeStore { get { throw Missing("VolumeStore"); } }
        public virtual TaskExecutionResult InProgress { get { throw Missing("InProgress"); } }
        public virtual TaskExecutionResult InProgressOnYield { get { throw Missing("InProgressOnYield"); } }
        public virtual TaskExecutionResult InProgressOnException { get { throw Missing("InProgressOnException"); } }
        public virtual TaskExecutionResult Completed { get { throw Missing("Completed"); } }
        public virtual IIterativeScanner CreateCvdRemover(Volume volume, PvdId cvdId, ITaskBound taskBound, bool temporaryStorage, long serializedId) { throw Missing("CreateCvdRemover"); }
        public virtual IIterativeScanner CreateCvdCloner(Volume sourceVolume, Volume targetVolume, PvdId cvdId, bool isReference, ITaskBound taskBound, long serializedId, Action onError) { throw Missing("CreateCvdCloner"); }
        public virtual IIterativeScanner CreateOnVolumeMover(Volume volume, ITaskBound taskBound, string sourcePath, string targetPath) { throw Missing("CreateOnVolumeMover"); }
        public virtual IUsmtImporter CreateUsmtImporter() { throw Missing("UsmtImporter"); }
        public virtual int TaskRetryTime { get { throw Missing("TaskRetryTime"); } }
        public virtual int LockRetryCount { get { throw Missing("LockRetryCount"); } }
        public virtual int LockRetrySleepMin { get { throw Missing("LockRetrySleepMin"); } }
        public virtual int LockRetrySleepMax { get { throw Missing("LockRetrySleepMax"); } }
        public virtual int OpenRetryCount { get { throw Missing("OpenRetryCount"); } }
        public virtual int OpenRetrySleepMin { get { throw Missing("OpenRetrySleepMin"); } }
        public virtual int OpenRetrySleepMax { get { throw Missing("OpenRetrySleepMax"); } }
        public virtual int RefCountPreAllocation { get { throw Missing("RefCountPreAllocation"); } }
        public virtual int RefCountPreAllocationFactor { get { throw Missing("RefCountPreAllocationFactor"); } }
        public virtual int RefCountCompaction { get { throw Missing("RefCountCompaction"); } }
        public virtual int RefCountDirectDecrementThreshold { get { throw Missing("RefCountDirectDecrementThreshold"); } }
        public virtual IDiskSpaceManager DiskSpaceManager { get { throw Missing("DiskSpaceManager"); } }
        public virtual IDiffFileMerger DiffFileMerger { get { throw Missing("DiffFileMerger"); } }
        public virtual DiffFileHeader DefaultDiffFileHeader { get { throw Missing("DefaultDiffFileHeader"); } }
        public virtual ITimeService TimeService { get { return timeService; } }
        public virtual IScheduler Scheduler { get { return scheduler; } }
        public virtual IRandomGenerator RandomGenerator { get { return randomGenerator; } }
        public virtual IThreadSleepUtils ThreadSleepUtils { get { return threadSleepUtils; } }
        public virtual IThreadUtils ThreadUtils { get { return threadUtils; } }
        public virtual IBatchFileSystem Sis2FileSystem { get { throw Missing("Sis2FileSystem"); } }
        public virtual IRefCountUpdater CreateRefCountUpdater(IFileSystem fileSystem, IFileSystem sisFileSystem, Volume volume, IPersistentSisEntriesCache volumeGen2Cache) { throw Missing("CreateRefCountUpdater"); }
        public virtual IRefCountUpdater CreateBypassRefCountUpdater(IFileSystem fileSystem, IFileSystem sisFileSystem, Volume volume, IPersistentSisEntriesCache volumeGen2Cache) { throw Missing("CreateBypassRefCountUpdater"); }
        public virtual void EnqueueRefCountTask(Action task) { throw Missing("EnqueueRefCountTask"); }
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
        public virtual IVolumeMounter VolumeMounter { get { throw Missing("VolumeMounter"); } }
        public virtual IFileSystem GlobalFileSystem { get { return globalFileSystem; } }
        public virtual IFileSystem GlobalNasFileSystem { get { return globalNasFileSystem; } }
        public virtual int ServerId { get { return serverId; } }
        public virtual Guid StorageId { get { throw Missing("StorageId"); } }
        public virtual IFileSystemErrorHandler FileSystemErrorHandler { get { throw Missing("FileSystemErrorHandler"); } }
        public virtual IFileSystemErrorHandler Sis2FileSystemErrorHandler { get { throw Missing("Sis2FileSystemErrorHandler"); } }
        public virtual CentralizedConfigRefreshNotifier CentralizedConfigRefreshNotifier { get { return configRefreshNotifier; } }
        public virtual IAdUserAuthenticator AdUserAuthenticator { get { throw Missing("AdUserAuthenticator"); } }
        public virtual IScrambler Scrambler { get { return scrambler ?? (scrambler = new Scrambler()); } }
        public virtual IEmailSender EmailSender { get { throw Missing("EmailSender"); } }
        public virtual ICvdAccessorCreator CvdAccessorCreator { get { throw Missing("CvdAccessorCreator"); } }
        public virtual IAuthenticatorCreator AuthenticatorCreator { get { throw Missing("AuthenticatorCreator"); } }
        public virtual ISimpleValidations SimpleValidations { get { return simpleValidations ?? (simpleValidations = new SimpleValidations(this)); } }
        public virtual void QueueWorkItem<T>(Action<T> callback, T param) { Ralsalia.Common.ThreadUtils.QueueWorkItem(callback, param); }
        public virtual ImageIdentifier[] GetCvdBaseImages(Volume volume, PvdId cvdId, IVolumeMounter volumeMounter) { throw Missing("GetCvdBaseImages"); }
        public virtual IList<ImageIdentifier> GetBisOnVolumeFileSystem(IVolumeMounter volumeMounter, Volume volume) { throw Missing("GetBisOnVolumeFileSystem"); }
        public virtual void BeforeConfigReload(IList<string> configsToPreserve) { throw Missing("BeforeConfigReload"); }
        public virtual void ReloadConfig() { throw Missing("ReloadConfig"); }
        public virtual IBiLocator GetBiLocator() { throw Missing("GetBiLocator"); }
        public virtual ITaskStepFactory GetTaskStepFactory() { throw Missing("GetTaskStepFactory"); }
        public virtual IDeviceOperations GetDeviceOperations() { return new DeviceOperations(this); }
        public virtual IOsManipulationMapUtil GetOsManipulationMapUtil() { throw Missing("GetOsManipulationMapUtil"); }
        public virtual IProfileStore GetProfileStore() { throw Missing("GetProfileStore"); }
        public virtual Management.Server.Server.Modules.IAssignmentStore GetAssignmentStore() { throw Missing("GetAssignmentStore"); }
        public virtual IUsmtStore GetUsmtStore() { throw Missing("GetUsmtStore"); }
        public virtual ISimpleFtpClient GetFtpClient() { throw Missing("GetFtpClient"); }
        public virtual IPersistentSisEntriesCache LoadPersistentSisEntriesCache(IFileSystem fs) { throw Missing("LoadPersistentSisEntriesCache"); }
        public virtual IPersistentSisEntriesCache LoadPersistentMetaEntriesCache(IFileSystem fs) { throw Missing("LoadPersistentMetaEntriesCache"); }
        public virtual IMetaDataCache MetaDataCache { get { throw Missing("MetaDataCache"); } }
        public virtual ISimpleLruCache<Signature,byte[]> SisInMemoryCache { get { throw Missing("SisInMemoryCache"); } }
        public virtual ILoadIndicator LoadIndicator { get { throw Missing("LoadIndicator"); } }
        public virtual ICommonFilesList CommonFilesList { get { throw Missing("CommonFilesList"); } }
        public virtual IThrottleEnforcer CreateThrottleEnforcer(Volume volume) { throw Missing("CreateThrottleEnforcer"); }
        public virtual IDedupVolumeStat GetDedupVolumeStat(Volume volume) { throw Missing("GetDedupVolumeStat"); }
        public virtual IStorageWrapper GetStorageWrapper() { throw Missing("GetStorageWrapper"); }
        public virtual IServerCvdUtils ServerCvdUtils { get { throw Missing("ServerCvdUtils"); } }
        public virtual IReportTemplateStore GetTemplateReportStore() { throw Missing("GetTemplateReportStore"); }
        public virtual IGatewayRestProxy GetGatewayRestProxy(GatewayServerNode gateway) { throw Missing("GetGatewayRestProxy"); }
        public virtual IDirectoryServicesStore GetDirectoryServicesStore() { throw Missing("GetDirectoryServicesStore"); }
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
