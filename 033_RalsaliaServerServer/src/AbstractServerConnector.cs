using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Logger;
using Ralsalia.Common.DataStructures;
using Ralsalia.Net;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Transport;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// A base server connection and reflection. Implements the reflection of <see cref="IRemoteServer"/> to <see cref="IServerConnector"/>.
    /// This class ensures that the methods are executed with the device log context, so each log entry can be attributed to the device it was initiated from.
    /// </summary>
    public abstract class AbstractServerConnector : IRemoteServer, IServerConnector, IRpcDispatchable
    {
        private readonly IDictionary<long, ServerRequest> requestStates = new SyncDictionary<long, ServerRequest>();
        private readonly List<AbortCompletedCallback> cleanupCallbacks = new List<AbortCompletedCallback>();
        private StoppableQueueStatus shouldStop = new StoppableQueueStatus();
        private readonly IDictionary<string, object> attributes = new SyncDictionary<string, object>(1);
        
        private ContainerId deviceId;
        private TrackingConfigEnvironmentSupplier configEnvironmentSupplier;
        private IConfigEnvironmentProvider configEnvironmentProvider = new StandaloneConfigEnvironmentProvider();

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AbstractServerConnector));

        #region Properties

        /// <summary>
        /// Gets the connected server.
        /// </summary>
        /// <value>
        /// The connected server.
        /// </value>
        protected abstract ILocalServer ConnectedServer { get; }

        /// <summary>
        /// Called when the connection is established.
        /// </summary>
        public abstract void OnConnect();

        /// <summary>
        /// Called when the connection could not be established.
        /// </summary>
        /// <param name="status">The socket status.</param>
        public abstract void OnConnectFailure(SocketError status);

        /// <summary>
        /// Gets or sets the callback interface.
        /// </summary>
        /// <value>
        /// The callback interface.
        /// </value>
        public IRemoteAgentChannel Callback { get; protected set; }

        /// <summary>
        /// Gets or sets the connection.
        /// </summary>
        /// <value>
        /// The connection.
        /// </value>
        public IConnectionInformation Connection { get; set; }

        /// <summary>
        /// Gets or sets the device id.
        /// </summary>
        /// <value>
        /// The device id.
        /// </value>
        public ContainerId DeviceId
        {
            get
            {
                return deviceId;
            }
            set
            {
                // The field is assigned before the context is set, so SetStatContext overrides can
                // read the new id. A null id leaves the previous stat context in place.
                deviceId = value;

                // We want to be able to use this device id in logs, so we set the log context to the device id.
                if (value != null)
                {
                    SetStatContext(value.Id);
                }
            }
        }

        /// <summary>
        /// Gets or sets the cvd access.
        /// </summary>
        /// <value>
        /// The cvd access.
        /// </value>
        public ICvdAccessor CvdAccesses { get; set; }

        /// <summary>
        /// Gets the config environment supplier.
        /// </summary>
        /// <value>
        /// The config environment supplier.
        /// </value>
        public IConfigEnvironmentSupplier ConfigEnvironmentSupplier
        {
            get
            {
                EnsureConfigSupplierInitialized();
                return configEnvironmentSupplier;
            }
        }

        /// <summary>
        /// Makes sure <see cref="configEnvironmentSupplier"/> is initialized with the latest
        /// <see cref="configEnvironmentProvider"/> instance.
        /// </summary>
        private void EnsureConfigSupplierInitialized()
        {
            if (configEnvironmentSupplier == null)
            {
                // Created lazily once. Later provider changes reach it only through ReloadConfig,
                // which calls SetProvider on it.
                configEnvironmentSupplier = new TrackingConfigEnvironmentSupplier(configEnvironmentProvider);
            }
        }

        /// <summary>
        /// Reloads the config elements on any config-based instance in the server's network.
        /// </summary>
        /// <param name="newProvider">The new provider.</param>
        public void ReloadConfig(IConfigEnvironmentProvider newProvider)
        {
            // The provider field is assigned first so that, if the supplier does not exist yet, it
            // is created with the new provider. SetProvider then runs on both new and existing
            // suppliers.
            this.configEnvironmentProvider = newProvider;
            EnsureConfigSupplierInitialized();
            this.configEnvironmentSupplier.SetProvider(newProvider);

            ((IRemoteChannel)this.Callback).ReloadConfig(newProvider);
        }

        #endregion

        #region Request State Map
        /// <summary>
        /// Sets the request state.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="state">The state.</param>
        public void SetRequestState(long requestId, ServerRequest state)
        {
            // Add throws if the id is already tracked, so one request id can register only one
            // state at a time.
            requestStates.Add(requestId, state);
        }

        /// <summary>
        /// Gets the request state.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <returns>The request state by id</returns>
        public ServerRequest GetRequestState(long requestId)
        {
            ServerRequest serverRequest;

            // The map is locked explicitly, besides being a SyncDictionary, so lookups do not
            // interleave with the multi-step swap and removal below, which lock the same object.
            lock (requestStates)
            {
                if (requestStates.TryGetValue(requestId, out serverRequest))
                {
                    return serverRequest;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the request state.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <returns>The removed request, if existed</returns>
        private ServerRequest RemoveRequestState(long requestId)
        {
            ServerRequest serverRequest;
            lock (requestStates)
            {
                // A missing id returns null and removes nothing, so clearing twice is harmless.
                if (requestStates.TryGetValue(requestId, out serverRequest))
                {
                    requestStates.Remove(requestId);
                }

                return serverRequest;
            }
        }

        /// <summary>
        /// Cleans up the request state.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        public void ClearRequestState(long requestId, AbortCompletedCallback callback)
        {
            try
            {
                // The state is taken out of the map before cleanup, so a concurrent termination
                // pass cannot clean the same request again. The callback runs exactly once on
                // every path, including failures.
                ServerRequest requestState = RemoveRequestState(requestId);
                if (requestState != null)
                {
                    requestState.Cleanup(false, callback);
                }
                else
                {
                    callback();
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.ReThrowExceptionIfFatal(ex);
                logger.Error("ClearRequestState failed", ex);
                callback();
            }
        }

        /// <summary>
        /// Terminates the concurrent requests.
        /// </summary>
        public void TerminateConcurrentRequests(long requestId, AbortCompletedCallback callback)
        {
            try
            {
                // Same removal-first pattern as ClearRequestState, but the request is terminated
                // as ended by the local server and not cleaned up.
                var requestState = RemoveRequestState(requestId);
                if (requestState != null)
                {
                    requestState.Terminate(TerminationSource.ConcurrentAction, callback);
                }
                else
                {
                    callback();
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.ReThrowExceptionIfFatal(ex);
                logger.Error("TerminateRequest failed", ex);
                callback();
            }
        }

        #endregion
        #region Upload Request Handling

        /// <summary>
        /// Gets or sets the upload request id.
        /// </summary>
        /// <value>
        /// The upload request id.
        /// </value>
        public long? UploadRequestId { get; set; }

        /// <summary>
        /// Gets or sets the download request id.
        /// </summary>
        /// <value>
        /// The download request id.
        /// </value>
        public long? DownloadRequestId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [cancel next download].
        /// </summary>
        /// <value>
        /// <c>true</c> if [cancel next download]; otherwise, <c>false</c>.
        /// </value>
        public bool CancelNextDownload { get; set; }

        /// <summary>
        /// Gets or sets the flr request id.
        /// </summary>
        /// <value>
        /// The flr request id.
        /// </value>
        public long? FlrRequestId { get; set; }
        #endregion

        /// <summary>
        /// Sets an attribute in the attribute map.
        /// </summary>
        public void SetAttribute(string key, object value)
        {
            attributes[key] = value;
        }

        /// <summary>
        /// Gets an attribute from the attribute map.
        /// </summary>
        public object GetAttribute(string key)
        {
            object attribute;

            // Missing keys return null, which is indistinguishable from a key stored with a null
            // value.
            if (attributes.TryGetValue(key, out attribute))
            {
                return attribute;
            }

            return null;
        }
        
        /// <summary>
        /// Disconnects the client.
        /// </summary>
        public virtual void DisconnectClient(TerminationSource terminationSource, AbortCompletedCallback callback)
        {
            logger.InfoFormat("Server disconnecting client, context=[{0}]", this);

            // The termination flag is ignored here, because deferral is not allowed on this path
            // and the flag is always false.
            TerminateActiveRequests(b => callback, terminationSource, false);
        }

        /// <summary>
        /// Gets the status of client's cleanup (disconnect).
        /// </summary>
        public IStoppableQueueStatus ShouldStop
        {
            get
            {
                return shouldStop;
            }
        }

        /// <summary>
        /// For servers using our custom networking stack, the server needs to explicitly call receive next,
        /// effectively enabling the agent to continue making calls.
        /// </summary>
        public virtual void ReceiveNextCall()
        {
            // Do nothing by default (only valid for servers using our own connection stack).
        }

        #region Receive RPC calls

        #region Authentication
        /// <summary>
        /// Authenticates the client.
        /// </summary>
        public void Authenticate(long requestId, ContainerCharacteristics characteristics, AgentInformation agentInfo)
        {
            // On failure the agent still gets a completion with InternalError, so it is not left
            // waiting for a reply to this request id.
            SafeExecute(() => ConnectedServer.Authenticate(this, requestId, characteristics, agentInfo),
                e => Callback.OnAuthenticateComplete(requestId, ServerError.InternalError, null));
        }

        /// <summary>
        /// Updates the container characteristics. This is not an RPC, but an improved version of authenticate.
        /// Currently it is intended to be used for the 'SetLogLevel' functionality, but it is built to extend easily for any other
        /// type of request.
        /// </summary>
        /// <param name="characteristics">The characteristics.</param>
        public void UpdateContainerCharacteristics(ContainerCharacteristics characteristics)
        {
            SafeExecute(() => ConnectedServer.UpdateContainerCharacteristics(this, characteristics),
                DoNothing);
        }

        /// <summary>
        /// Adds the proxy sub transaction.
        /// </summary>
        public void AddProxySubTransaction(ServerError status, TransactionType transactionType, ImageIdentifier biIdentifier, DateTime startTime, DateTime endTime,
            long totalFileCount, long postDedupFileCount, long totalDataSize, long postDedupDataSize, long preLzTransferSize, long actualTransferSize)
        {
            SafeExecute(() => ConnectedServer.AddProxySubTransaction(this, status, transactionType, biIdentifier, startTime, endTime,
                totalFileCount, postDedupFileCount, totalDataSize, postDedupDataSize, preLzTransferSize, actualTransferSize),
                DoNothing);
        }
        #endregion

        /// <summary>
        /// Gets the pvd.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="localState">State of the local.</param>
        public void GetPvd(long requestId, LocalState localState)
        {
            SafeExecute(() => ConnectedServer.GetCvd(this, requestId, localState),
                e => Callback.OnPvdAvailable(requestId, ServerError.InternalError, null));
        }

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        public void GetConfiguration(long requestId)
        {
            SafeExecute(() => ConnectedServer.GetConfiguration(this, requestId),
                e => Callback.OnConfigurationAvailable(requestId, ServerError.InternalError, null));
        }

        /// <summary>
        /// Sets the connected clients.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="connectedClients">The connected clients.</param>
        public void SetConnectedClients(long requestId, long[] connectedClients)
        {
            SafeExecute(() => ConnectedServer.SetConnectedClients(this, requestId, connectedClients),
                DoNothing);
        }

        /// <summary>
        /// Gets the policy.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="policyIdentifier">The policy id.</param>
        public void GetPolicy(long requestId, PolicyIdentifier policyIdentifier)
        {
            SafeExecute(() => ConnectedServer.GetPolicy(this, requestId, policyIdentifier),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Gets the minimal set.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        public void GetMinimalSet(long requestId)
        {
            SafeExecute(() => ConnectedServer.GetMinimalSet(this, requestId),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Gets the domain join blob.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        public void GetDomainJoinBlob(long requestId)
        {
            SafeExecute(() => ConnectedServer.GetDomainJoinBlob(this, requestId),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Gets the named BI object.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="objectName">The object name.</param>
        /// <param name="imageId">The image id.</param>
        public void GetBiObject(long requestId, string objectName, ImageIdentifier imageId)
        {
            SafeExecute(() => ConnectedServer.GetBiObject(this, requestId, objectName, imageId),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Gets the named CVD object.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="objectName">The object name.</param>
        public void GetCvdObject(long requestId, string objectName)
        {
            SafeExecute(() => ConnectedServer.GetCvdObject(this, requestId, objectName),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Sets the named CVD object.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="objectName">The object name.</param>
        public void SetCvdObject(long requestId, string objectName)
        {
            SafeExecute(() => ConnectedServer.SetCvdObject(this, requestId, objectName),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Gets the BI info.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="identifiers">The identifiers.</param>
        public void GetBiInfo(long requestId, ImageIdentifier[] identifiers)
        {
            SafeExecute(() => ConnectedServer.GetBiInfo(this, requestId, identifiers),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Gets the BI manifest.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="biIdentifier">The bi identifier.</param>
        public void GetBiManifest(long requestId, ImageIdentifier biIdentifier)
        {
            SafeExecute(() => ConnectedServer.GetBiManifest(this, requestId, biIdentifier),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Gets the machine manifest.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="imageVer">The image ver.</param>
        public void GetMachineManifest(long requestId, ImageVersion imageVer)
        {
            SafeExecute(() => ConnectedServer.GetMachineManifest(this, requestId, imageVer),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Gets the machine manifest unique id.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="imageVer">The image ver.</param>
        public void GetMachineManifestUid(long requestId, ImageVersion imageVer)
        {
            SafeExecute(() => ConnectedServer.GetMachineManifestUniqueId(this, requestId, imageVer),
                e => Callback.OnManifestUidAvailable(requestId, ServerError.InternalError, Signature.EmptySignature));
        }

        /// <summary>
        /// Gets the profile manifest.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="mountPoint">The mount point.</param>
        public void GetProfileManifest(long requestId, string mountPoint)
        {
            SafeExecute(() => ConnectedServer.GetProfileManifest(this, requestId, mountPoint),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Caches the profile manifest.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="mountPoint">The mount point.</param>
        public void CacheProfileManifest(long requestId, long deviceId, string mountPoint)
        {
            SafeExecute(() => ConnectedServer.CacheProfileManifest(this, requestId, deviceId, mountPoint),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Prepares to upload.
        /// </summary>
        public void PrepareUpload(long requestId, EndPointImageInfo endPointImageInfo, Signature manifestId, long numOfFiles, bool isCommittingUpload)
        {
            SafeExecute(() => ConnectedServer.PrepareUpload(this, requestId, endPointImageInfo, manifestId, numOfFiles, isCommittingUpload),
                e => Callback.OnPrepareResponse(requestId, ServerError.InternalError, false));
        }

        /// <summary>
        /// Prepares a simple upload.
        /// </summary>
        /// <param name="requestId"></param>
        public void PrepareSimpleUpload(long requestId)
        {
            SafeExecute(() => ConnectedServer.PrepareSimpleUpload(this, requestId), DoNothing);
        }

        /// <summary>
        /// Confirms that the prepared upload has been committed on the client
        /// </summary>
        public void ConfirmCommit(long requestId, ImageVersion version)
        {
            SafeExecute(() => ConnectedServer.ConfirmCommit(this, requestId, version), DoNothing);
        }

        public void UpdateDownloadDedupProgress(ulong totalFileDone, ulong totalFileCount, ulong totalByteDone, ulong totalByteCount, bool isFirstUpdate)
        {
            SafeExecute(() => ConnectedServer.UpdateDownloadDedupProgress(this, totalFileDone, totalFileCount, totalByteDone, totalByteCount, isFirstUpdate), DoNothing);
        }

        /// <summary>
        /// Prepares to download.
        /// </summary>
        public void PrepareDownload(long requestId, long onBehalfOfId, ImageInfo imageInfo, Signature manifestId, long numOfFiles)
        {
            SafeExecute(() => ConnectedServer.PrepareDownload(this, requestId, onBehalfOfId, imageInfo, manifestId, numOfFiles),
                e => Callback.OnPrepareResponse(requestId, ServerError.InternalError, false));
        }

        /// <summary>
        /// Opens a new stream to transfer.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="streamId">The stream id.</param>
        /// <param name="info">The info.</param>
        public void OpenStream(long requestId, int streamId, TransferStreamInfo info)
        {
            SafeExecute(() => ConnectedServer.OpenStream(this, requestId, streamId, info),
                e =>
                {
                    // A stream failure is not answered per request: the whole client is
                    // disconnected, and the empty callback means nothing waits for that disconnect
                    // to finish.
                    logger.Error(string.Format("Unhandled server error for OpenStream(requestId: {0}, streamId: {1}): {2}", requestId, streamId, e.Message), e);
                    DisconnectClient(TerminationSource.Network, () => { });
                });
        }

        /// <summary>
        /// Receives a single transfer block from the client.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="streamId">The stream id.</param>
        /// <param name="block">The block to upload.</param>
        /// <param name="isLast">The is last block.</param>
        public void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast)
        {
            SafeExecute(() => ConnectedServer.XmitStreamBlock(this, requestId, streamId, block, isLast),
                e =>
                {
                    logger.Error(string.Format("Unhandled server error for XmitStreamBlock(requestId: {0}, streamId: {1}, isLast: {2}): {3}", requestId, streamId, isLast, e.Message), e);
                    DisconnectClient(TerminationSource.Network, () => { });
                });
        }

        /// <summary>
        /// Indicates that the download/upload of the current image is completed
        /// Currently used in simple upload.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="status">The status.</param>
        public void XmitComplete(long requestId, ServerError status)
        {
            SafeExecute(() => ConnectedServer.XmitComplete(this, requestId, status),
                e =>
                {
                    logger.Error(string.Format("Unhandled server error for XmitComplete(requestId: {0}, status: {1}): {2}", requestId, status, e.Message), e);
                    DisconnectClient(TerminationSource.Network, () => { });
                });
        }

        /// <summary>
        /// Initiates upload commit process.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="resumePrevious">Resume the previous upload, if in progress</param>
        public void Upload(long requestId, bool resumePrevious)
        {
            // resumePrevious is accepted but not passed to the server.
            SafeExecute(() => ConnectedServer.Upload(this, requestId),
                e => Callback.OnUploadComplete(requestId, ServerError.InternalError, null));
        }

        /// <summary>
        /// Indicates the client is expecting xmits.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="token">The prepare token.</param>
        public void SimpleUpload(long requestId, long token)
        {
            SafeExecute(() => ConnectedServer.SimpleUpload(this, requestId, token), DoNothing);
        }

        /// <summary>
        /// Initiate a download
        /// </summary>
        public void Download(long requestId, long filesCurrent, long filesTotal, long filesDownload, long bytesCurrent, long bytesTotal, long bytesDownload)
        {
            SafeExecute(() => ConnectedServer.Download(this, requestId, filesCurrent, filesTotal, filesDownload, bytesCurrent, bytesTotal, bytesDownload),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Confirms that the download completed on the client
        /// </summary>
        public void ConfirmDownloadComplete(long requestId, ServerError finalStatus)
        {
            SafeExecute(() => ConnectedServer.ConfirmDownloadComplete(this, requestId, finalStatus), DoNothing);
        }

        /// <summary>
        /// Updates the client status.
        /// </summary>
        /// <param name="newStatus">The new status.</param>
        public void UpdateStatus(DesktopServiceStatus newStatus)
        {
            SafeExecute(() => ConnectedServer.UpdateStatus(this, newStatus), DoNothing);
        }

        /// <summary>
        /// Downloads a file.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="dataSignature">The data signature.</param>
        /// <param name="metaSignature">The meta signature.</param>
        public void DownloadFile(long requestId, Signature dataSignature, Signature metaSignature)
        {
            SafeExecute(() => ConnectedServer.DownloadFile(this, requestId, dataSignature, metaSignature),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Downloads a file data.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="path">The path.</param>
        /// <param name="dataSignature">The data signature.</param>
        /// <param name="size">The size.</param>
        /// <param name="source">The information about who requested this call.</param>
        public void DownloadFileData(long requestId, string path, Signature dataSignature, long size, int source)
        {
            SafeExecute(() => ConnectedServer.DownloadFileData(this, requestId, path, dataSignature, size, source),
                e => Callback.XmitComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Reports the event.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="eventSeverity">The event severity.</param>
        /// <param name="shortDescription">The eventDescription.</param>
        /// <param name="longDescription">The long description.</param>
        /// <param name="exceptionDescription">The exception description.</param>
        /// <param name="timeOffset">The offset of the time of the event from current time, as measured on the client (this is used to know when the event occured, as client can hold on to it for a while until a connection to the server is available).</param>
        public void ReportEvent(long requestId, EventType eventType, EventSeverity eventSeverity, long shortDescription, long longDescription, string exceptionDescription, TimeSpan timeOffset)
        {
            SafeExecute(() => ConnectedServer.ReportEvent(this, requestId, eventType, eventSeverity, shortDescription, longDescription, exceptionDescription, timeOffset),
                DoNothing);
        }

        /// <summary>
        /// Aborts the download.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="abortDownloadType">The abort download type.</param>
        /// <param name="imageInfo">The image info.</param>
        /// <param name="messageStr">The message task.</param>
        public void AbortDownload(long requestId, AbortDownloadType abortDownloadType, EndPointImageInfo imageInfo, string messageStr)
        {
            SafeExecute(() => ConnectedServer.AbortDownload(this, requestId, abortDownloadType, imageInfo, messageStr), DoNothing);
        }

        /// <summary>
        /// Gets the active reflectors.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        public void GetActiveReflectors(long requestId)
        {
            SafeExecute(() => ConnectedServer.GetActiveReflectors(this, requestId),
                e => Callback.OnReflectorsAvailable(requestId, ServerError.InternalError, null, false));
        }

        /// <summary>
        /// Activates the specified local user sid.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="localUserSid">The local user sid.</param>
        /// <param name="activationUser">The activation user.</param>
        /// <param name="activationPassword">The activation password.</param>
        /// <param name="autoCreate">if set to <c>true</c> [auto create].</param>
        public void Activate(long requestId, string localUserSid, string activationUser, string activationPassword, bool autoCreate)
        {
            SafeExecute(() => ConnectedServer.Activate(this, requestId, localUserSid, activationUser, activationPassword, autoCreate),
                e => Callback.OnActivate(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Checks is a client needs to be activated using the web-access.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="sid">The SID of the client.</param>
        public void NeedsWebAccessActivation(long requestId, string sid)
        {
            SafeExecute(() => ConnectedServer.NeedsWebAccessActivation(this, requestId, sid),
                e => Callback.OnWebAccessActivationInfo(requestId, ServerError.InternalError, null));
        }

        /// <summary>
        /// Notifies that client waiting for Branch.Desktop reflector to connect.
        /// </summary>
        /// <param name="requestId">The request ID.</param>
        public void NotifyWaitingForBranchReflector(long requestId)
        {
            SafeExecute(() => ConnectedServer.NotifyWaitingForBranchReflector(this, requestId), DoNothing);
        }

        /// <summary>
        /// Begins an operation.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="type">The type.</param>
        public void BeginOperation(long requestId, OperationType type)
        {
            SafeExecute(() => ConnectedServer.BeginOperation(this, requestId, type),
                e => Callback.OnBeginOperationComplete(requestId, ServerError.InternalError));
        }

        /// <summary>
        /// Registers the gateway.
        /// </summary>
        public void RegisterGateway(string gateway, int configPort, string passcode, string guid)
        {
            SafeExecute(() => ConnectedServer.RegisterGateway(this, gateway, configPort, passcode, guid),
                e => Callback.OnGatewayRegistrationComplete(ServerError.GatewayRegistrationFailed, null));
        }

        /// <summary>
        /// Sends the probe result.
        /// </summary>
        public void SendProbeResult(double rtt, double bandwidth)
        {
            // Runs without passing this connector, unlike the other calls.
            SafeExecute(() => ConnectedServer.SendProbeResultAsync(rtt, bandwidth), DoNothing);
        }

        #endregion

        #region Disconnects and Cleanup
        #region Cleanup delegates
        private delegate bool IsTerminate(ServerRequest serverRequest);
        #endregion

        /// <summary>
        /// Handles client disconnection.
        /// </summary>
        public virtual void OnDisconnect(AbortCompletedCallback abortCallback)
        {
            try
            {
                logger.InfoFormat("Client disconnected, context=[{0}]", this);

                // The callback factory receives whether termination was deferred and passes that
                // on, so the server either drops the device or keeps tracking it.
                TerminateActiveRequests((keepTrackAfterDisconnect) => () =>
                {
                    CompleteDisconnection(keepTrackAfterDisconnect, abortCallback);
                },
                TerminationSource.Network,
                true);
            }
            catch (Exception e)
            {
                // Fatal exceptions are rethrown; for all others the abort callback must still run,
                // or a caller waiting for disconnect to complete would never be released.
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                logger.Error("Unexpected exception during disconnect.", e);

                // Make sure to call callback to avoid deadlock.
                abortCallback();
            }
        }

        /// <summary>
        /// The callback runs in finally, so it fires even if the server's Disconnect throws.
        /// </summary>
        private void CompleteDisconnection(bool keepTrackAfterDisconnect, AbortCompletedCallback callback)
        {
            try
            {
                // Some agents (such as gateway) are not meant to be connected to the server, so ConnectedServer might be null.
                if (ConnectedServer != null)
                {
                    if (keepTrackAfterDisconnect)
                    {
                        logger.DebugFormat("Disconnecting client '{0}', but keeping track because of background activities", this.deviceId);
                        ConnectedServer.DisconnectAndKeepTrack(this);
                    }
                    else
                    {
                        ConnectedServer.Disconnect(this);
                    }
                }
            }
            finally
            {
                callback();
            }
        }

        /// <summary>
        /// Whether a specific opcode is handled in the connector manually (i.e. should call ReceiveAll).
        /// </summary>
        public virtual bool MethodPerformsReceiveNextManually(MessageOpcode opcode)
        {
            return false;
        }

        /// <summary>
        /// Subclasses should do logging specific log token that the IStatTracker is set on.
        /// </summary>
        /// <param name="context"></param>
        protected virtual void SetStatContext(long context)
        {
        }

        /// <summary>
        /// Ignores the given parameter.
        /// </summary>
        private static void DoNothing<T>(T param)
        {
        }

        /// <summary>
        /// The context is read from DeviceId at call time. Before DeviceId is set, calls run with a
        /// null log context.
        /// </summary>
        private void SafeExecute(Action methodCall, Action<Exception> errorCallback)
        {
            SafeExecute(methodCall, errorCallback, DeviceId);
        }

        /// <summary>
        /// Safely executes a code block by setting up the logging context to custom object and executing it,
        /// invoking 'errorCallback' when an unhandled exception is thrown.
        /// Also, resets the logging context to what it was at the beginning of the call.
        /// </summary>
        /// <param name="methodCall">The code block to call.</param>
        /// <param name="logContext">The new log context for the duration of the methodCall.</param>
        /// <param name="errorCallback">The callback to call when exception is thrown..</param>
        public static void SafeExecute(Action methodCall, Action<Exception> errorCallback, object logContext)
        {
            // The previous context is restored in finally, so nested or pooled-thread calls keep
            // their own device context after this returns or throws.
            object previousCotnext = Logger.GetContext();
            Logger.SetContext(logContext);
            try
            {
                methodCall();
            }
            catch (Exception ex)
            {
                // Fatal exceptions skip the error callback and propagate. Any other exception is
                // logged and turned into an error reply. An exception thrown by errorCallback
                // itself is not caught here.
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }

                logger.Error("Unhandled server error.", ex);
                errorCallback(ex);
            }
            finally
            {
                Logger.SetContext(previousCotnext);
            }
        }

        /// <summary>
        /// Terminate all requests that were requested to be handled on upload disconnect
        /// </summary>
        /// <param name="completionCallback"></param>
        public void TerminateUploadRequests(AbortCompletedCallback completionCallback)
        {
            // The same wait-and-replace pattern as full termination is used, but only requests
            // that terminate on upload are taken out.
            shouldStop.WaitForTermination(delegate
                                            {
                                                shouldStop = new StoppableQueueStatus();

                                                IDictionary<long, ServerRequest> requestsToCleanup = SwapRequestStates(r => r.IsTerminateOnUpload());
                                                MarkClientCleanupStarted(requestsToCleanup);

                                                TerminateRequests(TerminationSource.ConcurrentAction, requestsToCleanup, completionCallback);
                                            });            
        }

        /// <summary>
        /// Cancel all caching bootstrap requests for the specified BI
        /// </summary>
        /// <param name="biIdentifier">BI identifier</param>
        /// <param name="completionCallback">Completion call back</param>
        public void CancelBiCachingRequests(ImageIdentifier biIdentifier, AbortCompletedCallback completionCallback)
        {
            // Unlike upload termination, this does not wait on the stop status; matching requests
            // are removed and terminated at once.
            IDictionary<long, ServerRequest> requestsToCleanup = SwapRequestStates(r => r.IsBiCachingRequest(biIdentifier));
            MarkClientCleanupStarted(requestsToCleanup);

            TerminateRequests(TerminationSource.CancelByUser, requestsToCleanup, completionCallback);
        }

        /// <summary>
        /// Cancel all download requests.
        /// </summary>
        /// <param name="completionCallback">Callback for cancellation completion.</param>
        public void CancelDownloadRequests(AbortCompletedCallback completionCallback)
        {
            IDictionary<long, ServerRequest> requestsToCleanup = SwapRequestStates(r => r.IsTerminateOnCancelDownload());
            MarkClientCleanupStarted(requestsToCleanup);
            TerminateRequests(TerminationSource.CancelByUser, requestsToCleanup, completionCallback);
        }

        /// <summary>
        /// Marks the clean up as started, but only if the request hashtable is not empty
        /// </summary>
        /// <param name="requestsToCleanup"></param>
        private void MarkClientCleanupStarted(ICollection<KeyValuePair<long, ServerRequest>> requestsToCleanup)
        {
            // Cleanup is marked started only when there is something to terminate.
            // TerminateRequests still calls MarkClientCleanupEnded on an empty set.
            if (requestsToCleanup.Count > 0)
            {
                ConnectedServer.ConnectedClientsTracker.MarkClientCleanupStarted(deviceId);
            }
        }

        /// <summary>
        /// Terminates all active requests and reports them as failed.
        /// This function must clean all requests in progress!
        /// </summary>
        private void TerminateActiveRequests(Func<bool, AbortCompletedCallback> callback, TerminationSource terminationSource, bool allowDeferActiveRequestsTermination)
        {
            // Only OnDisconnect allows deferral; DisconnectClient always terminates. When
            // deferred, nothing is terminated or removed, and the callback runs at once with true
            // so the server keeps tracking the device while its upload goes on.
            if (allowDeferActiveRequestsTermination && ShouldDeferTerminateActiveRequests())
            {
                logger.DebugFormat("Deferring active requests termination for device {0} (allowing background activity after termination)", this.deviceId);
                // SafeInvoke logs non-fatal exceptions from the callback, so a failing disconnect
                // callback cannot escape back into the disconnect path.
                SafeInvoke(callback(true));
                return;
            }

            bool locked = false;
            try
            {
                Monitor.Enter(cleanupCallbacks, ref locked);
                // Passing false tells the factory that requests are being terminated now, so a
                // disconnect callback asks the server for a plain Disconnect and not
                // DisconnectAndKeepTrack.
                cleanupCallbacks.Add(callback(false));

                // Start cleanup only if this is the first time termination callback is called.
                if (cleanupCallbacks.Count == 1)
                {
                    // Cleanup runs only after the current stop status reports termination; a fresh
                    // status is then installed so later cleanup rounds wait on their own status
                    // and not on one that has already finished.
                    shouldStop.WaitForTermination(delegate
                                                    {
                                                        shouldStop = new StoppableQueueStatus();

                                                        IDictionary<long, ServerRequest> requestsToCleanup =
                                                            SwapRequestStates();

                                                        // Marked unconditionally here, even with no
                                                        // requests; the empty branch of TerminateRequests
                                                        // then marks it ended straight away. As in
                                                        // CompleteDisconnection, ConnectedServer may be null.
                                                        if (ConnectedServer != null)
                                                        {
                                                            ConnectedServer.ConnectedClientsTracker.MarkClientCleanupStarted(
                                                                deviceId);
                                                        }

                                                        TerminateRequests(terminationSource, requestsToCleanup,
                                                                          OnTerminateRequestsCompleted);
                                                    });
                }
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(cleanupCallbacks);
                }
            }
        }

        private static void SafeInvoke(AbortCompletedCallback callback)
        {
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }

                logger.Warn(ex.Message, ex);
            }
        }

        private bool ShouldDeferTerminateActiveRequests()
        {
            // The property is read once into a local so that the HasValue check and the lookup use
            // the same value even if another thread changes UploadRequestId in between.
            long? uploadRequestId = UploadRequestId;
            if (uploadRequestId.HasValue)
            {
                var serverRequest = GetRequestState(uploadRequestId.Value);
                if (serverRequest != null)
                {
                    // The id in UploadRequestId must map to an UploadRequest; any other request
                    // type stored under that id makes this cast throw.
                    var uploadRequest = (Server.RequestStates.UploadRequest)serverRequest;
                    ThrottleRequestHandle uploadThrottleHandle = uploadRequest.UploadThrottleHandle;
                    // Deferral applies only while the throttle handle exists and is neither
                    // rejected nor done, that is, while the upload is still waiting for or holding
                    // its throttle slot.
                    if (uploadThrottleHandle != null && !uploadThrottleHandle.IsRejected && !uploadThrottleHandle.IsDone)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Callbacks run under the cleanupCallbacks lock. A callback that calls
        /// TerminateActiveRequests on the same thread re-enters the lock and adds to the list while
        /// it is being enumerated.
        /// </summary>
        private void OnTerminateRequestsCompleted()
        {
            bool locked = false;
            try
            {
                Monitor.Enter(cleanupCallbacks, ref locked);
                foreach (AbortCompletedCallback callback in cleanupCallbacks)
                {
                    callback();
                }

                // Clearing the list lets the next TerminateActiveRequests call see a count of 1
                // and start a new cleanup pass.
                cleanupCallbacks.Clear();
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(cleanupCallbacks);
                }
            }
        }

        /// <summary>
        /// Requests are terminated one at a time. Each Terminate completion calls back into this
        /// method, which takes the next request, until the dictionary is empty. Example: with 3
        /// requests there are 3 Terminate calls and then the empty branch runs once.
        /// </summary>
        private void TerminateRequests(TerminationSource terminationSource,
                                       IDictionary<long, ServerRequest> requestsToCleanup, AbortCompletedCallback completionCallback)
        {
            // The empty case also ends the chain. MarkClientCleanupEnded runs even if the
            // completion callback throws, so the tracker is not left in the cleanup state.
            if (requestsToCleanup.Count == 0)
            {
                try
                {
                    completionCallback();
                }
                finally
                {
                    if (ConnectedServer != null)
                    {
                        ConnectedServer.ConnectedClientsTracker.MarkClientCleanupEnded(deviceId);
                    }
                }
                
                return;
            }

            try
            {
                ServerRequest requestState = RemoveFirst(requestsToCleanup);

                // Continue deleting until the hash is empty
                requestState.Terminate(terminationSource,
                                       () => TerminateRequests(terminationSource, requestsToCleanup, completionCallback));
            }
            catch (Exception ex)
            {
                // On a non-fatal failure the remaining requests are dropped and the completion
                // callback still runs so the disconnect can go on. MarkClientCleanupEnded is not
                // called on this path.
                ExceptionUtils.ReThrowExceptionIfFatal(ex);
                // Termination has failed - most likely due to an I/O error
                // We can not stop this process so we declare the client as terminated and let the 
                // cleanup run can try to take care of the unfinished business (The stream reset process should
                // allow the client to disconnect even if only part of its requests where terminated properly).
                logger.Error("Not all requests terminated", ex);
                completionCallback();
            }
        }

        /// <summary>
        /// The dictionary must not be empty; callers check Count first. Which entry counts as first
        /// depends on Dictionary enumeration order, so requests have no set termination order.
        /// </summary>
        private static ServerRequest RemoveFirst(IDictionary<long, ServerRequest> requestsToCleanup)
        {
            IEnumerator<long> enumerator = requestsToCleanup.Keys.GetEnumerator();
            enumerator.MoveNext();
            long requestId = enumerator.Current;
            ServerRequest firstRequestState = requestsToCleanup[requestId];
            requestsToCleanup.Remove(requestId);
            return firstRequestState;
        }

        /// <summary>
        /// Swaps all the requests to a copy, allowing the original requests to be re-used.
        /// </summary>
        /// <returns>Copy of requests.</returns>
        private IDictionary<long, ServerRequest> SwapRequestStates()
        {
            IDictionary<long, ServerRequest> requestStatesCopy;
            lock (requestStates)
            {
                logger.DebugFormat("Cleaning {0} request states.", this.requestStates.Count);

                // Copy requestState to requestsToCleanup since the cleanup callbacks might delegate and that will cause
                // "Collection was modified; enumeration operation may not execute." exceptions.
                requestStatesCopy = new Dictionary<long, ServerRequest>(requestStates);
                requestStates.Clear();
            }

            return requestStatesCopy;
        }

        /// <summary>
        /// Only requests matching the predicate are moved out; all others stay tracked. Keys are
        /// collected first and removed after the loop, because removing entries while enumerating
        /// the map would throw.
        /// </summary>
        private IDictionary<long, ServerRequest> SwapRequestStates(IsTerminate isTerminate)
        {
            IDictionary<long, ServerRequest> copy = new Dictionary<long, ServerRequest>();
            var requestsToRemove = new List<long>();

            lock (requestStates)
            {
                foreach (KeyValuePair<long, ServerRequest> requestState in requestStates)
                {
                    if (isTerminate(requestState.Value))
                    {
                        requestsToRemove.Add(requestState.Key);
                        copy.Add(requestState);
                    }
                }

                foreach (long requestId in requestsToRemove)
                {
                    requestStates.Remove(requestId);
                }
            }

            return copy;
        }
        #endregion
    }
}
