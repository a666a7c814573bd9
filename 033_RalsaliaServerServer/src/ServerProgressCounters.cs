/*
 * Adapts IProgressCounters for one container and remote agent by forwarding progress to the server
 * environment's write-back counter, which buffers the counts for a later batch write to storage.
 */
namespace Ralsalia.Server.Server
{
    using System;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Net.Client;
    using Ralsalia.Net.DataTransfer;
    using Ralsalia.Server.Common.Dedup;

    public class ServerProgressCounters : IProgressCounters
    {
        private readonly IServerEnvironment serverEnvironment;
        private readonly ContainerId containerId;
        private readonly IRemoteAgent agent;

        public ServerProgressCounters(IServerEnvironment serverEnvironment, ContainerId containerId, IRemoteAgent agent)
        {
            this.serverEnvironment = serverEnvironment;
            this.containerId = containerId;
            this.agent = agent;
        }

        public void UpdateContainerCounter(long totalByteDone, DateTime now)
        {
            // Passes the byte count with the caller's timestamp, while ContainerFinalizeCount
            // stamps the current UTC time itself.
            serverEnvironment.WriteBackCounter.ContainerIncrementDoneCount(containerId, true, totalByteDone, true, now, agent);
        }

        public void ContainerFinalizeCount()
        {
            serverEnvironment.WriteBackCounter.ContainerFinalizeCount(containerId, true, DateTime.UtcNow);
        }
    }
}
