/*
 * Lists the messages that can be sent to the server side, one method per message, each tagged with
 * a TransportOpcode attribute naming its MessageOpcode. Most take a requestId as their first
 * argument. Six take none: UpdateContainerCharacteristics, AddProxySubTransaction,
 * UpdateDownloadDedupProgress, UpdateStatus, RegisterGateway and SendProbeResult. For streaming,
 * OpenStream, XmitStreamBlock and XmitComplete have the same signatures as the IRemoteAgent
 * methods of those names but use Server opcodes, so each direction has its own opcode for the same
 * call shape.
 */
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Transport;
using System;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net.Client
{
    public interface IRemoteServer
    {
        /// <summary>
        /// Sends the container characteristics together with AgentInformation;
        /// UpdateContainerCharacteristics can later send the characteristics alone, without a
        /// requestId.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerAuthenticate)]
        void Authenticate(long requestId, ContainerCharacteristics characteristics, AgentInformation agentInfo);

        [TransportOpcode(MessageOpcode.ServerUpdateContainerCharacteristics)]
        void UpdateContainerCharacteristics(ContainerCharacteristics characteristics);

        /// <summary>
        /// The opcode is ServerAddSubTransaction while the method is named AddProxySubTransaction.
        /// It leads with a ServerError status, and its file counts and data sizes come in
        /// total/postDedup pairs, followed by preLzTransferSize and actualTransferSize.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerAddSubTransaction)]
        void AddProxySubTransaction(
            ServerError status,
            TransactionType transactionType,
            ImageIdentifier biIdentifier,
            DateTime startTime,
            DateTime endTime,
            long totalFileCount,
            long postDedupFileCount,
            long totalDataSize,
            long postDedupDataSize,
            long preLzTransferSize,
            long actualTransferSize);

        [TransportOpcode(MessageOpcode.ServerGetPvd)]
        void GetPvd(long requestId, LocalState localState);

        [TransportOpcode(MessageOpcode.ServerGetConfig)]
        void GetConfiguration(long requestId);

        [TransportOpcode(MessageOpcode.ServerSetConnectedClients)]
        void SetConnectedClients(long requestId, long[] connectedClients);

        [TransportOpcode(MessageOpcode.ServerGetPolicy)]
        void GetPolicy(long requestId, PolicyIdentifier policyIdentifier);

        [TransportOpcode(MessageOpcode.ServerGetMinimalSet)]
        void GetMinimalSet(long requestId);

        /// <summary>
        /// Names both the object and the ImageIdentifier it belongs to, whereas GetCvdObject takes
        /// only the object name.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerGetBiObject)]
        void GetBiObject(long requestId, string objectName, ImageIdentifier imageId);

        [TransportOpcode(MessageOpcode.ServerGetCvdObject)]
        void GetCvdObject(long requestId, string objectName);

        [TransportOpcode(MessageOpcode.ServerSetCvdObject)]
        void SetCvdObject(long requestId, string objectName);

        /// <summary>
        /// Accepts several ImageIdentifiers in one call; IRemoteAgent.OnBiInfoAvailable likewise
        /// carries an array, of BiInfo.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerGetBiInfo)]
        void GetBiInfo(long requestId, ImageIdentifier[] identifiers);

        [TransportOpcode(MessageOpcode.ServerGetBiManifest)]
        void GetBiManifest(long requestId, ImageIdentifier biIdentifier);

        [TransportOpcode(MessageOpcode.ServerGetMachineManifest)]
        void GetMachineManifest(long requestId, ImageVersion imageVer);

        /// <summary>
        /// Takes the same arguments as GetMachineManifest but has its own opcode.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerGetMachineManifestUid)]
        void GetMachineManifestUid(long requestId, ImageVersion imageVer);

        [TransportOpcode(MessageOpcode.ServerGetProfileManifest)]
        void GetProfileManifest(long requestId, string mountPoint);

        /// <summary>
        /// Differs from GetProfileManifest only by an extra deviceId placed ahead of mountPoint.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerCacheProfileManifest)]
        void CacheProfileManifest(long requestId, long deviceId, string mountPoint);

        /// <summary>
        /// Carries the image info, the manifest Signature, the file count and an isCommittingUpload
        /// flag; ConfirmCommit is a separate call that passes an ImageVersion.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerPrepareUpload)]
        void PrepareUpload(long requestId, EndPointImageInfo endPointImageInfo, Signature manifestId, long numOfFiles, bool isCommittingUpload);

        [TransportOpcode(MessageOpcode.ServerPrepareSimpleUpload)]
        void PrepareSimpleUpload(long requestId);

        [TransportOpcode(MessageOpcode.ServerConfirmCommit)]
        void ConfirmCommit(long requestId, ImageVersion version);

        /// <summary>
        /// All four counters are ulong here, while Download uses long counters; isFirstUpdate marks
        /// the first report.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerUpdateDownloadDedupProgress)]
        void UpdateDownloadDedupProgress(ulong totalFileDone, ulong totalFileCount, ulong totalByteDone, ulong totalByteCount, bool isFirstUpdate);

        /// <summary>
        /// Unlike PrepareUpload, it takes an ImageInfo instead of an EndPointImageInfo and adds an
        /// onBehalfOfId.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerPrepareDownload)]
        void PrepareDownload(long requestId, long onBehalfOfId, ImageInfo imageInfo, Signature manifestId, long numOfFiles);

        /// <summary>
        /// Has the same signature as IRemoteAgent.OpenStream but is tagged ServerOpenStream.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerOpenStream)]
        void OpenStream(long requestId, int streamId, TransferStreamInfo info);

        [TransportOpcode(MessageOpcode.ServerXmitStreamBlock)]
        void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast);

        [TransportOpcode(MessageOpcode.ServerXmitComplete)]
        void XmitComplete(long requestId, ServerError status);

        [TransportOpcode(MessageOpcode.ServerUpload)]
        void Upload(long requestId, bool resumePrevious);

        [TransportOpcode(MessageOpcode.ServerSimpleUpload)]
        void SimpleUpload(long requestId, long token);

        /// <summary>
        /// Six long counters: current, total and download counts for files, then the same three for
        /// bytes.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerDownload)]
        void Download(long requestId, long filesCurrent, long filesTotal, long filesDownload, long bytesCurrent, long bytesTotal, long bytesDownload);

        [TransportOpcode(MessageOpcode.ServerConfirmDownloadComplete)]
        void ConfirmDownloadComplete(long requestId, ServerError finalStatus);

        [TransportOpcode(MessageOpcode.ServerUpdateStatus)]
        void UpdateStatus(DesktopServiceStatus newStatus);

        [TransportOpcode(MessageOpcode.ServerDownloadFile)]
        void DownloadFile(long requestId, Signature dataSignature, Signature metaSignature);

        /// <summary>
        /// source is a plain int; IOnDemandSupplier.DemandFile takes the same path, dataSignature,
        /// size and source values.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerDownloadFileData)]
        void DownloadFileData(long requestId, string path, Signature dataSignature, long size, int source);

        /// <summary>
        /// shortDescription and longDescription are longs, and only exceptionDescription is a
        /// string; timeOffset is a TimeSpan, where IUpgradeServer.ReportEvent passes a DateTime.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerReportEvent)]
        void ReportEvent(long requestId, EventType eventType, EventSeverity eventSeverity, long shortDescription, long longDescription, string exceptionDescription, TimeSpan timeOffset);

        [TransportOpcode(MessageOpcode.ServerAbortDownload)]
        void AbortDownload(long requestId, AbortDownloadType abortDownloadType, EndPointImageInfo imageInfo, string messageStr);

        [TransportOpcode(MessageOpcode.ServerGetActiveReflectors)]
        void GetActiveReflectors(long requestId);

        /// <summary>
        /// The activation user and password are passed as string arguments, next to localUserSid
        /// and the autoCreate flag.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerActivate)]
        void Activate(long requestId, string localUserSid, string activationUser, string activationPassword, bool autoCreate);

        [TransportOpcode(MessageOpcode.ServerNeedsWebAccessActivation)]
        void NeedsWebAccessActivation(long requestId, string sid);

        [TransportOpcode(MessageOpcode.ServerNotifyWaitingForBranchReflector)]
        void NotifyWaitingForBranchReflector(long requestId);

        [TransportOpcode(MessageOpcode.ServerBeginOperation)]
        void BeginOperation(long requestId, OperationType type);

        /// <summary>
        /// Takes no requestId; IRemoteAgent.OnGatewayRegistrationComplete has none either.
        /// </summary>
        [TransportOpcode(MessageOpcode.ServerRegisterGateway)]
        void RegisterGateway(string gateway, int configPort, string passcode, string guid);

        /// <summary>
        /// rtt and bandwidth are doubles, and this signature does not fix their units.
        /// </summary>
        [TransportOpcode(MessageOpcode.TransportProbeResult)]
        void SendProbeResult(double rtt, double bandwidth);

        [TransportOpcode(MessageOpcode.ServerGetDomainJoinBlob)]
        void GetDomainJoinBlob(long requestId);
    }
}
