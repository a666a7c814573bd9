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
		/// Only sends the request. This method returns nothing, so any answer for requestId has to
		/// come back through another path.
		/// </summary>
		public void Authenticate(long requestId, ContainerCharacteristics characteristics, AgentInformation agentInfo)
		{
            // The arguments follow the opcode in parameter order. Reordering them changes the
            // message this sends.
            base.SendRpcCommand(MessageOpcode.AUTHENTICATE,
                                requestId,
                                characteristics,
                                agentInfo);
        }

        /// <summary>
        /// Unlike most calls here, this one carries no requestId.
        /// </summary>
        public void UpdateContainerCharacteristics(ContainerCharacteristics characteristics)
        {
            base.SendRpcCommand(MessageOpcode.UPDATE_CONTAINER_CHARACTERISTICS,
                                characteristics);
        }

        /// <summary>
        /// Sends the totals before and after dedup side by side, for example 1000 files of which
        /// 250 remain after dedup. No requestId is attached.
        /// </summary>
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
            // The argument order must stay exactly as declared, because several neighbours share
            // the type long and a swap would still compile.
            base.SendRpcCommand(MessageOpcode.ADD_PROXY_SUB_TRANSACTION,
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

		/// <summary>
		/// Each of these Get/Set calls only queues a request tagged with requestId. The matching
		/// reply is not returned here.
		/// </summary>
		public void GetPvd(long requestId, LocalState localState)
		{
            base.SendRpcCommand(MessageOpcode.GET_PVD, requestId, localState);
        }

		public void GetConfiguration(long requestId)
		{
            base.SendRpcCommand(MessageOpcode.GET_CONFIGURATION, requestId);
        }

		public void SetConnectedClients(long requestId, long[] connectedClients)
		{
            base.SendRpcCommand(MessageOpcode.SET_CONNECTED_CLIENTS_COUNT, requestId, connectedClients);
        }

		public void GetPolicy(long requestId, PolicyIdentifier policyIdentifier)
		{
            base.SendRpcCommand(MessageOpcode.GET_POLICY, requestId, policyIdentifier);
        }

		public void GetMinimalSet(long requestId)
		{
            base.SendRpcCommand(MessageOpcode.GET_MINIMAL_SET, requestId);
        }

		public void GetDomainJoinBlob(long requestId)
		{
            base.SendRpcCommand(MessageOpcode.GET_DOMAIN_JOIN_BLOB, requestId);
		}

		public void GetBiObject(long requestId, string objectName, ImageIdentifier imageId)
		{
			base.SendRpcCommand(MessageOpcode.GET_BI_OBJECT, requestId, objectName, imageId);
		}

		public void GetCvdObject(long requestId, string objectName)
		{
			base.SendRpcCommand(MessageOpcode.GET_CVD_OBJECT, requestId, objectName);
		}

		public void SetCvdObject(long requestId, string objectName)
		{
            base.SendRpcCommand(MessageOpcode.SET_CVD_OBJECT, requestId, objectName);
        }

		/// <summary>
		/// The whole identifier array goes in one message. Nothing here checks it for null or
		/// empty.
		/// </summary>
		public void GetBiInfo(long requestId, ImageIdentifier[] identifiers)
		{
			base.SendRpcCommand(MessageOpcode.GET_BI_INFO, requestId, identifiers);
		}

		[Obsolete("PROTOCOL VIOLATION - this API should be replaced with GetMachineManifest")]
		public void GetBiManifest(long requestId, ImageIdentifier biIdentifier)
		{
			base.SendRpcCommand(MessageOpcode.GET_BI_MANIFEST, requestId, biIdentifier);
		}

        public void GetMachineManifest(long requestId, ImageVersion imageVer)
		{
			base.SendRpcCommand(MessageOpcode.GET_MACHINE_MANIFEST, requestId, imageVer);
        }
        
		public void GetMachineManifestUid(long requestId, ImageVersion imageVer)
		{
			base.SendRpcCommand(MessageOpcode.GET_MACHINE_MANIFEST_UID, requestId, imageVer);
        }
        
		public void GetProfileManifest(long requestId, string mountPoint)
		{
			base.SendRpcCommand(MessageOpcode.GET_PROFILE_MANIFEST, requestId, mountPoint);
        }
        
		public void CacheProfileManifest(long requestId, long deviceId, string mountPoint)
		{
			base.SendRpcCommand(MessageOpcode.CACHE_PROFILE_MANIFEST, requestId, deviceId, mountPoint);
        }
        
        public void PrepareUpload(long requestId, EndPointImageInfo endPointImageInfo, Signature manifestId, long numOfFiles, bool isCommittingUpload)
		{
			base.SendRpcCommand(MessageOpcode.PREPARE_UPLOAD, requestId, endPointImageInfo, manifestId, numOfFiles, isCommittingUpload);
		}

        public void PrepareSimpleUpload(long requestId)
        {
            base.SendRpcCommand(MessageOpcode.PREPARE_SIMPLE_UPLOAD, requestId);
        }

		public void ConfirmCommit(long requestId, ImageVersion version)
		{
			base.SendRpcCommand(MessageOpcode.CONFIRM_COMMIT, requestId, version);
		}

        public void UpdateDownloadDedupProgress(
            UInt64 totalFileDone,
            UInt64 totalFileCount,
            UInt64 totalByteDone,
            UInt64 totalByteCount,
            bool isFirstUpdate)
        {
            base.SendRpcCommand(MessageOpcode.UPDATE_DOWNLOAD_DEDUP_PROGRESS,
                                totalFileDone,
                                totalFileCount,
                                totalByteDone,
                                totalByteCount,
                                isFirstUpdate);

        }

		/// <summary>
		/// onBehalfOfId is sent right after requestId. Keep the two distinct, because both are
		/// long.
		/// </summary>
		public void PrepareDownload(long requestId, long onBehalfOfId, ImageInfo imageInfo, Signature manifestId, long numOfFiles)
		{
			base.SendRpcCommand(MessageOpcode.PREPARE_DOWNLOAD, requestId, onBehalfOfId, imageInfo, manifestId, numOfFiles);
		}

		public void OpenStream(long requestId, int streamId, TransferStreamInfo info)
		{
			base.SendRpcCommand(MessageOpcode.STREAM_OPEN, requestId, streamId, info);
		}

        /// <summary>
        /// This overload uses the asynchronous send and hands onSentCallback to the base class. The
        /// overload above uses the plain send and takes no callback.
        /// </summary>
        public void OpenStream(
            long requestId, 
            int streamId, 
            TransferStreamInfo info, 
            RpcSendEventCallback onSentCallback)
        {
            base.SendRpcAsyncCommand(MessageOpcode.STREAM_OPEN, onSentCallback, requestId, streamId, info);
        }
		
        /// <summary>
        /// isLast marks the final block of streamId. Every block of one stream should carry the
        /// same requestId and streamId.
        /// </summary>
        public void XmitStreamBlock(
			long requestId, 
			int streamId, 
			byte[] block, 
			bool isLast)
		{
			base.SendRpcCommand(
				MessageOpcode.STREAM_BLOCK, 
				requestId, 
				streamId,
				block, 
				isLast);
		}

        /// <summary>
        /// This is the asynchronous twin of the method above, with the same argument order plus
        /// onSentCallback.
        /// </summary>
        public void XmitStreamBlock(
           long requestId,
           int streamId,
           byte[] block,
           bool isLast, 
           RpcSendEventCallback onSentCallback)
        {
            base.SendRpcAsyncCommand(
                MessageOpcode.STREAM_BLOCK,
                onSentCallback,
                requestId,
                streamId,
                block,
                isLast);
        }

        public void XmitComplete(long requestId, ServerError status)
		{
			base.SendRpcCommand(MessageOpcode.XMIT_COMPLETE, requestId, status);
        }

		public void Upload(long requestId, bool resumePrevious)
		{
			base.SendRpcCommand(
				MessageOpcode.UPLOAD, 
				requestId,
				resumePrevious);
		}

        public void SimpleUpload(long requestId, long token)
        {
            base.SendRpcCommand(
                MessageOpcode.SIMPLE_UPLOAD,
                requestId,
                token);
        }

		/// <summary>
		/// Six counters follow requestId in a fixed order: files (current, total, download), then
		/// bytes (current, total, download).
		/// </summary>
		public void Download(long requestId, long filesCurrent, long filesTotal, long filesDownload, long bytesCurrent, long bytesTotal, long bytesDownload)
		{
			base.SendRpcCommand(MessageOpcode.DOWNLOAD, requestId, filesCurrent, filesTotal, filesDownload, bytesCurrent, bytesTotal, bytesDownload);
		}

        public void ConfirmDownloadComplete(long requestId, ServerError finalStatus)
        {
            base.SendRpcCommand(MessageOpcode.CONFIRM_DOWNLOAD_COMPLETE, requestId, finalStatus);
        }

		public void UpdateStatus(DesktopServiceStatus newStatus)
		{
			base.SendRpcCommand(MessageOpcode.SERVICE_STATUS_CHANGED, newStatus);
		}

		public void DownloadFile(long requestId, Signature dataSignature, Signature metaSignature)
		{
            base.SendRpcCommand(MessageOpcode.DOWNLOAD_FILE, requestId, dataSignature, metaSignature);
        }

		public void DownloadFileData(long requestId, string path, Signature dataSignature, long size, int source)
		{
            base.SendRpcCommand(MessageOpcode.DOWNLOAD_FILE_DATA, requestId, path, dataSignature, size, source);
        }

        /// <summary>
        /// timeOffset is the last argument here. The upgrade proxy's ReportEvent instead places its
        /// time before the descriptions.
        /// </summary>
        public void ReportEvent(long requestId, Ralsalia.Common.Events.EventType eventType, Ralsalia.Common.Events.EventSeverity eventSeverity, long shortDescription, long longDescription,
			string exceptionDescription, TimeSpan timeOffset)
        {
            base.SendRpcCommand(MessageOpcode.REPORT_EVENT, requestId, eventType, eventSeverity, shortDescription, longDescription, exceptionDescription, timeOffset);
        }

		public void AbortDownload(long requestId, AbortDownloadType abortDownloadType, EndPointImageInfo imageInfo, string messageStr)
		{
			base.SendRpcCommand(MessageOpcode.ABORT_DOWNLOAD, requestId, abortDownloadType, imageInfo, messageStr);
		}

		public void GetActiveReflectors(long requestId)
		{
			base.SendRpcCommand(MessageOpcode.GET_ACTIVE_REFLECTORS, requestId);
		}

        /// <summary>
        /// The credentials are passed as plain string arguments of the message.
        /// </summary>
        public void Activate(
            long requestId,
            string localUserSid,
            string activationUser,
            string activationPassword,
            bool autoCreate)
        {
            base.SendRpcCommand(
                MessageOpcode.ACTIVATE,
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
                MessageOpcode.NEEDS_WEB_ACCESS_ACTIVATION,
                requestId,
                sid);
        }

        /// <summary>   Notifies that waiting for branch reflector. </summary>
        ///
        /// <param name="requestId">    Identifier for the request. </param>
        public void NotifyWaitingForBranchReflector(long requestId)
        {
            base.SendRpcCommand(
                MessageOpcode.NOTIFY_WAITING_FOR_BRANCH_REFLECTOR,
                requestId);
        }

		public void BeginOperation(long requestId, OperationType type)
		{
			base.SendRpcCommand(MessageOpcode.BEGIN_OPERATION, requestId, type);
		}
		#endregion

		#region IRemoteGatewaysClient Members

        public void RegisterGateway(string gateway, int configPort, string passcode, string guid)
		{
            base.SendRpcCommand(MessageOpcode.REGISTER_GATEWAY, gateway, configPort, passcode, guid);
		}

        #endregion

        /// <summary>
        /// Uses the non-compressed send, so the test buffer goes out as given. The no-op lambda is
        /// passed as the callback, while the end message below passes null.
        /// </summary>
        public void SendTransportThroughputTestBufferAsync(byte[] buffer)
        {
            base.SendRpcCommandNonCompressed(MessageOpcode.TRANSPORT_THROUGHPUT_TEST_BUFFER, () => { }, buffer);
        }

        public void EndTransportThroughputTestBufferAsync(string result)
        {
            // Passes null instead of a callback, unlike the test buffer and probe sends.
            base.SendRpcCommandNonCompressed(MessageOpcode.TRANSPORT_THROUGHPUT_TEST_END, null, result);
        }

        public void SendProbeResult(double rtt, double bandwidth)
        {
            // Also sent without compression, with a no-op callback, like the test buffer.
            base.SendRpcCommandNonCompressed(MessageOpcode.TRANSPORT_PROBE_RESULT, () => { }, rtt, bandwidth);
        }

        /// <summary>
        /// Blocks the calling thread until Close reports completion through NotifyComplete. If that
        /// notification never comes, this call does not return.
        /// </summary>
        public void Disconnect()
        {
            // A fresh synchronizer per call keeps two Disconnect calls from sharing one completion
            // signal.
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
        /// Only the message compression setting is re-read from the provider here.
        /// </summary>
        public void ReloadConfig(IConfigEnvironmentProvider configProvider)
        {
            base.SetMessageCompression(configProvider);
        }

        /// <summary>
        /// The probe result arrives through callback, not as a return value.
        /// </summary>
        public void Probe(ProbeOptions options, OnProbeComplete callback)
        {
            base.TransportChannel.Probe(options, callback);
        }
	}
}
