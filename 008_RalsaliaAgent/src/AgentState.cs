/*
 * Defines the base of the agent's state pattern: each operation the agent can be asked for is a
 * virtual method whose default either forwards to the IAgentStateTarget or at once runs the
 * caller's callback with the state's fixed error status, passing null or an empty value for any
 * result. Subclasses pick that status through the constructor and override only the operations
 * they allow, so a request made in the wrong state fails synchronously instead of reaching the
 * target. Authenticate, Disconnect, UpdateConnectedClients, Shutdown and BuildOfflineCache forward
 * by default. The three abstract completion hooks let each state decide what follows a finished
 * download, upload or restore.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Agent
{
    /// <summary>
    /// State objects hold only the target and the error status, so they carry no per-operation
    /// data; derived states move the agent between instances with
    /// agent.ChangeState(agent.GetAgentState(...)).
    /// </summary>
    public abstract class AgentState
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AgentState));

        /// <summary>
        /// Contains the return status that should be returned in case of a server error.
        /// </summary>
        private readonly ServerError returnStatus;

        /// <summary>
        /// A reference to the target for state change actions.
        /// </summary>
        protected readonly IAgentStateTarget agent;

        /// <summary>
        ///  Implements what is required on a download finishing, depending on state.
        /// </summary>
        public abstract void DownloadComplete();

        /// <summary>
        ///  Implements what is required on an upload finishing, depending on state.
        /// </summary>
        public abstract void UploadComplete();

        /// <summary>
        ///  Implements what is required on a restore finishing, depending on state.
        /// </summary>
        public abstract void RestoreComplete();

        /// <summary>
        /// returnStatus is what every non-overridden request method reports; for example
        /// DisconnectedAgentState passes NetworkError, while the authenticating and connected
        /// states pass InvalidAgentState.
        /// </summary>
        protected AgentState(IAgentStateTarget agent, ServerError returnStatus)
        {
            this.agent = agent;
            this.returnStatus = returnStatus;
        }

        /// <summary>
        /// Defaults to true; the disconnected and authenticating states override it to false, so
        /// callers can ask whether the server is reachable without knowing the concrete state.
        /// </summary>
        public virtual bool Connected
        {
            get { return true; }
        }

        /// <summary>
        /// Forwards even in the base class, so any state that does not override it, including the
        /// disconnected one, lets authentication start; the authenticating state overrides it to
        /// refuse a second attempt.
        /// </summary>
        public virtual void Authenticate(ContainerCharacteristics characteristics, Action<ServerError, AuthenticationInfo> callback, string serverHost)
        {
            agent.StateAuthenticate(characteristics, callback, serverHost);
        }
        /// <summary>
        /// Ignored unless a state overrides it; only the connected family passes characteristics on
        /// to the target.
        /// </summary>
        public virtual void UpdateContainerCharacteristics(ContainerCharacteristics characteristics)
        {
        }
        /// <summary>
        /// Likewise a no-op here; the invitation reaches the target only from the connected family
        /// of states.
        /// </summary>
        public virtual void InviteRemoteAssistance(byte[] invitation)
        {
        }
        /// <summary>
        /// No state in these files overrides this, so disconnecting is forwarded from every state.
        /// </summary>
        public virtual void Disconnect()
        {
            agent.StateDisconnect();
        }
        /// <summary>
        /// Default rejection: the callback runs synchronously on the caller's thread with
        /// returnStatus, and fileStream is not used.
        /// </summary>
        public virtual void GetBiManifest(ImageIdentifier biIdentifier, IFileStream fileStream, Action<ServerError> callback)
        {
            callback(returnStatus);
        }
        public virtual void GetBiInfo(ImageIdentifier[] identifiers, Action<ServerError, BiInfo[]> callback)
        {
            callback(returnStatus, null);
        }
        public virtual void GetMachineManifest(ImageVersion imageVer, IFileStream fileStream, Action<ServerError> callback)
        {
            callback(returnStatus);
        }
        /// <summary>
        /// Reports Signature.EmptySignature rather than null, so callers get a non-null signature
        /// alongside the error.
        /// </summary>
        public virtual void GetMachineManifestUid(ImageVersion imageVer, Action<ServerError, Signature> callback)
        {
            callback(returnStatus, Signature.EmptySignature);
        }
        public virtual void GetProfileManifest(string mountPoint, IFileStream fileStream, Action<ServerError> callback)
        {
            callback(returnStatus);
        }
        public virtual void CacheProfileManifest(long deviceId, string mountPoint, IFileStream fileStream, Action<ServerError> callback)
        {
            callback(returnStatus);
        }
        public virtual void GetPolicy(PolicyIdentifier policyIdentifier, Action<ServerError, DesktopPolicy> callback)
        {
            callback(returnStatus, null);
        }
        public virtual void BeginOperation(OperationType type, Action<ServerError> callback)
        {
            callback(returnStatus);
        }
        public virtual void GetMinimalSet(Action<ServerError, ImageArea> callback)
        {
            callback(returnStatus, null);
        }
        public virtual void GetDomainJoinBlob(Action<ServerError, String> callback)
        {
            callback(returnStatus, null);
        }
        public virtual void GetBiObject(String objectName, Type objectType, ImageIdentifier imageId, Action<ServerError, Object> callback)
        {
            callback(returnStatus, null);
        }
        public virtual void GetCvdObject(String objectName, Type objectType, Action<ServerError, Object> callback)
        {
            callback(returnStatus, null);
        }
        /// <summary>
        /// Methods that return an IProgressToken run the callback first and then return null, so
        /// callers must treat a null token as "nothing was started".
        /// </summary>
        public virtual IProgressToken SetCvdObject(String objectName, Object cvdObject, Action<ServerError> callback)
        {
            callback(returnStatus);
            return null;
        }
        /// <summary>
        /// Forwarded by default in every state, since the connected-client list is passed to the
        /// target regardless of connection status.
        /// </summary>
        public virtual void UpdateConnectedClients(long[] connectedClients)
        {
            agent.StateUpdateConnectedClients(connectedClients);
        }
        /// <summary>
        /// Only completionCallback is run on rejection; itemCallback is never called.
        /// </summary>
        public virtual IProgressToken FileLevelRestore(IStreamingManifest manifest, IFileCreator fileCreator, IStagingArea stagingArea, ImageInfo imageInfo, Action<ServerError> completionCallback, Action<string> itemCallback)
        {
            completionCallback(returnStatus);
            return null;
        }
        /// <summary>
        /// Reports node.Path with the error, so node must not be null even when the request is
        /// refused; only the downloading states forward this call.
        /// </summary>
        public virtual IProgressToken DownloadFile(ManifestNode node, DownloadFileCompletion callback)
        {
            callback(returnStatus, node.Path);
            return null;
        }
        public virtual IProgressToken Download(IList<DownloadParametersPackage> listDownloads, ILocalStore localStore, Action<ServerError> completionCallback)
        {
            completionCallback(returnStatus);
            return null;
        }
        /// <summary>
        /// The rejected upload reports a null ImageVersion, so callers must check the error before
        /// using the version.
        /// </summary>
        public virtual IProgressToken Upload(IStreamingManifest manifest, IFileOpener fileOpener, EndPointImageInfo endPointImgInfo, Action<ServerError, ImageVersion> callback, bool isCommittingUpload)
        {
            callback(returnStatus, null);
            return null;
        }
        public virtual IProgressToken SimpleUpload(long token, IFileOpener fileOpener, string filename, Action<ServerError> callback)
        {
            callback(returnStatus);
            return null;
        }
        public virtual void GetCvd(Action<ServerError, PvdInfo> callback, LocalState localState)
        {
            callback(returnStatus, null);
        }
        public virtual void DownloadInstaller(IFileStream stream, Action<ServerError> callback)
        {
            callback(returnStatus);
        }
        /// <summary>
        /// This request has no callback, so the only trace of a status update made in an
        /// unsupported state is this warning in the log.
        /// </summary>
        public virtual void UpdateStatus(DesktopServiceStatus newStatus)
        {
            logger.WarnFormat("Called UpdateStatus in invalid state.");
        }

        public virtual void ReportEvent(EventType eventType, EventSeverity eventSeverity, long shortDescription, long longDescription, string exceptionDescription, TimeSpan timeOffset, Action<ServerError> callback)
        {
            callback(returnStatus);
        }
        /// <summary>
        /// Aborting is rejected here, but the connected family forwards it, so it works while any
        /// transfer state is active.
        /// </summary>
        public virtual void AbortDownload(AbortDownloadType abortDownloadType, EndPointImageInfo imageInfo, String messageStr, Action<ServerError> callback)
        {
            callback(returnStatus);
        }
        public virtual void Activate(string localUserSid, string activationUser, string activationPassword, bool autoCreate, Action<ServerError> callback)
        {
            callback(returnStatus);
        }
        public virtual void NeedsWebAccessActivation(string sid, Action<ServerError, WebAccessActivationInfo> callback)
        {
            callback(returnStatus, null);
        }

        /// <summary>
        /// Not virtual, so every state forwards shutdown to the target and none can refuse it.
        /// </summary>
        public void Shutdown(bool full)
        {
            agent.StateShutdown(full);
        }
        /// <summary>
        /// Forwarded by default in every state that does not override it.
        /// </summary>
        public virtual void BuildOfflineCache(IStreamingManifest streamingManifest, IFileOpener fileSystem)
        {
            agent.StateBuildOfflineCache(streamingManifest, fileSystem);
        }
    }
}
