/*
 * Declares actions that mirror many MessageType members. IServerNodeMessageActor holds node-level
 * actions such as log settings, volume mounting, cache updates, sysreport collection and stopping.
 * IServerMessageActor extends it with device actions keyed by ContainerId, plus a few server-wide
 * ones such as dumping info or queue contents and cancelling downloads.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.MessageQueue
{
    public interface IServerMessageActor : IServerNodeMessageActor
    {
        void DisconnectDevice(ContainerId containerId);
        void RejectDevice(ContainerId containerId);
        void RemoveDevice(ContainerId containerId);
        void SuspendDevice(ContainerId containerId);
        void WakeupDevice(ContainerId containerId);
        void CollectSysreportOnDevice(ContainerId containerId);
        void AutoSuspendDevice(ContainerId containerId);
        void CancelDownload(ContainerId containerId);
        void DumpInfo(string dumpArgs);
        void RestartDevice(ContainerId containerId);
        /// <summary>
        /// This one is keyed by image rather than by device.
        /// </summary>
        void CancelBiCaching(ImageIdentifier biIdentifier);
        void CancelActiveDownloads();
        void GetProbHanlderMeasures(ContainerId containerId);
        void DumpQueuesContents();
		/// <summary>
		/// Takes all MAC addresses packed into one string; its layout is left to the
		/// implementation.
		/// </summary>
		void BroadcastWakeOnLan(string macs);
	}

    public interface IServerNodeMessageActor
    {
        void SetLogLevel(string level);
        void UpdateLogParameters();
        void MountVolume(int volumeId);
        void UnmountVolume(int volumeId);
        void FlushSisTransactionLogs();
        /// <summary>
        /// Both dictionaries have the same shape as the outputs of
        /// IVolumeSignatureContainer.DecodeSignatures, so decoded signatures can be passed straight
        /// in.
        /// </summary>
        void UpdatePersistentCaches(System.Collections.Generic.IDictionary<int, System.Collections.Generic.IEnumerable<Ralsalia.Common.Signatures.Signature>> dataSignatures,
                                    System.Collections.Generic.IDictionary<int, System.Collections.Generic.IEnumerable<Ralsalia.Common.Signatures.Signature>> metaSignatures);
        void RefreshServer();
        void CollectSysreportOnServer(ServerSysreportExcavatorParameters parameters);
        void StopServer();
    }
}
