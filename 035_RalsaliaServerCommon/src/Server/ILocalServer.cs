/*
 * Request handlers of the local server. Most of them take the caller's IServerConnector and a long
 * request id, which is the same key IServerConnector uses for SetRequestState and GetRequestState.
 * Every handler returns void, so any reply has to leave by another path, such as the connector
 * passed in. The groups cover authentication and configuration, manifest and object retrieval,
 * upload and download setup and streaming, disconnects and cancellations, event reports, and
 * administrative actions keyed by ContainerId with no connector.
 */
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Client.Upgrade;
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Server.Common.Server
{
    public interface ILocalServer
    {
        /// <summary>
        /// Shared tracker of connected clients, exposed for callers outside a single request.
        /// </summary>
        IConnectedClientsTracker ConnectedClientsTracker { get; }

        void Authenticate(IServerConnector context, long requestId, ContainerCharacteristics characteristics, AgentInformation agentInfo);
        void UpdateContainerCharacteristics(IServerConnector context, ContainerCharacteristics characterisitics);
        void GetCvd(IServerConnector context, long requestId, LocalState localClientState);
        void GetConfiguration(IServerConnector context, long requestId);
        /// <summary>
        /// Client ids arrive as raw long values here, not as ContainerId.
        /// </summary>
        void SetConnectedClients(IServerConnector context,long requestId, long[] brClients);

        /// <summary>
        /// Keyed only by ContainerId, with no connector, so this handler and the ones after it can
        /// be called outside any client request.
        /// </summary>
        void RejectContainer(ContainerId containerId);
        void RemoveDevice(ContainerId containerId);

        void WakeupClient(ContainerId deviceId);
        /// <summary>
        /// All MAC addresses are passed in a single string, unlike the per-device WakeupClient.
        /// </summary>
        void BroadcastWakeOnLan(string macs);
        void CollectDesktopSysReport(ContainerId deviceId);
        void CollectServerSysReport(ServerSysreportExcavatorParameters parameters);


        void GetPolicy(IServerConnector context, long requestId, PolicyIdentifier policyIdentifier);
        void GetMinimalSet(IServerConnector context, long requestId);
        void GetBiObject(IServerConnector context, long requestId, string objectName, ImageIdentifier biIdentifier);
        void GetCvdObject(IServerConnector context, long requestId, string objectName);
        void SetCvdObject(IServerConnector context, long requestId, string objectName);

        void GetBiManifest(IServerConnector context, long requestId, ImageIdentifier biIdentifier);
        void GetMachineManifest(IServerConnector context, long requestId, ImageVersion imageVer);
        void GetMachineManifestUniqueId(IServerConnector context, long requestId, ImageVersion imageVer);
        void GetProfileManifest(IServerConnector context, long requestId, string mountPoint);
        /// <summary>
        /// The target is given as a raw long container id, separate from the device bound to the
        /// connector.
        /// </summary>
        void CacheProfileManifest(IServerConnector context, long requestId, long realContainerId, string mountPoint);

        /// <summary>
        /// numOfFiles gives the expected file count for the manifest, and isCommittingUpload marks
        /// uploads that lead to a commit.
        /// </summary>
        void PrepareUpload(IServerConnector context, long requestId, EndPointImageInfo endPointImgInfo, Signature manifestId, long numOfFiles, bool isCommittingUpload);
        void PrepareSimpleUpload(IServerConnector context, long requestId);
        /// <summary>
        /// onBehalfOfId lets a download be set up for an id other than the connector's own device.
        /// </summary>
        void PrepareDownload(IServerConnector context, long requestId, long onBehalfOfId, ImageInfo imageInfo, Signature manifestId, long numOfFiles);
        /// <summary>
        /// Counters are unsigned done/total pairs for files and bytes, and isFirstUpdate marks the
        /// first report of a series.
        /// </summary>
        void UpdateDownloadDedupProgress(IServerConnector context, ulong totalFileDone, ulong totalFileCount, ulong totalByteDone, ulong totalByteCount, bool isFirstUpdate);

        /// <summary>
        /// OpenStream, XmitStreamBlock and XmitComplete share the request id; the stream id links
        /// blocks to their stream.
        /// </summary>
        void OpenStream(IServerConnector context, long requestId, int streamId, Net.DataTransfer.TransferStreams.TransferStreamInfo info);
        /// <summary>
        /// isLast marks the final block of a stream.
        /// </summary>
        void XmitStreamBlock(IServerConnector context, long requestId, int streamId, byte[] block, bool isLast);
        /// <summary>
        /// Ends the transfer for the request with a ServerError status, not a bool.
        /// </summary>
        void XmitComplete(IServerConnector context, long requestId, ServerError status);

        void Upload(IServerConnector context, long requestId);
        void SimpleUpload(IServerConnector context, long requestId, long token);
        void ConfirmCommit(IServerConnector context, long requestId, ImageVersion postVersion);
        /// <summary>
        /// Progress comes in three values each for files and bytes: current, total and downloaded.
        /// </summary>
        void Download(IServerConnector context, long requestId, long filesCurrent, long filesTotal, long filesDownload, long bytesCurrent, long bytesTotal, long bytesDownload);
        void ConfirmDownloadComplete(IServerConnector context, long requestId, ServerError finalStatus);

        void UpdateStatus(IServerConnector context, DesktopServiceStatus newStatus);

        void DownloadFile(IServerConnector context, long requestId, Signature dataSignature, Signature metaSignature);
        void DownloadFileData(IServerConnector context, long requestId, string path, Signature dataSignature, long size, int source);

        void Disconnect(IServerConnector context);
        /// <summary>
        /// Same input as Disconnect; the name marks the variant that keeps tracking the client.
        /// </summary>
        void DisconnectAndKeepTrack(IServerConnector context);
        /// <summary>
        /// Disconnects by ContainerId and records why through TerminationSource, reporting
        /// completion through the callback.
        /// </summary>
        void DisconnectClient(ContainerId containerId, TerminationSource terminationSource, AbortCompletedCallback callback);

        /// <summary>
        /// Descriptions are passed as long codes, with free text only for the exception; timeOffset
        /// travels with the event.
        /// </summary>
        void ReportEvent(IServerConnector context, long requestId, EventType eventType, EventSeverity eventSeverity, long shortDescription, long longDescription, string exceptionDescription, System.TimeSpan timeOffset);
        void AbortDownload(IServerConnector context, long requestId, AbortDownloadType abortDownloadType, EndPointImageInfo imageInfo, string messageStr);
        void GetActiveReflectors(IServerConnector context, long requestId);
        void GetBiInfo(IServerConnector context, long requestId, ImageIdentifier[] identifiers);

        /// <summary>
        /// The installer handlers take IUpgradeServerConnector rather than IServerConnector.
        /// </summary>
        void DownloadInstaller(IUpgradeServerConnector context, long requestId, NamedValue[] values);
        void ReportInstallerEvent(IUpgradeServerConnector context, long requestId, EventType eventType, EventSeverity eventSeverity, long shortDescription, long longDescription, string exceptionDescription);

        void CancelClientDownload(ContainerId containerId);
        void CancelBiCaching(ImageIdentifier biIdentifier);
        void CancelActiveDownloads();

        void DumpInfo(string parameters);
        void RestartClient(ContainerId containerId);
        void RefreshConfiguration();

        void SyncVolumes();
        /// <summary>
        /// Records both pre-dedup and post-dedup counts and sizes, plus transfer sizes before and
        /// after the Lz step, for one sub-transaction.
        /// </summary>
        void AddProxySubTransaction(IServerConnector context, ServerError status, TransactionType transactionType, ImageIdentifier biIdentifier, System.DateTime startTime, System.DateTime endTime, long totalDataCount, long postDedupDataCount, long totalDataSize, long postDedupDataSize, long preLzTransferSize, long actualTransferSize);

        /// <summary>
        /// Activation credentials arrive in plain string parameters together with the local user's
        /// SID.
        /// </summary>
        void Activate(IServerConnector context, long requestId, string localUserSid, string activationUser, string activationPassword, bool autoCreate);
        void NeedsWebAccessActivation(IServerConnector context, long requestId, string sid);
        void NotifyWaitingForBranchReflector(IServerConnector context, long requestId);
        void BeginOperation(IServerConnector context, long requestId, OperationType type);
        void TryRestartServer();

        void RegisterGateway(IServerConnector context, string server, int configPort, string passcode, string guid);
        /// <summary>
        /// Probe results are passed as doubles, and neither probe call takes a connector.
        /// </summary>
        void SendProbeResultAsync(double RTT, double bandwidth);
        void GetProbeResultAsync(ContainerId containerId);
        void GetDomainJoinBlob(IServerConnector context, long requestId);

        void DumpQueuesContents();
    }

}
