using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Randomness;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Time;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Net;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.Drivers;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.FileSystem.Flattening.DiffFile;
using Ralsalia.Server.Common.FileSystem.Statistics;
using Ralsalia.Server.Common.Filter;
using Ralsalia.Server.Common.Gateway;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Common.Volumes;
using Ralsalia.Server.Common.Management;
using Ralsalia.Server.Common.Management.Server.BackRunner;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Reports;
using Ralsalia.Server.Common.Dedup;
using Ralsalia.Server.Common.DirectoryServices;
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Common.BackRunner.TaskStepFactory;

namespace Ralsalia.Server.Common.Environments {
	/// <summary>
	/// A server-common-side users environment.
	/// Every server-common-side module who needs to get an environment entry should
	/// depend on this environment only.
	/// </summary>
	public interface IServerCommonEnvironment : IDatabaseBasedEnvironment,
						    Filter.IFilterObjectsCreator,
						    Stores.IStoreProvider,
						    BackRunner.ITaskExecutionResultSupplier,
						    IIterativeScannerProvider,
						    Stores.IUsmtVersionDetector {
		/// <summary>
		/// TaskRetryTime and the lock and open retry settings are plain ints. Nothing here states a
		/// unit, bounds a value, or checks that each Min stays at or below its Max, so
		/// implementations and callers must agree on those rules themselves.
		/// </summary>
		int TaskRetryTime { get; }
		int LockRetryCount { get; }
		int LockRetrySleepMin { get; }
		int LockRetrySleepMax { get; }
		int OpenRetryCount { get; }
		int OpenRetrySleepMin { get; }
		int OpenRetrySleepMax { get; }
		/// <summary>
		/// These ref count tuning values are also unchecked at this level. A zero or negative value
		/// reaches whatever consumes it as is.
		/// </summary>
		int RefCountPreAllocation { get; }
		int RefCountPreAllocationFactor { get; }
		int RefCountCompaction { get; }
		int RefCountDirectDecrementThreshold { get; }
		/// <summary>
		/// DiskSpaceEvent passes a DiskSpaceState flags value. Subscribers should test bits rather
		/// than compare for equality, because the Mongo states share bits with the plain ones.
		/// </summary>
		IDiskSpaceManager DiskSpaceManager { get; }
		/// <summary>
		/// Merges diff files.
		/// </summary>
		IDiffFileMerger DiffFileMerger { get; }

		/// <summary>
		/// Gets the default diff file header structure (used by the diff file merger)
		/// </summary>
		DiffFileHeader DefaultDiffFileHeader { get; }

		/// <summary>
		/// Gets providers time services
		/// </summary>
		ITimeService TimeService { get; }

		/// <summary>
		/// Gets the scheduler of the environment
		/// </summary>
		IScheduler Scheduler { get; }

		/// <summary>
		/// Gets the environment's random generator.
		/// </summary>
		IRandomGenerator RandomGenerator { get; }

		/// <summary>
		/// Gets the environment's thread sleep utils.
		/// </summary>
		IThreadSleepUtils ThreadSleepUtils { get; }

		/// <summary>
		/// Gets the environment's thread utils.
		/// </summary>
		IThreadUtils ThreadUtils { get; }

		/// <summary>
		/// The Sis2 file system.
		/// </summary>
		IBatchFileSystem Sis2FileSystem { get; }

		/// <summary>
		/// Creates or retrieves the single instance of the refcount updater based on source path.
		/// </summary>
		/// <param name="fileSystem"></param>
		/// <param name="sisFileSystem"></param>
		/// <param name="volume"></param>
		/// <param name="volumeGen2Cache"></param>
		/// <returns></returns>
		IRefCountUpdater CreateRefCountUpdater(IFileSystem fileSystem, IFileSystem sisFileSystem, Volume volume, IPersistentSisEntriesCache volumeGen2Cache);

		/// <summary>
		/// Creates or retrieves the single instance of the refcount updater based on source path.
		/// This one doesn't use the in-mem cache of the ref count, causing a direct mongo hit.
		/// Does not mark the ref count as used for future recovery.
		/// </summary>
		/// <param name="fileSystem"></param>
		/// <param name="sisFileSystem"></param>
		/// <param name="volume"></param>
		/// <param name="volumeGen2Cache"></param>
		/// <returns></returns>
		IRefCountUpdater CreateBypassRefCountUpdater(IFileSystem fileSystem, IFileSystem sisFileSystem, Volume volume, IPersistentSisEntriesCache volumeGen2Cache);

		/// <summary>
		/// Enqueues an update ref count task.
		/// </summary>
		/// <param name="task"></param>
		void EnqueueRefCountTask(Action task);

		/// <summary>
		/// Registers for the shutdown event.
		/// </summary>
		/// <param name="action"></param>
		void RegisterForShutdown(Action action);

		/// <summary>
		/// Indicates a shutdown.
		/// </summary>
		void SignalShutdown();

		/// <summary>
		/// Gets the net environment
		/// </summary>
		INetEnvironment NetEnvironment { get; }

		/// <summary>
		/// Gets the common environment
		/// </summary>
		IEnvironment Environment { get; }

		/// <summary>
		/// Initialized the global batch file systems, to be used by other modules.
		/// </summary>
		/// <param name="mirageFileSystem"></param>
		/// <param name="nasFileSystem"></param>
		void InitGlobalFileSystems(IFileSystem mirageFileSystem, IFileSystem nasFileSystem);

		/// <summary>
		/// Gets the volume mounter.
		/// </summary>
		IVolumeMounter VolumeMounter { get; }

		/// <summary>
		/// Gets the global blob file system.
		/// </summary>
		IFileSystem GlobalFileSystem { get; }

		/// <summary>
		/// Gets the global NAS file system.
		/// </summary>
		IFileSystem GlobalNasFileSystem { get; }

		/// <summary>
		/// This is a plain int identifier for the server. StorageId below is a separate Guid, so
		/// the two cannot stand in for each other.
		/// </summary>
		int ServerId { get; }

		/// <summary>
		/// Gets the environment's storage id.
		/// </summary>
		Guid StorageId { get; }

		/// <summary>
		/// Gets the FS error handler.
		/// </summary>
		IFileSystemErrorHandler FileSystemErrorHandler { get; }

		/// <summary>
		/// Gets the sis2 FS error handler.
		/// </summary>
		IFileSystemErrorHandler Sis2FileSystemErrorHandler { get; }

		/// <summary>
		/// Gets the centralized configuration refresh notifier
		/// </summary>
		CentralizedConfigRefreshNotifier CentralizedConfigRefreshNotifier { get; }

		IAdUserAuthenticator AdUserAuthenticator { get; }

		IScrambler Scrambler { get; }

		IEmailSender EmailSender { get; }

		/// <summary>
		/// Gets the current CVD accessor creator mechanism.
		/// </summary>
		ICvdAccessorCreator CvdAccessorCreator { get; }

		IAuthenticatorCreator AuthenticatorCreator { get; }

		ISimpleValidations SimpleValidations { get; }

		/// <summary>
		/// Queues a work item on the thread pool.
		/// </summary>
		void QueueWorkItem<T>(Action<T> callback, T param);

		/// <summary>
		/// Gets the underling CVD base
		/// </summary>
		ImageIdentifier[] GetCvdBaseImages(Volume volume, PvdId cvdId, IVolumeMounter volumeMounter);

		/// <summary>
		/// Get the bases located on a specific volume
		/// </summary>
		IList<ImageIdentifier> GetBisOnVolumeFileSystem(IVolumeMounter volumeMounter, Volume volume);

		/// <summary>
		/// Runs ahead of ReloadConfig. configsToPreserve names the configs that must survive the
		/// reload.
		/// </summary>
		void BeforeConfigReload(IList<string> configsToPreserve);

		/// <summary>
		/// Reloads the environment configuration
		/// </summary>
		void ReloadConfig();

        /// <summary>
        /// The returned locator answers both base image to volume and volume to base image queries;
        /// see IBiLocator.
        /// </summary>
        IBiLocator GetBiLocator();

		/// <summary>
		/// Gets the task step factory.
		/// </summary>
		/// <returns></returns>
		ITaskStepFactory GetTaskStepFactory();

		IDeviceOperations GetDeviceOperations();

		/// <summary>
		/// Gets the operating system manipulation map util.
		/// </summary>
		/// <returns></returns>
		IOsManipulationMapUtil GetOsManipulationMapUtil();

		/// <summary>
		/// Gets the profile store.
		/// </summary>
		/// <returns></returns>
		IProfileStore GetProfileStore();

		/// <summary>
		/// Gets the assignment store.
		/// </summary>
		/// <returns></returns>
		Management.Server.Server.Modules.IAssignmentStore GetAssignmentStore();

		/// <summary>
		/// Gets the USMT store
		/// </summary>
		/// <returns></returns>
		IUsmtStore GetUsmtStore();

		/// <summary>
		/// Gets the ftp client.
		/// </summary>
		/// <returns></returns>
		ISimpleFtpClient GetFtpClient();

		/// <summary>
		/// Loads the persistent sis entries cache
		/// </summary>
		/// <param name="fs"></param>
		/// <returns></returns>
		IPersistentSisEntriesCache LoadPersistentSisEntriesCache(
			IFileSystem fs);

		/// <summary>
		/// Loads the persistent meta entries cache
		/// </summary>
		/// <param name="fs"></param>
		/// <returns></returns>
		IPersistentSisEntriesCache LoadPersistentMetaEntriesCache(IFileSystem fs);

        /// <summary>
        /// Gets the global meta data cache.
        /// </summary>
	    IMetaDataCache MetaDataCache { get; }

        /// <summary>
        /// Gets the global sis in-memory cache.
        /// </summary>
	    ISimpleLruCache<Signature,byte[]> SisInMemoryCache { get; }

	    /// <summary>
        /// Gets the global load indicator.
        /// </summary>
	    ILoadIndicator LoadIndicator { get; }

        /// <summary>
        /// Gets the common files list.
        /// </summary>
        ICommonFilesList CommonFilesList { get; }

        /// <summary>
        /// Creates a throttle enforcer
        /// </summary>
        /// <param name="volume"></param>
        /// <returns></returns>
        IThrottleEnforcer CreateThrottleEnforcer(Volume volume);

        /// <summary>
        /// Gets the statistics for the given volume
        /// </summary>
        /// <param name="volume"></param>
        /// <returns></returns>
        IDedupVolumeStat GetDedupVolumeStat(Volume volume);

        /// <summary>
        /// Gets a storage wrapper.
        /// </summary>
        /// <returns></returns>
        IStorageWrapper GetStorageWrapper();

        /// <summary>
        /// Gets the server cvd utils.
        /// </summary>
        IServerCvdUtils ServerCvdUtils { get; }

        /// <summary>
        /// Gets the reports template store
        /// </summary>
        /// <returns></returns>
        IReportTemplateStore GetTemplateReportStore();

	    /// <summary>
        /// Gets the proxy that deals with the rest interface of the associated gateway
        /// </summary>
	    /// <param name="gateway">The gateway that the proxy connects</param>
	    /// <returns></returns>
        IGatewayRestProxy GetGatewayRestProxy(GatewayServerNode gateway);

        /// <summary>
        /// Gets the directory services store.
        /// </summary>
        /// <returns></returns>
        IDirectoryServicesStore GetDirectoryServicesStore();

        /// <summary>
        /// Gets the win32 operations handler.
        /// </summary>
        IWin32 Win32 { get; }
	}

	/// <summary>
	/// Every call carries the full uri, user and password, so each request is self-contained at
	/// this level. Each call returns a response wrapper for the caller to inspect.
	/// </summary>
	public interface ISimpleFtpClient {
		IFtpWebResponseWrapper Login(string uri, string user, string password);
		IFtpWebResponseWrapper Upload(string uri, string user, string password, IFileStream dataStream);
		IFtpWebResponseWrapper CreateDirectory(string uri, string user, string password);
		IFtpWebResponseWrapper Rename(string uri, string user, string password, string dst);
		IFtpWebResponseWrapper Delete(string uri, string user, string password);
	}
}
