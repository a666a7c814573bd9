/*
 * Implements the connected family of agent states as a small state machine. ConnectedAgentState
 * forwards each server request to the matching State method of IAgentStateTarget, and before
 * starting a restore, download or upload it switches the target to the matching busy state with
 * ChangeState(GetAgentState(...)). The busy states refuse a second transfer of a conflicting kind
 * with InvalidAgentState, but let a file-level restore overlap a download or upload through the
 * combined RestoringDownload and RestoringUpload states. Each Complete hook moves back one step: a
 * combined state returns to the busy state that remains, and a plain busy state returns to
 * Connected.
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
    /// Implements the agent behavior while connected to the server
    /// </summary>
    public class ConnectedAgentState : AgentState
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AgentState));

        /// <summary>
        /// InvalidAgentState is the status for the base methods this family does not override; for
        /// example DownloadFile in ConnectedAgentState reports InvalidAgentState with the node's
        /// path, since only the downloading states forward it.
        /// </summary>
        public ConnectedAgentState(IAgentStateTarget agent) : base(agent, ServerError.InvalidAgentState)
        {
        }

        // All these public methods should go over to the IAgentStateTarget through the corresponding method

        public override void Authenticate(ContainerCharacteristics characteristics, Action<ServerError, AuthenticationInfo> callback, string serverHost)
        {
            // Re-authentication while connected goes straight to the target, the same as the base
            // default, and leaves the state unchanged.
            agent.StateAuthenticate(characteristics, callback, serverHost);
        }

        public override void UpdateContainerCharacteristics(ContainerCharacteristics characteristics)
        {
            // Unlike the base no-op, characteristics reach the target in this state and in every
            // busy state derived from it.
            agent.StateUpdateContainerCharacteristics(characteristics);
        }

        public override void InviteRemoteAssistance(byte[] invitation)
        {
            // Forwarded in this family only; the other states drop the invitation without
            // reporting anything.
            agent.StateInviteRemoteAssistance(invitation);
        }

        /// <summary>
        /// Pure forwarding: the target receives the caller's callback unchanged and must invoke it
        /// itself; manifest, policy and object requests cause no state change.
        /// </summary>
        public override void GetBiManifest(ImageIdentifier biIdentifier, IFileStream fileStream, Action<ServerError> callback)
        {
            agent.StateGetBiManifest(biIdentifier, fileStream, callback);
        }
        public override void GetBiInfo(ImageIdentifier[] identifiers, Action<ServerError, BiInfo[]> callback)
        {
            agent.StateGetBiInfo(identifiers, callback);
        }

        public override void GetMachineManifest(ImageVersion imageVer, IFileStream fileStream, Action<ServerError> callback)
        {
            agent.StateGetMachineManifest(imageVer, fileStream, callback);
        }

        public override void GetMachineManifestUid(ImageVersion imageVer, Action<ServerError, Signature> callback)
        {
            agent.StateGetMachineManifestUid(imageVer, callback);
        }

        public override void GetProfileManifest(string mountPoint, IFileStream fileStream, Action<ServerError> callback)
        {
            agent.StateGetProfileManifest(mountPoint, fileStream, callback);
        }

        public override void CacheProfileManifest(long deviceId, string mountPoint, IFileStream fileStream, Action<ServerError> callback)
        {
            agent.StateCacheProfileManifest(deviceId, mountPoint, fileStream, callback);
        }

        public override void GetPolicy(PolicyIdentifier policyIdentifier, Action<ServerError, DesktopPolicy> callback)
        {
            agent.StateGetPolicy(policyIdentifier, callback);
        }

        public override void BeginOperation(OperationType type, Action<ServerError> callback)
        {
            agent.StateBeginOperation(type, callback);
        }

        public override void GetMinimalSet(Action<ServerError, ImageArea> callback)
        {
            agent.StateGetMinimalSet(callback);
        }

        public override void GetDomainJoinBlob(Action<ServerError, String> callback)
        {
            agent.StateGetDomainJoinBlob(callback);
        }

        public override void GetBiObject(String objectName, Type objectType, ImageIdentifier imageId, Action<ServerError, Object> callback)
        {
            agent.StateGetBiObject(objectName, objectType, imageId, callback);
        }

        public override void GetCvdObject(String objectName, Type objectType, Action<ServerError, Object> callback)
        {
            agent.StateGetCvdObject(objectName, objectType, callback);
        }

        public override IProgressToken SetCvdObject(String objectName, Object cvdObject, Action<ServerError> callback)
        {
            // Returns the target's token, so the caller can track the transfer; the state stays
            // Connected for this call.
            return agent.StateSetCvdObject(objectName, cvdObject, callback);
        }

        public override IProgressToken FileLevelRestore(IStreamingManifest manifest, IFileCreator fileCreator, IStagingArea stagingArea, ImageInfo imageInfo, Action<ServerError> completionCallback, Action<string> itemCallback)
        {
            // Switches to Restoring before the target starts work, so any request arriving
            // meanwhile is judged by the restoring state; for example a second FileLevelRestore is
            // then refused. Within these classes only RestoreComplete moves the agent back.
            agent.ChangeState(agent.GetAgentState(StateType.Restoring));
            return agent.StateFileLevelRestore(manifest, fileCreator, stagingArea, imageInfo, completionCallback, itemCallback);
        }

        public override IProgressToken Download(IList<DownloadParametersPackage> listDownloads, ILocalStore localStore, Action<ServerError> completionCallback)
        {
            // Switches to Downloading first, so a second Download issued before DownloadComplete
            // gets InvalidAgentState and a null token.
            agent.ChangeState(agent.GetAgentState(StateType.Downloading));
            return agent.StateDownload(listDownloads, localStore, completionCallback);
        }

        public override IProgressToken Upload(IStreamingManifest manifest, IFileOpener fileOpener,
            EndPointImageInfo endPointImgInfo, Action<ServerError, ImageVersion> callback, bool isCommittingUpload)
        {
            agent.ChangeState(agent.GetAgentState(StateType.Uploading));
            // The target takes isCommittingUpload before the callback, the reverse of this
            // method's parameter order.
            return agent.StateUpload(manifest, fileOpener, endPointImgInfo, isCommittingUpload, callback);
        }

        public override IProgressToken SimpleUpload(long token, IFileOpener fileOpener, String filename, Action<ServerError> callback)
        {
            // Simple uploads share the Uploading state with full uploads, so either one blocks the
            // other until UploadComplete.
            agent.ChangeState(agent.GetAgentState(StateType.Uploading));
            return agent.StateSimpleUpload(token, fileOpener, filename, callback);
        }

        public override void GetCvd(Action<ServerError, PvdInfo> callback, LocalState localState)
        {
            agent.StateGetCvd(callback, localState);
        }

        public override void UpdateStatus(DesktopServiceStatus newStatus)
        {
            // Status updates are forwarded in this state and in every busy state derived from it,
            // unlike the logging-only disconnected and authenticating states.
            agent.StateUpdateStatus(newStatus);
        }

        public override void ReportEvent(EventType eventType, EventSeverity eventSeverity, long shortDescription, long longDescription, string exceptionDescription, TimeSpan timeOffset, Action<ServerError> callback)
        {
            // Events are forwarded here, and the disconnected state forwards them too.
            agent.StateReportEvent(eventType, eventSeverity, shortDescription, longDescription, exceptionDescription, timeOffset, callback);
        }
        /// <summary>
        ///  Implements what is required on a download finishing, depending on state.
        /// </summary>
        public override void DownloadComplete()
        {
            // Only logged: no transfer is tracked by this state, so there is nothing to leave and
            // the agent stays Connected.
            logger.Debug("Called DownloadComplete while in ConnectedAgentState.");
        }

        /// <summary>
        ///  Implements what is required on an upload finishing, depending on state.
        /// </summary>
        public override void UploadComplete()
        {
            logger.Debug("Called UploadComplete while in ConnectedAgentState.");
        }

        /// <summary>
        ///  Implements what is required on a restore finishing, depending on state.
        /// </summary>
        public override void RestoreComplete()
        {
            logger.Debug("Called RestoreComplete while in ConnectedAgentState.");
        }

        public override void AbortDownload(AbortDownloadType abortDownloadType, EndPointImageInfo imageInfo,
            String messageStr, Action<ServerError> callback)
        {
            // Abort requests are forwarded from this state and from each busy state derived from
            // it.
            agent.StateAbortDownload(abortDownloadType, imageInfo, messageStr, callback);
        }

        public override void Activate(string localUserSid, string activationUser, string activationPassword, bool autoCreate, Action<ServerError> callback)
        {
            agent.StateActivate(localUserSid, activationUser, activationPassword, autoCreate, callback);
        }

        public override void NeedsWebAccessActivation(string sid, Action<ServerError, WebAccessActivationInfo> callback)
        {
            agent.StateNeedsWebAccessActivation(sid, callback);
        }

        public override string ToString()
        {
            return typeof(ConnectedAgentState).Name;
        }
    }

    /// <summary>
    /// Entered from Connected when a bulk download starts; it keeps all inherited forwarding, adds
    /// single-file downloads, and refuses new downloads and uploads until DownloadComplete.
    /// </summary>
    public class DownloadingAgentState : ConnectedAgentState
    {
        public DownloadingAgentState(IAgentStateTarget agent) : base(agent)
        {
        }

        public override IProgressToken DownloadFile(ManifestNode node, DownloadFileCompletion callback)
        {
            // Only DownloadingAgentState and RestoringDownloadAgentState forward single-file
            // downloads; every other state rejects them with the node's path.
            return agent.StateDownloadFile(node, callback);
        }

        public override IProgressToken Download(IList<DownloadParametersPackage> listDownloads, ILocalStore localStore, Action<ServerError> completionCallback)
        {
            // A second bulk download is refused while one runs; the callback gets
            // InvalidAgentState and the token is null.
            completionCallback(ServerError.InvalidAgentState);
            return null;
        }

        public override IProgressToken Upload(IStreamingManifest manifest, IFileOpener fileOpener,
            EndPointImageInfo endPointImgInfo, Action<ServerError, ImageVersion> callback, bool isCommittingUpload)
        {
            // Uploads are refused during a download, so the two transfer kinds do not overlap in
            // these states.
            callback(ServerError.InvalidAgentState, null);
            return null;
        }

        public override IProgressToken SimpleUpload(long token, IFileOpener fileOpener, string filename, Action<ServerError> callback)
        {
            // Simple uploads are refused for the same reason as full uploads.
            callback(ServerError.InvalidAgentState);
            return null;
        }

        public override IProgressToken FileLevelRestore(IStreamingManifest manifest, IFileCreator fileCreator, IStagingArea stagingArea, ImageInfo imageInfo, Action<ServerError> completionCallback, Action<string> itemCallback)
        {
            // A restore may overlap the download: the combined RestoringDownload state is entered,
            // and its completion hooks lead back to Downloading or Restoring.
            agent.ChangeState(agent.GetAgentState(StateType.RestoringDownload));
            return agent.StateFileLevelRestore(manifest, fileCreator, stagingArea, imageInfo, completionCallback, itemCallback);
        }
        
        /// <summary>
        ///  Implements what is required on a download finishing, depending on state.
        /// </summary>
        public override void DownloadComplete()
        {
            // The download has ended with no restore running, so the agent returns to plain
            // Connected.
            agent.ChangeState(agent.GetAgentState(StateType.Connected));
        }

        public override string ToString()
        {
            return typeof(DownloadingAgentState).Name;
        }
    }

    /// <summary>
    /// Mirrors DownloadingAgentState for uploads; it does not override DownloadFile, so single-file
    /// downloads fall to the base rejection with InvalidAgentState.
    /// </summary>
    public class UploadingAgentState : ConnectedAgentState
    {
        public UploadingAgentState(IAgentStateTarget agent)
            : base(agent)
        {
        }

        public override IProgressToken Download(IList<DownloadParametersPackage> listDownloads, ILocalStore localStore, Action<ServerError> completionCallback)
        {
            // Downloads are refused while an upload runs, with InvalidAgentState and a null token.
            completionCallback(ServerError.InvalidAgentState);
            return null;
        }

        public override IProgressToken Upload(IStreamingManifest manifest, IFileOpener fileOpener, EndPointImageInfo endPointImgInfo, Action<ServerError, ImageVersion> callback, bool isCommittingUpload)
        {
            // A second upload is refused; the callback gets InvalidAgentState and a null
            // ImageVersion.
            callback(ServerError.InvalidAgentState, null);
            return null;
        }

        public override IProgressToken SimpleUpload(long token, IFileOpener fileOpener, string filename, Action<ServerError> callback)
        {
            // A simple upload is refused too, since it would need the same Uploading state.
            callback(ServerError.InvalidAgentState);
            return null;
        }

        public override IProgressToken FileLevelRestore(IStreamingManifest manifest, IFileCreator fileCreator, IStagingArea stagingArea, ImageInfo imageInfo, Action<ServerError> completionCallback, Action<string> itemCallback)
        {
            // A restore may overlap the upload by moving to RestoringUpload, whose hooks lead back
            // to Uploading or Restoring.
            agent.ChangeState(agent.GetAgentState(StateType.RestoringUpload));
            return agent.StateFileLevelRestore(manifest, fileCreator, stagingArea, imageInfo, completionCallback, itemCallback);
        }

        /// <summary>
        ///  Implements what is required on an upload finishing, depending on state.
        /// </summary>
        public override void UploadComplete()
        {
            // The upload has ended with no restore running, so the agent returns to Connected.
            agent.ChangeState(agent.GetAgentState(StateType.Connected));
        }

        public override string ToString()
        {
            return typeof(UploadingAgentState).Name;
        }
    }

    /// <summary>
    /// Entered from Connected when a file-level restore starts; it allows one download or upload to
    /// start alongside the restore by moving to a combined state.
    /// </summary>
    public class RestoringAgentState : ConnectedAgentState
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RestoringAgentState));

        public RestoringAgentState(IAgentStateTarget agent) : base(agent)
        {
        }

        public override IProgressToken FileLevelRestore(IStreamingManifest manifest, IFileCreator fileCreator, IStagingArea stagingArea, ImageInfo imageInfo, Action<ServerError> completionCallback, Action<string> itemCallback)
        {
            // A second restore is refused while one runs; only completionCallback is called, with
            // InvalidAgentState.
            logger.Debug("Called RestoreFile while in RestoringAgentState.");
            completionCallback(ServerError.InvalidAgentState);
            return null;
        }

        public override IProgressToken Download(IList<DownloadParametersPackage> listDownloads, ILocalStore localStore, Action<ServerError> completionCallback)
        {
            // The download joins the running restore: RestoringDownload derives from
            // DownloadingAgentState, so DownloadFile becomes available there.
            agent.ChangeState(agent.GetAgentState(StateType.RestoringDownload));
            return agent.StateDownload(listDownloads, localStore, completionCallback);
        }

        public override IProgressToken Upload(IStreamingManifest manifest, IFileOpener fileOpener, EndPointImageInfo endPointImgInfo, Action<ServerError, ImageVersion> callback, bool isCommittingUpload)
        {
            // An upload joins the running restore through RestoringUpload, which keeps refusing
            // further downloads and uploads.
            agent.ChangeState(agent.GetAgentState(StateType.RestoringUpload));
            return agent.StateUpload(manifest, fileOpener, endPointImgInfo, isCommittingUpload, callback);
        }

        public override IProgressToken SimpleUpload(long token, IFileOpener fileOpener, string filename, Action<ServerError> callback)
        {
            logger.Debug("Called SimpleUpload while in RestoringAgentState.");
            // Simple uploads enter the same combined state as full uploads.
            agent.ChangeState(agent.GetAgentState(StateType.RestoringUpload));
            return agent.StateSimpleUpload(token, fileOpener, filename, callback);
        }

        /// <summary>
        ///  Implements what is required on a restore finishing, depending on state.
        /// </summary>
        public override void RestoreComplete()
        {
            // The restore has ended with no transfer running, so the agent returns to Connected.
            agent.ChangeState(agent.GetAgentState(StateType.Connected));
        }

        public override string ToString()
        {
            return typeof(RestoringAgentState).Name;
        }
    }

    /// <summary>
    /// Combines a running restore and a running download; it inherits the downloading rules, so
    /// further downloads and uploads are refused, and it also refuses another restore.
    /// </summary>
    public class RestoringDownloadAgentState : DownloadingAgentState
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RestoringDownloadAgentState));

        public RestoringDownloadAgentState(IAgentStateTarget agent) : base(agent)
        {
        }

        public override IProgressToken FileLevelRestore(IStreamingManifest manifest, IFileCreator fileCreator, IStagingArea stagingArea, ImageInfo imageInfo, Action<ServerError> completionCallback, Action<string> itemCallback)
        {
            logger.Debug("Called RestoreFile while in RestoringDownloadAgentState.");
            // A second restore is refused here, as in RestoringAgentState.
            completionCallback(ServerError.InvalidAgentState);
            return null;
        }

        /// <summary>
        ///  Implements what is required on a download finishing, depending on state.
        /// </summary>
        public override void DownloadComplete()
        {
            // The download finished first while the restore is still running, so the state falls
            // back to Restoring rather than Connected.
            agent.ChangeState(agent.GetAgentState(StateType.Restoring));
        }

        /// <summary>
        ///  Implements what is required on a restore finishing, depending on state.
        /// </summary>
        public override void RestoreComplete()
        {
            // The restore finished first, so the state falls back to Downloading; for example
            // Connected, then FileLevelRestore gives Restoring, Download gives RestoringDownload,
            // RestoreComplete gives Downloading, and DownloadComplete gives Connected.
            agent.ChangeState(agent.GetAgentState(StateType.Downloading));
        }

        public override string ToString()
        {
            return typeof(RestoringDownloadAgentState).Name;
        }
    }

    /// <summary>
    /// Combines a running restore and a running upload; it inherits the uploading rules and also
    /// refuses another restore.
    /// </summary>
    public class RestoringUploadAgentState : UploadingAgentState
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RestoringUploadAgentState));

        public RestoringUploadAgentState(IAgentStateTarget agent)
            : base(agent)
        {
        }

        public override IProgressToken FileLevelRestore(IStreamingManifest manifest, IFileCreator fileCreator, IStagingArea stagingArea, ImageInfo imageInfo, Action<ServerError> completionCallback, Action<string> itemCallback)
        {
            logger.Debug("Called RestoreFile while in RestoringUploadAgentState.");
            completionCallback(ServerError.InvalidAgentState);
            return null;
        }

        /// <summary>
        ///  Implements what is required on an upload finishing, depending on state.
        /// </summary>
        public override void UploadComplete()
        {
            // The upload finished first, so the still-running restore keeps the agent in
            // Restoring.
            agent.ChangeState(agent.GetAgentState(StateType.Restoring));
        }

        /// <summary>
        ///  Implements what is required on a restore finishing, depending on state.
        /// </summary>
        public override void RestoreComplete()
        {
            // The restore finished first, so the agent falls back to Uploading and reaches
            // Connected only after UploadComplete.
            agent.ChangeState(agent.GetAgentState(StateType.Uploading));
        }

        public override string ToString()
        {
            return typeof(RestoringUploadAgentState).Name;
        }
    }
}
