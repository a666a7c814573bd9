/*
 * Handles the server's reply that lists branch reflectors. On success it turns the reported agents
 * into ReflectorInfo entries, hands them to the peer cache manager and persists whether peers may
 * skip falling back to the server; on failure it only logs. In both cases the status reaches the
 * callback through the status-only OnComplete.
 */
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net;
using Ralsalia.Net.Handlers;
using System;
using System.Collections.Generic;

namespace Ralsalia.Agent.Handlers
{
    public class BranchReflectorsListResponseHandler : IResponseHandler
    {
        private readonly IPeerCacheAgentManager peerCacheAgentManager;
        private readonly Action<ServerError> callback;
        private readonly IPersistentConfigEnvironmentProvider configProvider;
        private readonly IPeerCacheUtils peerCacheUtils;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorsListResponseHandler));

        public BranchReflectorsListResponseHandler(IPersistentConfigEnvironmentProvider configProvider,
            IPeerCacheUtils peerCacheUtils, IPeerCacheAgentManager peerCacheAgentManager, Action<ServerError> callback)
        {
            this.configProvider = configProvider;
            this.peerCacheUtils = peerCacheUtils;
            this.peerCacheAgentManager = peerCacheAgentManager;
            this.callback = callback;
        }

        public void OnComplete(ServerError status)
        {
            callback(status);
        }

        public void OnComplete(ServerError status, ICollection<AgentInformation> reflectors, bool noFallback)
        {
            if (status.IsSuccess)
            {
                IList<ReflectorInfo> reflectorList = peerCacheUtils.BuildReflectorsList(reflectors);
                peerCacheAgentManager.UpdateActiveReflectors(reflectorList);
                // The stored flag is true only when the server set noFallback and at least one
                // reflector came back, so noFallback with an empty list stores "False".
                // bool.ToString writes the value as "True" or "False".
                bool noFallbackToServerCapability = noFallback && reflectorList.Count > 0;
                configProvider.SetConfigString("branchPeersNoFallbackToServer", noFallbackToServerCapability.ToString());
            }
            else
            {
                logger.DebugFormat("BR list update failed ({0})", status);
            }
            OnComplete(status);
        }
    }
}
