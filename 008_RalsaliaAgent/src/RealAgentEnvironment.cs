using Ralsalia.Agent.BranchCasting;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Net;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Agent
{
    /// <summary>
    /// The environment of an agent running on a desktop: its files live under the work directory
    /// of the local disk, it connects to the server over the transport, and the branch reflector
    /// and peer connections count their traffic in the client-to-server statistics context.
    /// </summary>
    public class RealAgentEnvironment : BaseAgentEnvironment
    {
        private const int ExecutionListeners = 2;
        private const int MaxHeavyTasks = 1;
        private const long BackPressureMemoryPoolSize = 64L * 1024 * 1024;

        private readonly IQueueGlobalPoolManager queuePoolManager =
            new ExecutionQueueGlobalMemoryPool(BackPressureMemoryPoolSize, BackPressureMemoryPoolSize);

        public RealAgentEnvironment(IFileSystem agentFileSystem, IAgentCreator agentCreator,
            IThrottledStreamCreator throttledStreamCreator, INetEnvironment netEnvironment,
            ILocalFilesCache vssBasedCacheSource, IEventReporter eventReporter, string workDirPath)
            : base(netEnvironment, agentFileSystem, agentCreator,
                new BranchReflectorConfigurator(new FileSystemUtils(), agentFileSystem, workDirPath),
                vssBasedCacheSource, throttledStreamCreator, eventReporter)
        {
            ThreadServices = new ThreadSevices();
            NetShaper = new NetShaper(new AdaptiveRateLogic(), netEnvironment.Scheduler, ThreadServices);
            ReinitNetShaper();
        }

        /// <summary>
        /// The agent's file system is the local disk, rooted at the work directory.
        /// </summary>
        public static IFileSystem CreateAgentFileSystem(string workDirPath, IIoThreadPool threadPool)
        {
            return new MountedFileSystem(new NativeFileSystem(threadPool), workDirPath);
        }

        /// <summary>
        /// The host may carry a port as "host:port"; without one the default transport port is used.
        /// </summary>
        public override IConnector CreateNetworkConnector(string host)
        {
            return new TransportConnector(NetUtils.GetHost(host), NetUtils.GetPort(host, NetUtils.GetDefaultTransportPort()), NetEnvironment);
        }

        public override IExecutionController CreateExecutionController()
        {
            return new ExecutionController(queuePoolManager, ExecutionListeners, MaxHeavyTasks);
        }

        public override IPeerCacheAgent CreatePeerCacheAgent(string address)
        {
            var connector = new PeerCacheConnector(NetEnvironment) { Host = address };
            return new PeerCacheAgent(connector, new PeerEnvironment(GetProxyContextId(), ThreadServices));
        }

        protected override long GetProxyContextId()
        {
            return (long)StatChannelReferenceNumbers.ClientToServer;
        }
    }
}
