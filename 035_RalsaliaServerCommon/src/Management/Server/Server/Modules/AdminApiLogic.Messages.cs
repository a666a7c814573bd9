namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.MessageQueue;

    /// <summary>
    /// The admin calls that are passed on as queue messages: logging and dumps to every server,
    /// restarts to the server each connected device is on; and the settings handlers of
    /// SetConfigParams that tell the devices or the report manager of a change.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        public void SetLogLevel(string level) {
            LogAdapter.SetLogLevel(level);
            SendToAllServers(MessageType.SetLogLevel, level);
        }

        public void UpdateLogParameters() {
            SendToAllServers(MessageType.UpdateLogParameters, null);
        }

        public void DumpServerInfo(string dumpArgs) {
            SendToAllServers(MessageType.DumpInfo, dumpArgs);
        }

        public void RestartContainers(IList<ContainerId> containerIds) {
            var containers = storage.RunQuery(s => commonStorageOperations.GetContainers(s, containerIds));
            RestartConnected(containers);
        }

        public void RestartCollection(IList<CollectionId> collectionIds) {
            var cvds = storage.RunQuery(s => collectionStorageOperations.GetCollectionCvds(s, collectionIds));
            RestartConnected(cvds.Select(cvd => cvd.Container).ToList());
        }

        private void RestartConnected(IEnumerable<Container> containers) {
            foreach (var container in containers.Where(DeviceUtils.IsConnectedToServer)) {
                messageQueue.EnqueueMessage(MessageType.RestartClient, container.ServerID.Value, container.ContainerId.ToString());
            }
        }

        private void SendToAllServers(MessageType type, string data) {
            storage.RunUpdate(s => {
                foreach (ServerNode node in commonStorageOperations.GetServerList(s)) {
                    messageQueue.EnqueueMessage(type, node.ID, data);
                }
            });
        }

        /// <summary>
        /// The servers hand branchPeersNoFallbackToServer to the devices with the rest of their
        /// settings, so the connected devices are woken to fetch it, as for the throttling keys.
        /// </summary>
        private void HandleBrFallbackChange(IDictionary<string, string> configParams) {
            if (!configParams.ContainsKey("branchPeersNoFallbackToServer")) {
                return;
            }
            IList<Container> containers = storage.RunUpdate(s => commonStorageOperations.ListConnectedContainers(s).List<Container>());
            storage.RunBatchUpdate(s => taskCreator.SendContainerMessage(containers, MessageType.WakeupDevice), containers.Count);
        }

        /// <summary>
        /// reportServerUrl is kept by the report manager, not in the settings table: the new URL
        /// goes through SetReportServerInfo with the default URL unchanged.
        /// </summary>
        private void HandleReportConfigChange(IDictionary<string, string> configParams) {
            string url;
            if (!configParams.TryGetValue("reportServerUrl", out url)) {
                return;
            }
            SetReportServerInfo(new ReportServerInfo(GetReportServerInfo()) { ServerUrl = url });
        }

        private static void ValidateDateTime(DateTime startTime, DateTime endTime) {
            if (startTime > endTime) {
                throw new ArgumentException(string.Format("The start time {0} is after the end time {1}", startTime, endTime));
            }
        }
    }
}
