/*
 * Declares the server's central environment. It extends the database and filter environments, and
 * it is also a recursive task and disposable. It exposes shared services such as the global file
 * system, work queue, chunk store cache, write-back counter, publisher, volume mounter, bandwidth
 * manager and compliance calculator. It also provides factory methods for per-request objects like
 * download managers, device authenticators and execution controllers. The throttle manager
 * contract hands out throttle request handles for a batch size, optionally weighted, and takes
 * them back.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Throttling;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Filter;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Dedup;
using Ralsalia.Server.Server.BandwidthLimitation;
using Ralsalia.Server.Server.Database;
using Ralsalia.Server.Server.Download;

namespace Ralsalia.Server.Server
{
    public interface IComplianceCalculator
    {
        /// <summary>
        /// Returns an integer compliance value computed from a Cvd accessor, the layer ids and the
        /// layer file systems.
        /// </summary>
        int CalculateCompliance(
            ICvdAccessor cvdAccessor,
            IList<ImageIdentifier> layerIds,
            IList<IFileSystem> layerFileSystems);
    }

    public interface IServerEnvironment : 
        IServerDatabaseEnvironment, IDatabaseEnvironment, IPureDatabaseEnvironment, IFilterObjectsCreator, IRecursiveTask, IDisposable
    {
        IFileSystem GlobalFileSystem { get; }
        IWorkQueueScheduler WorkQueue { get; }
        IChunkStoreCache ChunkStoreCache { get; }
        IWriteBackCounter WriteBackCounter { get; }
        Guid StorageId { get; }
        ICvdUtils CvdUtils { get; }
        IServerPublisher Publisher { get; }
        IServerCommonEnvironment ServerCommonEnvironment { get; }
        long InternalDedupDictionaryMinimalSize { get; }
        byte[] DesktopInstaller { get; }

        IVolumeMounter VolumeMounter { get; }

        BandwidthLimitation.IBandwidthManager BandwidthManager { get; }

        IVolumeSynchronizer VolumeSynchronizer { get; }

        IComplianceCalculator ComplianceCalculator { get; }
        IConnectedClientsTracker ConnectedClientsTracker { get; }
        IWolCoordinator WolCoordinator { get; }

        IExecutionController CreateExecutionController();
        IDeviceAuthenticator CreateDeviceAuthenticator();

        /// <summary>
        /// Each download manager is bound to one client connector, a throttle manager with one of
        /// its handles, and a request id.
        /// </summary>
        IDownloadManager CreateDownloadManager(
            IServerConnector context,
            IThrottleManager throttleManager,
            ThrottleRequestHandle throttleRequestHandle,
            long requestId);


        Ralsalia.Common.OfflineDomainJoin.IOfflineDomainJoin CreateOfflineDomainJoiner();

        long GenerateToken(ContainerId id);

        /// <summary>
        /// WriteBackCounter uses this to hand its batched counter callback over as a work item
        /// instead of calling it directly.
        /// </summary>
        void QueueWorkItem(Action callback);

        IProcessRunner GetProccesRunner();
    }

    public interface IThrottleManager
    {
        ThrottleRequestHandle AcquireHandle(long batchSize);
        ThrottleRequestHandle AcquireHandle(long batchSize, int weight);
        void ReleaseHandle(ThrottleRequestHandle handle);
    }
}
