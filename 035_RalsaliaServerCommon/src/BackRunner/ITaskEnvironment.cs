using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Reports;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// What the work queue hands to a work task it builds back from the queue: the database, the
    /// server environment and the queue itself.
    /// </summary>
    public interface ITaskEnvironment : IDatabaseEnvironment
    {
        IVolumeMounter VolumeMounter { get; }

        IReporterProvider ReporterProvider { get; }

        IServerStorageAdapter ServerStorageAdapter { get; }

        IServerCommonEnvironment ServerCommonEnvironment { get; }

        IWorkQueueScheduler WorkQueueScheduler { get; }

        /// <summary>
        /// The CVD's machine file system, or null while its storage is not reachable.
        /// </summary>
        IFlatteningFileSystem InitFlattenFileSystem(PvdId cvdId);
    }
}
