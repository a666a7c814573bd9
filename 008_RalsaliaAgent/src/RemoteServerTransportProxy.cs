/*
 * Turns each remote server call into one outgoing RPC message: every method picks a MessageOpcode
 * and passes its arguments, in parameter order, to a send helper inherited from RpcBasicProxy. No
 * method here waits for or reads a reply; a requestId, when present, is just sent as the first
 * payload value. There are three ways to send: plain SendRpcCommand, SendRpcAsyncCommand, which
 * takes an on-sent callback, and SendRpcCommandNonCompressed, which the throughput-test and probe
 * messages use. The connection itself is driven through base.TransportChannel: Disconnect closes
 * it and waits, ReadNextMessage asks for the next incoming message, and Probe starts a probe.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Client;
using Ralsalia.Net.Transport;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;


namespace Ralsalia.Agent
{
    /// <summary>   An remote server transport proxy. </summary>
    public class RemoteServerTransportProxy : RpcBasicProxy, IRemoteServerChannel
    {

		#region IRemoteServer Members

		/// <summary>
		/// Sends the request id, container characteristics and agent information, in that order,
		/// under ServerAuthenticate. The payload is positional, so reordering the arguments changes
		/// the message that is sent.
		/// </summary>
		public void Authenticate(long requestId, ContainerCharacteristics characteristics, AgentInformation agentInfo)
		{
            base.SendRpcCommand(MessageOpcode.ServerAuthenticate,
                                requestId,
                                characteristics,
                                agentInfo);
        }

        /// <summary>
        /// Unlike most calls here, this one and UpdateStatus, UpdateDownloadDedupProgress,
        /// AddProxySubTransaction and RegisterGateway carry no request id, so nothing in the
        /// message ties them to a request.
        /// </summary>
        public void UpdateContainerCharacteristics(ContainerCharacteristics characteristics)
        {
            base.SendRpcCommand(MessageOpcode.ServerUpdateContainerCharacteristics,
                                characteristics);
        }

        public void AddProxySubTransaction(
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
            long actualTransferSize)
        {
            // All eleven values go out in the parameter order, from the status through
            // actualTransferSize. Adding or reordering a parameter changes the layout of the
            // ServerAddSubTransaction payload.
            base.SendRpcCommand(MessageOpcode.ServerAddSubTransaction,
                                status,
                                transactionType,
                                biIdentifier,
                                startTime,
                                endTime,
                                totalFileCount,
                                postDedupFileCount,
                                totalDataSize,
                                postDedupDataSize,
                                preLzTransferSize,
                                actualTransferSize);
        }

		public void GetPvd(long requestId, LocalState localState)
		{
            base.SendRpcCommand(MessageOpcode.ServerGetPvd, requestId, localState);
        }

		public void GetConfiguration(long requestId)
		{
            base.SendRpcCommand(MessageOpcode.ServerGetConfig, requestId);
        }

		public void SetConnectedClients(long requestId, long[] connectedClients)
		{
            base.SendRpcCommand(MessageOpcode.ServerSetConnectedClients, requestId, connectedClients);
        }

		public void GetPolicy(long requestId, PolicyIdentifier policyIdentifier)
		{
            base.SendRpcCommand(MessageOpcode.ServerGetPolicy, requestId, policyIdentifier);
        }

		public void GetMinimalSet(long requestId)
		{
            base.SendRpcCommand(MessageOpcode.ServerGetMinimalSet, requestId);
        }

		public void GetDomainJoinBlob(long requestId)
		{
            base.SendRpcCommand(MessageOpcode.ServerGetDomainJoinBlob, requestId);
		}

		public void GetBiObject(long requestId, string objectName, ImageIdentifier imageId)
		{
			base.SendRpcCommand(MessageOpcode.ServerGetBiObject, requestId, objectName, imageId);
		}

		public void GetCvdObject(long requestId, string objectName)
		{
			base.SendRpcCommand(MessageOpcode.ServerGetCvdObject, requestId, objectName);
		}

		public void SetCvdObject(long requestId, string objectName)
		{
            base.SendRpcCommand(MessageOpcode.ServerSetCvdObject, requestId, objectName);
        }

		public void GetBiInfo(long requestId, ImageIdentifier[] identifiers)
		{
			base.SendRpcCommand(MessageOpcode.ServerGetBiInfo, requestId, identifiers);
		}

		/// <summary>
		/// The attribute uses only a message, so callers still compile and get a warning. The
		/// method still sends its own ServerGetBiManifest opcode and does not redirect to
		/// GetMachineManifest.
		/// </summary>
		[Obsolete("PROTOCOL VIOLATION - this API should be replaced with GetMachineManifest")]
		public void GetBiManifest(long requestId, ImageIdentifier biIdentifier)
		{
			base.SendRpcCommand(MessageOpcode.ServerGetBiManifest, requestId, biIdentifier);
		}

        public void GetMachineManifest(long requestId, ImageVersion imageVer)
		{
			base.SendRpcCommand(MessageOpcode.ServerGetMachineManifest, requestId, imageVer);
        }
        
		/// <summary>
		/// This takes the same ImageVersion payload as GetMachineManifest. Only the opcode differs.
		/// </summary>
		public void GetMachineManifestUid(long requestId, ImageVersion imageVer)
		{
			base.SendRpcCommand(MessageOpcode.ServerGetMachineManifestUid, requestId, imageVer);
        }
        
		public void GetProfileManifest(long requestId, string mountPoint)
		{
			base.SendRpcCommand(MessageOpcode.ServerGetProfileManifest, requestId, mountPoint);
        }
        
		public void CacheProfileManifest(long requestId, long deviceId, string mountPoint)
		{
			base.SendRpcCommand(MessageOpcode.ServerCacheProfileManifest, requestId, deviceId, mountPoint);
        }
        
        public void PrepareUpload(long requestId, EndPointImageInfo endPointImageInfo, Signature manifestId, long numOfFiles, bool isCommittingUpload)
		{
			base.SendRpcCommand(MessageOpcode.ServerPrepareUpload, requestId, endPointImageInfo, manifestId, numOfFiles, isCommittingUpload);
		}

        public void PrepareSimpleUpload(long requestId)
        {
            base.SendRpcCommand(MessageOpcode.ServerPrepareSimpleUpload, requestId);
        }

		public void ConfirmCommit(long requestId, ImageVersion version)
		{
			base.SendRpcCommand(MessageOpcode.ServerConfirmCommit, requestId, version);
		}

        /// <summary>
        /// The progress counters are unsigned 64-bit values and the message carries no request id.
        /// isFirstUpdate is sent as the last value.
        /// </summary>
        public void UpdateDownloadDedupProgress(
            UInt64 totalFileDone,
            UInt64 totalFileCount,
            UInt64 totalByteDone,
            UInt64 totalByteCount,
            bool isFirstUpdate)
        {
            base.SendRpcCommand(MessageOpcode.ServerUpdateDownloadDedupProgress,
                                totalFileDone,
                                totalFileCount,
                                totalByteDone,
                                totalByteCount,
                                isFirstUpdate);

        }

		public void PrepareDownload(long requestId, long onBehalfOfId, ImageInfo imageInfo, Signature manifestId, long numOfFiles)
		{
			base.SendRpcCommand(MessageOpcode.ServerPrepareDownload, requestId, onBehalfOfId, imageInfo, manifestId, numOfFiles);
		}

		public void OpenStream(long requestId, int streamId, TransferStreamInfo info)
		{
			base.SendRpcCommand(MessageOpcode.ServerOpenStream, requestId, streamId, info);
		}

        /// <summary>
        /// This overload sends the same opcode and payload as the three-argument OpenStream, but
        /// through SendRpcAsyncCommand. The callback goes before the payload values and is not part
        /// of the message.
        /// </summary>
        public void OpenStream(
            long requestId, 
            int streamId, 
            TransferStreamInfo info, 
            RpcSendEventCallback onSentCallback)
        {
            base.SendRpcAsyncCommand(MessageOpcode.ServerOpenStream, onSentCallback, requestId, streamId, info);
        }
		
        /// <summary>
        /// Sends one block of a stream that was opened with OpenStream, identified by requestId and
        /// streamId. isLast marks the final block.
        /// </summary>
        public void XmitStreamBlock(
			long requestId, 
			int streamId, 
			byte[] block, 
			bool isLast)
		{
			base.SendRpcCommand(
				MessageOpcode.ServerXmitStreamBlock, 
				requestId, 
				streamId,
				block, 
				isLast);
		}

        /// <summary>
        /// This is the callback form of XmitStreamBlock. The opcode and payload order are the same
        /// as in the overload above, and the callback is passed only to SendRpcAsyncCommand.
        /// </summary>
        public void XmitStreamBlock(
           long requestId,
           int streamId,
           byte[] block,
           bool isLast, 
           RpcSendEventCallback onSentCallback)
        {
            base.SendRpcAsyncCommand(
                MessageOpcode.ServerXmitStreamBlock,
                onSentCallback,
                requestId,
                streamId,
                block,
                isLast);
        }

        public void XmitComplete(long requestId, ServerError status)
		{
			base.SendRpcCommand(MessageOpcode.ServerXmitComplete, requestId, status);
        }

		public void Upload(long requestId, bool resumePrevious)
		{
			base.SendRpcCommand(
				MessageOpcode.ServerUpload, 
				requestId,
				resumePrevious);
		}

        public void SimpleUpload(long requestId, long token)
        {
            base.SendRpcCommand(
                MessageOpcode.ServerSimpleUpload,
                requestId,
                token);
        }

		/// <summary>
		/// Sends the six progress counters in a fixed order: the current, total and downloaded file
		/// counts, then the same three values for bytes.
		/// </summary>
		public void Download(long requestId, long filesCurrent, long filesTotal, long filesDownload, long bytesCurrent, long bytesTotal, long bytesDownload)
		{
			base.SendRpcCommand(MessageOpcode.ServerDownload, requestId, filesCurrent, filesTotal, filesDownload, bytesCurrent, bytesTotal, bytesDownload);
		}

        public void ConfirmDownloadComplete(long requestId, ServerError finalStatus)
        {
            base.SendRpcCommand(MessageOpcode.ServerConfirmDownloadComplete, requestId, finalStatus);
        }

		public void UpdateStatus(DesktopServiceStatus newStatus)
		{
			base.SendRpcCommand(MessageOpcode.ServerUpdateStatus, newStatus);
		}

		public void DownloadFile(long requestId, Signature dataSignature, Signature metaSignature)
		{
            base.SendRpcCommand(MessageOpcode.ServerDownloadFile, requestId, dataSignature, metaSignature);
        }

		public void DownloadFileData(long requestId, string path, Signature dataSignature, long size, int source)
		{
            base.SendRpcCommand(MessageOpcode.ServerDownloadFileData, requestId, path, dataSignature, size, source);
        }

        /// <summary>
        /// The short and long descriptions are sent as long values, not text. Only
        /// exceptionDescription carries a string, and timeOffset goes last.
        /// </summary>
        public void ReportEvent(long requestId, Ralsalia.Common.Events.EventType eventType, Ralsalia.Common.Events.EventSeverity eventSeverity, long shortDescription, long longDescription,
			string exceptionDescription, TimeSpan timeOffset)
        {
            base.SendRpcCommand(MessageOpcode.ServerReportEvent, requestId, eventType, eventSeverity, shortDescription, longDescription, exceptionDescription, timeOffset);
        }

		public void AbortDownload(long requestId, AbortDownloadType abortDownloadType, EndPointImageInfo imageInfo, string messageStr)
		{
			base.SendRpcCommand(MessageOpcode.ServerAbortDownload, requestId, abortDownloadType, imageInfo, messageStr);
		}

		public void GetActiveReflectors(long requestId)
		{
			base.SendRpcCommand(MessageOpcode.ServerGetActiveReflectors, requestId);
		}

        public void Activate(
            long requestId,
            string localUserSid,
            string activationUser,
            string activationPassword,
            bool autoCreate)
        {
            // The user SID, the activation credentials and the auto-create flag are sent in
            // parameter order under ServerActivate.
            base.SendRpcCommand(
                MessageOpcode.ServerActivate,
                requestId,
                localUserSid,
                activationUser,
                activationPassword,
                autoCreate);
        }

        public void NeedsWebAccessActivation(
            long requestId,
            string sid)
        {
            base.SendRpcCommand(
                MessageOpcode.ServerNeedsWebAccessActivation,
                requestId,
                sid);
        }

        /// <summary>   Notifies that waiting for branch reflector. </summary>
        ///
        /// <param name="requestId">    Identifier for the request. </param>
        public void NotifyWaitingForBranchReflector(long requestId)
        {
            base.SendRpcCommand(
                MessageOpcode.ServerNotifyWaitingForBranchReflector,
                requestId);
        }

		public void BeginOperation(long requestId, OperationType type)
		{
			base.SendRpcCommand(MessageOpcode.ServerBeginOperation, requestId, type);
		}
		#endregion

		#region IRemoteGatewaysClient Members

        /// <summary>
        /// This is the only member in the gateway region. Gateway, port, passcode and guid are sent
        /// without a request id.
        /// </summary>
        public void RegisterGateway(string gateway, int configPort, string passcode, string guid)
		{
            base.SendRpcCommand(MessageOpcode.ServerRegisterGateway, gateway, configPort, passcode, guid);
		}

        #endregion

        public void SendTransportThroughputTestBufferAsync(byte[] buffer)
        {
            // The throughput-test buffer is sent uncompressed with an empty callback, so nothing
            // happens here once the send completes.
            base.SendRpcCommandNonCompressed(MessageOpcode.ServerTransportThroughputTest, () => { }, buffer);
        }

        public void EndTransportThroughputTestBufferAsync(string result)
        {
            // Unlike the other two uncompressed sends, this one passes null as the callback.
            base.SendRpcCommandNonCompressed(MessageOpcode.ServerTransportThroughputTestEnd, null, result);
        }

        public void SendProbeResult(double rtt, double bandwidth)
        {
            // The measured round-trip time and bandwidth are sent as two doubles, uncompressed,
            // with an empty callback.
            base.SendRpcCommandNonCompressed(MessageOpcode.TransportProbeResult, () => { }, rtt, bandwidth);
        }

        /// <summary>
        /// Close is asynchronous and reports completion through synchronizer.NotifyComplete.
        /// BlockUntilNotifyComplete holds the calling thread until that callback fires, so
        /// Disconnect returns only after the close has finished.
        /// </summary>
        public void Disconnect()
        {
            Synchronizer synchronizer = new Synchronizer();

            base.TransportChannel.Close(synchronizer.NotifyComplete);

            synchronizer.BlockUntilNotifyComplete();
        }

        public void ReadNextMessage()
        {
            // Read next message
            // (Only after first time we got authenticated).
            base.TransportChannel.ReceiveNextMessage();
        }

        /// <summary>
        /// Only message compression is re-applied from the new provider. No other setting of the
        /// proxy changes here.
        /// </summary>
        public void ReloadConfig(IConfigEnvironmentProvider configProvider)
        {
            base.SetMessageCompression(configProvider);
        }

        /// <summary>
        /// The probe runs entirely on the transport channel, and the transport invokes the
        /// callback.
        /// </summary>
        public void Probe(ProbeOptions options, OnProbeComplete callback)
        {
            base.TransportChannel.Probe(options, callback);
        }
	}
}
