/*
 * Most methods of the remote agent channel become one RPC message: an opcode followed by the
 * method's arguments in their declared order, sent through helpers inherited from RpcBasicProxy.
 * Response-style calls usually lead with the requestId and a ServerError status. Stream opening
 * and block transfer use the async send with the caller's onSentCallback, while their overloads
 * without a callback always throw InvalidOperationException, as does Probe. ReloadConfig sends
 * nothing and only reapplies message compression from a config provider. The class keeps no fields
 * of its own, so every call depends only on its arguments and the inherited send state.
 */
using System;
using Ralsalia.Common;

using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Ralsalia.Net.Client;
using Ralsalia.Net.Transport;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// RPC proxy used for client-server Rpc calls.
    /// </summary>
    public class AgentTransportProxy : RpcBasicProxy, IRemoteAgentChannel
    {
        /// <summary>
        /// Notify caller that authentication is completed
        /// </summary>
        /// <param name="requestId">ID of request.</param>
        /// <param name="status">Complete status.</param>
        /// <param name="authenticationInfo">Authentication information, including device ID.</param>
        public void OnAuthenticateComplete(long requestId, Ralsalia.Common.ServerError status, AuthenticationInfo authenticationInfo)
        {
            // The arguments follow the opcode in this order. Changing their order or count changes
            // the message sent under ClientOnAuthenticateComplete, and the device ID travels
            // inside authenticationInfo.
            this.SendRpcCommand(MessageOpcode.ClientOnAuthenticateComplete, requestId, status, authenticationInfo);
        }

        /// <inheritdoc/>
        public void XmitComplete(long requestId, ServerError status)
        {
            this.SendRpcCommand(MessageOpcode.ClientXmitComplete, requestId, status);
        }

        /// <inheritdoc/>
        public void OpenStream(long requestId, int streamId, TransferStreamInfo info, RpcSendEventCallback onSentCallback)
        {
            // The async send takes the caller's onSentCallback right after the opcode, ahead of
            // the payload. requestId, streamId and info follow in that order.
            this.SendRpcAsyncCommand(MessageOpcode.ClientOpenStream, onSentCallback, requestId, streamId, info);
        }

        /// <inheritdoc/>
        public void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast, RpcSendEventCallback onSentCallback)
        {
            // The block array is passed as given, with no size or null check here. isLast travels
            // with the block under the same requestId and streamId.
            this.SendRpcAsyncCommand(MessageOpcode.ClientXmitStreamBlock, onSentCallback, requestId, streamId, block, isLast);
        }

        /// <inheritdoc/>
        public void Wakeup()
        {
            // Only the opcode is sent, with no requestId, so there is nothing in this message to
            // match a reply against.
            this.SendRpcCommand(MessageOpcode.ClientWakeup);
        }

        /// <inheritdoc/>
        public void CollectSysReport(long reportToken)
        {
            this.SendRpcCommand(MessageOpcode.ClientCollectSysReport, reportToken);
        }

        /// <inheritdoc/>
        public void BroadcastWakeOnLan(string macs)
        {
            // The macs string is forwarded unchanged and is not parsed or validated here.
            this.SendRpcCommand(MessageOpcode.ClientBroadcastWakeOnLan, macs);
        }

        /// <inheritdoc/>
        public void OnUploadComplete(long requestId, ServerError status, ImageVersion postVersion)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnUploadComplete, requestId, status, postVersion);
        }

        /// <inheritdoc/>
        public void OnSimpleUploadComplete(long requestId, ServerError status)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnSimpleUploadComplete, requestId, status);
        }

        /// <inheritdoc/>
        public void OnPvdAvailable(long requestId, ServerError status, PvdInfo info)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnPvdAvailable, requestId, status, info);
        }

        /// <inheritdoc/>
        public void OnConfigurationAvailable(long requestId, Ralsalia.Common.ServerError status, ServerConfiguration config)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnConfigAvailable, requestId, status, config);
        }

        /// <inheritdoc/>
        public void OnPrepareResponse(long requestId, ServerError status, bool manifestExists)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnPrepareResponse, requestId, status, manifestExists);
        }

        /// <inheritdoc/>
        public void OnAbortDownload(long requestId, ServerError status)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnAbortDownload, requestId, status);
        }

        /// <inheritdoc/>
        public void OnEventReported(long requestId, ServerError status)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnEventReported, requestId, status);
        }

        /// <inheritdoc/>
        public void OnSetCvdObjectStarted(long requestId, ServerError status)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnSetCvdObjectStarted, requestId, status);
        }

        /// <inheritdoc/>
        public void OnSetCvdObjectComplete(long requestId, Ralsalia.Common.ServerError status)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnSetCvdObjectComplete, requestId, status);
        }

        /// <inheritdoc/>
        public void OnProgressUpdate(long byteCount, long fileCount)
        {
            // The progress message carries only the two counts, with no requestId or status,
            // unlike the completion messages around it.
            this.SendRpcCommand(MessageOpcode.ClientOnProgressUpdate, byteCount, fileCount);
        }

        /// <inheritdoc/>
        public void OnReflectorsAvailable(long requestId, ServerError status, AgentInformation[] reflectors, bool noFallback)
        {
            // The reflectors array and the noFallback flag are forwarded as they are. A null or
            // empty array is not checked before sending.
            this.SendRpcCommand(MessageOpcode.ClientOnReflectorsAvailable, requestId, status, reflectors, noFallback);
        }

        /// <inheritdoc/>
        public void OnBiInfoAvailable(long requestId, Ralsalia.Common.ServerError status, BiInfo[] biInfos)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnBiInfoAvailable, requestId, status, biInfos);
        }

        /// <inheritdoc/>
        public void Restart()
        {
            // Restart sends the bare opcode with no arguments.
            this.SendRpcCommand(MessageOpcode.ClientRestart);
        }

        /// <inheritdoc/>
        public void OpenStream(long requestId, int streamId, TransferStreamInfo info)
        {
            // This synchronous overload always throws. Callers must use the overload that takes an
            // RpcSendEventCallback, which sends through the async path.
            throw new InvalidOperationException("Sync calls are not allowed for OpenStream");
        }

        /// <inheritdoc/>
        public void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast)
        {
            // This overload always throws, the same as the synchronous OpenStream. Blocks can only
            // be sent through the overload that takes a callback.
            throw new InvalidOperationException("Sync calls are not allowed for XmitStreamBlock");
        }

        /// <inheritdoc/>
        public void OnActivate(long requestId, ServerError status)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnActivate, requestId, status);
        }

        /// <inheritdoc/>
        public void OnWebAccessActivationInfo(long requestId, Ralsalia.Common.ServerError status, WebAccessActivationInfo webAccessActivationInfo)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnWebAccessActivationInfo, requestId, status, webAccessActivationInfo);
        }

        /// <inheritdoc/>
        public void OnManifestUidAvailable(long requestId, ServerError status, Signature uid)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnManifestUidAvailable, requestId, status, uid);
        }

        /// <inheritdoc/>
        public void OnBeginOperationComplete(long requestId, ServerError status)
        {
            this.SendRpcCommand(MessageOpcode.ClientOnBeginOperationComplete, requestId, status);
        }

        /// <inheritdoc/>
        public void Probe(ProbeOptions options, OnProbeComplete callback)
        {
            // Probe always throws an InvalidOperationException with no message, and sends nothing.
            throw new InvalidOperationException();
        }

        /// <inheritdoc/>
        public void ReloadConfig(IConfigEnvironmentProvider configProvider)
        {
            // No message is sent. The proxy's message compression is set from configProvider
            // through the inherited SetMessageCompression.
            this.SetMessageCompression(configProvider);
        }

        /// <inheritdoc/>
        public void OnGatewayRegistrationComplete(ServerError error, string logOnMessage)
        {
            // This opcode has no Client prefix and the message carries no requestId. The error
            // comes first, followed by the log-on message text.
            this.SendRpcCommand(MessageOpcode.OnGatewayRegistrationComplete, error, logOnMessage);
        }

        /// <inheritdoc/>
        public void IgnitionTransportThroughputTest(int timeSpanInSec)
        {
            // The test duration in seconds is the only argument, and it is not range-checked here.
            this.SendRpcCommand(MessageOpcode.ClientIgnitionTransportThroughputTest, timeSpanInSec);
        }

        /// <inheritdoc/>
        public void OnTransportThroughputSent()
        {
            this.SendRpcCommand(MessageOpcode.ClientOnTransportThroughputMessageRecieved);
        }

        /// <inheritdoc/>
        public void GetProbMeasuresFromClient()
        {
            // Only the TransportProbeGetResult opcode is sent, with no container or request
            // identifier in the message.
            this.SendRpcCommand(MessageOpcode.TransportProbeGetResult);
        }
    }
}
