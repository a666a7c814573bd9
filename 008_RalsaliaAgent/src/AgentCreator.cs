/*
 * Builds agents that share one process-wide creator and one I/O thread pool. GetInstance lazily
 * creates the single AgentCreator under a static lock. Each CreateAgent installs a config provider
 * backed by a local file in the work directory and registers as a pool user. It then wires a file
 * system, network environment, event reporter and environment into a new Agent, passing the
 * creator itself into the environment. OnAgentShutdown releases one pool user, so the pool lives
 * from the first CreateAgent until the matching number of shutdowns.
 */
using System.Threading;
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net;

namespace Ralsalia.Agent
{
    public class AgentCreator : IAgentCreator
    {
        private static IAgentCreator instance;
        private IIoThreadPool threadPool;
        private readonly object threadPoolLock;
        /// <summary>
        /// Count of agents created and not yet shut down; the pool is created when it goes from 0
        /// to 1 and shut down when it returns to 0.
        /// </summary>
        private int threadPoolUsers;
        /// <summary>
        /// Replaced on every CreateAgent call, so it refers to the provider of the most recent
        /// agent.
        /// </summary>
        private CustomizablePersistentConfigProvider configProvider;

        private static readonly object padlock = new object();

        public static IAgentCreator GetInstance()
        {
            lock (padlock)
            {
                if (null == instance)
                {
                    instance = new AgentCreator();
                }
                return instance;
            }
        }

        private AgentCreator()
        {
            threadPoolLock = new object();
        }

        public virtual IAgent CreateAgent(string workDirPath, IThrottledStreamCreator throttledStreamCreator, ILocalFilesCache vssBasedCacheSource)
        {
            var customConfigFilePath = StringUtils.ConcatPath(workDirPath, "Ralsalia.Agent.local");
            configProvider = new CustomizablePersistentConfigProvider(customConfigFilePath);

            // Set as the global provider before the thread pool, file system and environment are
            // built below.
            ConfigEnvironment.SetProvider(configProvider);

            lock (threadPoolLock)
            {
                // Only the first user creates the pool and later agents reuse it; for example, two
                // CreateAgent calls give counts 1 and 2, so only the first builds a pool.
                if (1 == Interlocked.Increment(ref threadPoolUsers))
                {
                    threadPool = IoThreadPool.CreateThreadPool();
                }
            }

            configProvider.AddCustomConfig(customConfigFilePath);

            var fileSystem = RealAgentEnvironment.CreateAgentFileSystem(workDirPath, threadPool);
            var net = new AgentNetEnvironment(fileSystem);
            var agentEventReporter = new MementoEventReporter();

            var agentEnv = new RealAgentEnvironment(fileSystem, this, throttledStreamCreator, net, vssBasedCacheSource, agentEventReporter, workDirPath);

            var result = new Agent(configProvider, agentEnv);
            // The reporter gets the agent only after construction, because the agent is built from
            // the environment that already holds the reporter.
            agentEventReporter.SetAgent(result);
            return result;
        }

        public void OnAgentShutdown()
        {
            lock (threadPoolLock)
            {
                // The last shutdown waits for the pool to finish and drops it, so a later
                // CreateAgent builds a new one.
                if (0 == Interlocked.Decrement(ref threadPoolUsers))
                {
                    threadPool.ShutdownAndWaitForCompletion();
                    threadPool = null;
                }
            }
        }
    }
}
