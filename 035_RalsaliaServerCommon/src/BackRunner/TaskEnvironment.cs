/*
 * Bundles the services a background task needs. Storage operations, the volume mounter, the event
 * logger and the factories are read from the server common environment on every access. The
 * storage adapter, reporter provider and work queue scheduler are held directly and may be null,
 * depending on which constructor built the instance. InitFlattenFileSystem chains these together:
 * the adapter finds a CVD's volume, the mounter mounts its dedup file system and index, and a
 * CvdAccessor built over them supplies the machine file system.
 */
using Ralsalia.Common.SerializedObjects;

using Ralsalia.Server.Common.Reports;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.BackRunner
{   
    public class TaskEnvironment: ITaskEnvironment
    {
        #region Fields

        /// <summary>
        /// Only the four-argument constructor can set this; the other two constructors leave it
        /// null.
        /// </summary>
        private readonly IReporterProvider reporterProvider = null;
        /// <summary>
        /// Null when built with the (environment, scheduler) constructor; InitFlattenFileSystem
        /// reads it through ServerStorageAdapter, so that method needs an instance created with a
        /// storage adapter.
        /// </summary>
        private readonly IServerStorageAdapter serverStorageAdapter = null;
        private readonly IServerCommonEnvironment serverCommonEnvironment = null;
        private readonly IWorkQueueScheduler workQueueScheduler = null;

        #endregion

        #region C'tors
        
        /// <summary>
        /// Takes the adapter first and the environment second, the reverse of the full constructor,
        /// and leaves the reporter provider and scheduler null.
        /// </summary>
        public TaskEnvironment(IServerStorageAdapter serverStorageAdapter, IServerCommonEnvironment commonEnvironment)
            : this(commonEnvironment, serverStorageAdapter, null, null)
        {
        }

        /// <summary>
        /// Leaves the storage adapter and reporter provider null.
        /// </summary>
        public TaskEnvironment(IServerCommonEnvironment serverCommonEnvironment, IWorkQueueScheduler workQueueScheduler)
            : this(serverCommonEnvironment, null, null, workQueueScheduler)
        {
        }

        public TaskEnvironment(IServerCommonEnvironment serverCommonEnvironment, IServerStorageAdapter serverStorageAdapter, IReporterProvider reporterProvider, IWorkQueueScheduler workQueueScheduler)
        {
            this.serverStorageAdapter = serverStorageAdapter;
            this.reporterProvider = reporterProvider;
            this.serverCommonEnvironment = serverCommonEnvironment;

            this.workQueueScheduler = workQueueScheduler;
        }
        #endregion

        #region ITaskEnvironment implementation

        #region IPureDatabaseEnvironment implementation
        public IVolumeMounter VolumeMounter
        {
            // Read from the common environment on each access rather than cached, so it always
            // returns what that environment currently holds.
            get { return serverCommonEnvironment.VolumeMounter; }
        }	

        public IReporterProvider ReporterProvider
        {
            get { return reporterProvider; }
        }

        public ICommonStorageOperations CommonStorageOperations
        {
            get { return serverCommonEnvironment.CommonStorageOperations; }
        }

        public IManagementStorageOperations ManagementStorageOperations
        {
            get { return serverCommonEnvironment.ManagementStorageOperations; }
        }

        public IPagingStorageOperations PagingStorageOperations
        {
            get { return serverCommonEnvironment.PagingStorageOperations; }
        }

        public ICollectionStorageOperations CollectionStorageOperations
        {
            get { return serverCommonEnvironment.CollectionStorageOperations; }
        }

        public IStorage Storage
        {
            get { return serverCommonEnvironment.Storage; }
        }
        #endregion

        public IEventLogger EventLogger
        {
            get { return serverCommonEnvironment.EventLogger; }
        }

        public IServerStorageAdapter ServerStorageAdapter
        {
            get { return serverStorageAdapter; }
        }

        public IServerCommonEnvironment ServerCommonEnvironment
        {
            get{    return serverCommonEnvironment;  }
        }

        public IWorkQueueScheduler WorkQueueScheduler
        {
            get { return workQueueScheduler; }
        }

        /// <summary>
        /// Wraps the bare id in a new Pvd for the adapter, then mounts both the dedup file system
        /// and its index from the returned volume. Only the accessor's MachineFileSystem is
        /// returned, not the CvdAccessor itself.
        /// </summary>
        public IFlatteningFileSystem InitFlattenFileSystem(PvdId cvdId)
        {
            try
            {
                var cvd = new Ralsalia.Common.SerializedObjects.Pvd { PvdId = cvdId };
                var volume = ServerStorageAdapter.GetCvdVolume(cvd);

                var ntFs = VolumeMounter.MountDedupFileSystem(volume);
                var ntPvdIndex = VolumeMounter.MountDedupIndex(volume);

                var cvdAccessor = new CvdAccessor(ServerCommonEnvironment, cvd, volume, ntFs, ntPvdIndex);
                return cvdAccessor.MachineFileSystem;
            }
            catch (RemoteStorageTemporarilyNotAvailableException)
            {
                // A temporarily unavailable remote store yields null instead of an exception, so
                // callers must check for null; any other exception from the adapter or the mounter
                // propagates.
                return null;
            }
        }
        
        public IProjectionTransformer CreateProjectionTransformer()
        {
            return ServerCommonEnvironment.CreateProjectionTransformer();
        }

        public IQueryFilterManager CreateQueryFilterManager()
        {
            return ServerCommonEnvironment.CreateQueryFilterManager();
        }
        #endregion
    }
}
