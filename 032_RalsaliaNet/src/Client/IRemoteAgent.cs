/*
 * Lists the messages that can be sent to the client side, one method per message, each tagged with
 * a TransportOpcode attribute naming its MessageOpcode. Of the 26 methods, 17 take a requestId
 * together with a ServerError status and usually a result object. Seven take no requestId: Wakeup,
 * CollectSysReport, BroadcastWakeOnLan, OnProgressUpdate, Restart, OnGatewayRegistrationComplete
 * and GetProbMeasuresFromClient. OpenStream, XmitStreamBlock and XmitComplete have the same
 * signatures as the matching IRemoteServer methods, under Client opcodes.
 */
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Transport;

namespace Ralsalia.Net.Client
{
    public interface IRemoteAgent
    {
        [TransportOpcode(MessageOpcode.ClientOnAuthenticateComplete)]
        void OnAuthenticateComplete(long requestId, ServerError status, AuthenticationInfo authenticationInfo);

        /// <summary>
        /// XmitStreamBlock takes the same int streamId to name the stream that each of its blocks
        /// belongs to.
        /// </summary>
        [TransportOpcode(MessageOpcode.ClientOpenStream)]
        void OpenStream(long requestId, int streamId, TransferStreamInfo info);

        /// <summary>
        /// block holds raw bytes for streamId, and isLast marks the final block of that stream.
        /// </summary>
        [TransportOpcode(MessageOpcode.ClientXmitStreamBlock)]
        void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast);

        [TransportOpcode(MessageOpcode.ClientXmitComplete)]
        void XmitComplete(long requestId, ServerError status);

        [TransportOpcode(MessageOpcode.ClientWakeup)]
        void Wakeup();

        [TransportOpcode(MessageOpcode.ClientCollectSysReport)]
        void CollectSysReport(long reportToken);

        /// <summary>
        /// The MAC addresses are passed as a single string, not as an array.
        /// </summary>
        [TransportOpcode(MessageOpcode.ClientBroadcastWakeOnLan)]
        void BroadcastWakeOnLan(string macs);

        [TransportOpcode(MessageOpcode.ClientOnUploadComplete)]
        void OnUploadComplete(long requestId, ServerError status, ImageVersion postVersion);

        [TransportOpcode(MessageOpcode.ClientOnSimpleUploadComplete)]
        void OnSimpleUploadComplete(long requestId, ServerError status);

        [TransportOpcode(MessageOpcode.ClientOnPvdAvailable)]
        void OnPvdAvailable(long requestId, ServerError status, PvdInfo info);

        [TransportOpcode(MessageOpcode.ClientOnConfigAvailable)]
        void OnConfigurationAvailable(long requestId, ServerError status, ServerConfiguration config);

        [TransportOpcode(MessageOpcode.ClientOnPrepareResponse)]
        void OnPrepareResponse(long requestId, ServerError status, bool manifestExists);

        [TransportOpcode(MessageOpcode.ClientOnEventReported)]
        void OnEventReported(long requestId, ServerError status);

        [TransportOpcode(MessageOpcode.ClientOnAbortDownload)]
        void OnAbortDownload(long requestId, ServerError status);

        [TransportOpcode(MessageOpcode.ClientOnSetCvdObjectStarted)]        
        void OnSetCvdObjectStarted(long requestId, ServerError status);

        [TransportOpcode(MessageOpcode.ClientOnSetCvdObjectComplete)]
        void OnSetCvdObjectComplete(long requestId, ServerError status);

        /// <summary>
        /// Carries only byte and file counts as long values, with no requestId and no status.
        /// </summary>
        [TransportOpcode(MessageOpcode.ClientOnProgressUpdate)]
        void OnProgressUpdate(long byteCount, long fileCount);

        /// <summary>
        /// reflectors is an array of AgentInformation, and noFallback is a separate flag sent along
        /// with it.
        /// </summary>
        [TransportOpcode(MessageOpcode.ClientOnReflectorsAvailable)]
        void OnReflectorsAvailable(long requestId, ServerError status, AgentInformation[] reflectors, bool noFallback);

        [TransportOpcode(MessageOpcode.ClientOnBiInfoAvailable)]
        void OnBiInfoAvailable(long requestId, ServerError status, BiInfo[] biInfos);

        [TransportOpcode(MessageOpcode.ClientRestart)]
        void Restart();

        [TransportOpcode(MessageOpcode.ClientOnActivate)]
        void OnActivate(long requestId, ServerError status);
        
        [TransportOpcode(MessageOpcode.ClientOnWebAccessActivationInfo)]
        void OnWebAccessActivationInfo(long requestId, ServerError status, WebAccessActivationInfo webAccessActivationInfo);
        
        [TransportOpcode(MessageOpcode.ClientOnManifestUidAvailable)]
        void OnManifestUidAvailable(long requestId, ServerError status, Signature uid);

        [TransportOpcode(MessageOpcode.ClientOnBeginOperationComplete)]
        void OnBeginOperationComplete(long requestId, ServerError status);

        /// <summary>
        /// Its opcode is MessageOpcode.OnGatewayRegistrationComplete, without the Client prefix the
        /// others share, and it takes only a status and a message string.
        /// </summary>
        [TransportOpcode(MessageOpcode.OnGatewayRegistrationComplete)]
        void OnGatewayRegistrationComplete(ServerError status, string logOnMessage);

        /// <summary>
        /// Takes no arguments and uses a TransportProbe opcode; IRemoteServer.SendProbeResult uses
        /// TransportProbeResult to carry rtt and bandwidth.
        /// </summary>
        [TransportOpcode(MessageOpcode.TransportProbeGetResult)]
        void GetProbMeasuresFromClient();
    }
}
