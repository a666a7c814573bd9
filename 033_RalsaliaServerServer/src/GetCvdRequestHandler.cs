/*
 * Answers one GetCvd request from a connected device and replies through the connection callback
 * OnPvdAvailable. Start loads the device container and rejects it if it is missing or rejected. It
 * then loads the assigned CVD and checks that the CVD's pending base images are on its volume.
 * After that it stores a restore token, diverts the device to a pending or suspended reply where
 * needed, and otherwise builds a CVD accessor, syncs versions and returns sanitised PvdInfo. The
 * flag pendingBiAvailable is written during verification and read while the reply is built, so
 * those steps must keep their order. A RemoteStorageException becomes RemoteStorageNotAvailable,
 * other non-fatal exceptions become InternalError, and fatal ones are rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Permissions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Tasks.v3;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server.Database;

namespace Ralsalia.Server.Server
{
    public class GetCvdRequestHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(GetCvdRequestHandler));

        private readonly IServerEnvironment environment;
        private readonly ILocalServer server;
        private readonly IServerConnector context;
        private readonly long requestId;
        private readonly LocalState localClientState;
        private readonly IServerStorageAdapter serverStorageAdapter;
        private readonly ICvdUtils cvdUtils;

        /// <summary>
        /// Written by VerifyAssignedCvd and read by ClearPendingBiStateIfNeeded; Start runs the
        /// former first, so the value always belongs to this request's CVD.
        /// </summary>
        private bool pendingBiAvailable;

        /// <summary>
        /// localClientState may be null, which later steps treat as the client sending no PVD or
        /// server info of its own.
        /// </summary>
        public GetCvdRequestHandler(IServerEnvironment environment, ILocalServer server, IServerConnector context, long requestId, LocalState localClientState)
        {
            this.environment = environment;
            this.server = server;
            this.context = context;
            this.requestId = requestId;
            this.localClientState = localClientState;
            serverStorageAdapter = environment.ServerStorageAdapter;
            cvdUtils = environment.CvdUtils;
        }

        public void Start()
        {
            try
            {
                // A null container is possible and is handled by VerifyDevice, which also replies
                // to the client.
                Container device = serverStorageAdapter.GetContainerWithObjects(context.DeviceId);
                if (!VerifyDevice(device))
                {
                    return;
                }
                // A null CVD means none is assigned yet; VerifyAssignedCvd turns that into a
                // pending reply.
                Pvd cvd = serverStorageAdapter.GetCvd(context.DeviceId);
                logger.DebugFormat("Requested CVD info, context=[{0}], cvd={1}, client cvd={2}", context, cvd, localClientState);
                if (!VerifyAssignedCvd(device, cvd))
                {
                    return;
                }

                // Pending-restore and suspended rejections inside this call return normally, so
                // CancelNextDownload below is reset for them as well as for the success reply.
                ProcessDeviceCvdPair(device, cvd);

                //Since cancle the next download must be done only if GetCvd succeeded
                context.CancelNextDownload = false;
            }
            catch (RemoteStorageException e)
            {
                logger.Info("GetCvd failed because the remote storage is not available, RequestId: " + requestId, e);
                context.Callback.OnPvdAvailable(requestId, ServerError.RemoteStorageNotAvailable, null);
            }
            catch (Exception e)
            {
                // Fatal exceptions propagate to the caller; anything else is logged and answered
                // with InternalError and null info.
                if (ExceptionUtils.IsExceptionFatal(e)) throw;
                HandleGetCvdGeneralException(context, requestId, e, ServerError.InternalError);
            }
        }

        /// <summary>
        /// The token is stored before restore detection so the in-memory CVD already carries it
        /// when MoveToPending logs it; restore checks run before the suspension check, and
        /// RejectClientRequest still reports suspension for non-resumed devices.
        /// </summary>
        private void ProcessDeviceCvdPair(Container device, Pvd cvd)
        {
            StoreRemoteCvdParameters(device, cvd);
            if (DetectPendingRestore(device, cvd))
            {
                return;
            }
            if (DetectSuspened(device))
            {
                return;
            }
            
            // The accessor must be on the context before SyncVersions and PrepareCvdInfo, since
            // both read context.CvdAccesses.
            context.CvdAccesses = cvdUtils.CreateCvdAccessor(cvd);
            // Passes the client's machine version, or null when the client sent no local state.
            cvdUtils.SyncVersions(context, localClientState != null ? localClientState.PvdInfo.MachineVersion : null);

            PvdInfo cvdInfo = PrepareCvdInfo();
            context.Callback.OnPvdAvailable(requestId, ServerError.Success, cvdInfo);
        }

        /// <summary>
        /// Builds the reply in a fixed order: archive list, CVD info from storage, then removal of
        /// pending base-image data and domain credentials before it is logged and returned.
        /// </summary>
        private PvdInfo PrepareCvdInfo()
        {
            IList<ArchiveInfo> archivedMachineVersions = BuildListOfArchives();
            PvdInfo cvdInfo = serverStorageAdapter.GetCvdInfo(context.CvdAccesses.Info, archivedMachineVersions);
            ClearPendingBiStateIfNeeded(cvdInfo);
            SanitizeDomainInfo(cvdInfo);
            logger.TraceFormat("Returning CVD info: {0}", cvdInfo);
            return cvdInfo;
        }

        /// <summary>
        /// Only offline domain join mode is changed: user and password are blanked; null
        /// DomainInfos or any other mode leaves the info untouched.
        /// </summary>
        private void SanitizeDomainInfo(PvdInfo info)
        {
            if (info.DomainInfos == null)
            {
                return;
            }

            if (!info.DomainInfos.IsInOfflineDomainJoinMode)
            {
                return;
            }

            logger.Trace("Sanitizing DomainInfo");
            info.DomainInfos.User = string.Empty;
            info.DomainInfos.Password = string.Empty;
        }

        /// <summary>
        /// When the pending images are not on the CVD's volume, the reply carries no pending image,
        /// no layers and none of the four provisioning or restore flags; other flags are kept.
        /// </summary>
        private void ClearPendingBiStateIfNeeded(PvdInfo info)
        {
            if (!pendingBiAvailable)
            {
                info.PendingBaseImageIdentifier = null;
                info.PendingLayers = null;
                info.ActionFlags = (long)ActionFlagsUtility.ClearFlags((ActionFlags)info.ActionFlags, ActionFlags.Provisioning, ActionFlags.ProvisioningPaused, ActionFlags.Restoring, ActionFlags.RestorePaused);
            }
        }

        /// <summary>
        /// Takes the archived versions from the machine file system and puts the current CVD
        /// version at the front when it is missing; for example, archives [v5, v4] with a CVD at v6
        /// and an upload time become [v6, v5, v4].
        /// </summary>
        private IList<ArchiveInfo> BuildListOfArchives()
        {
            ICvdAccessor cvdAccessor = context.CvdAccesses;
            Pvd cvdInDb = cvdAccessor.Info;
            IList<ArchiveInfo> archivedMachineVersions = cvdAccessor.MachineFileSystem.GetArchivedVersions();
            if (NeedToAddLatest(cvdInDb, archivedMachineVersions))
            {
                // LastUploadTime cannot be null here because NeedToAddLatest returns false in that
                // case.
                archivedMachineVersions.Insert(0, new ArchiveInfo(cvdInDb.MachineVersion, cvdInDb.LastUploadTime.Value));
            }
            return archivedMachineVersions;
        }

        /// <summary>
        /// A default (day-zero) version or no upload time means there is nothing to add; only the
        /// first archive is compared, so a matching version further down the list still leads to an
        /// insert.
        /// </summary>
        private bool NeedToAddLatest(Pvd cvd, IList<ArchiveInfo> archives)
        {
            if (cvd.MachineVersion == ImageVersion.DefaultVersion || cvd.LastUploadTime == null)
            {
                return false;
            }

            if ((archives.Count > 0) && (archives[0].Version == cvd.MachineVersion))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// With client state present, a serialized token built from the device token and the
        /// client's machine version is saved to storage and copied onto the in-memory CVD.
        /// </summary>
        private void StoreRemoteCvdParameters(Container device, Pvd cvd)
        {
            if (localClientState != null)
            {
                string token = StaticUtils.GetSerializedRestoreToken(device.Token, localClientState.PvdInfo.MachineVersion);
                serverStorageAdapter.SetPendingRestoreToken(cvd.PvdId, token);
                cvd.PendingRestoreToken = token;
            }
        }


        /// <summary>
        /// Checks to see if the client should be in restore
        /// mode and changes the Cvd state accordingly
        /// </summary>
        /// <returns>true is we moved/attempted to restore, false otherwise</returns>
        private bool DetectPendingRestore(Container device, Pvd cvd)
        {
            // A hardware-identification change forces pending restore even when the client sent no
            // local state.
            if (device.PendingState == PendingState.PendingResolution)
            {
                logger.TraceFormat("Moving device to Pending Restore due to hardware identification changes.");
                MoveToPending(device, cvd);
                return true;
            }
            if (HandleAlreadyPendingDevices(device))
            {
                return true;
            }
            // With no client state there is nothing to compare against, so the request proceeds
            // without restore detection.
            if (localClientState == null)
            {
                logger.TraceFormat("Client PVD info was not supplied - any restore will be allowed");
                return false;
            }
            if (ClientShouldRestore(cvd))
            {
                // The expected token is recomputed from the device token and the client's version
                // and compared with the token the CVD holds as confirmed; a mismatch moves the
                // device to pending, and a match lets the request continue.
                RestoreToken serverToken = StaticUtils.CreateRestoreToken(device.Token, localClientState.PvdInfo.MachineVersion);
                RestoreToken clientConfirmedToken = RestoreToken.FromString(cvd.ConfirmedRestoreToken);
                logger.TraceFormat("Client calculated pending token: {0}, supplied token: {1}", serverToken, clientConfirmedToken);
                if (!serverToken.Matches(clientConfirmedToken))
                {
                    MoveToPending(device, cvd);
                    return true;
                }
                logger.DebugFormat("Restore token validated - restore is allowed for device {0}", device.ContainerId);
            }
            return false;
        }

        /// <summary>
        /// Any pending state rejects the request and returns true; the restore and non-restore
        /// branches differ only in their log text and in how the PvdPending error object is
        /// obtained.
        /// </summary>
        private bool HandleAlreadyPendingDevices(Container device)
        {
            if (PendingStateUtils.IsPending(device.PendingState))
            {
                if (PendingStateUtils.IsPendingRestore(device.PendingState))
                {
                    logger.DebugFormat("Device {0} is pending restore to CVD {1}, rejecting client request", context.DeviceId, device.PvdId);
                    RejectClientRequest(device, ServerError.PvdPending);
                }
                else
                {
                    logger.DebugFormat("Device {0} is pending state ({1}), rejecting client request", context.DeviceId, device.PendingState);
                    RejectClientRequest(device, new ServerError(ServerError.Code.PvdPending));
                }
                return true;
            }
            return false;
        }

        private bool DetectSuspened(Container device)
        {
            if (device.State != ContainerMode.Resumed)
            {
                // ManuallySuspended reports lockedByServer as true; any other non-resumed state
                // reports false.
                bool lockedByServer = (device.State == ContainerMode.ManuallySuspended);
                context.Callback.OnPvdAvailable(requestId, new CvdSuspendedError(lockedByServer), null);
                return true;
            }
            return false;
        }

        private void RejectClientRequest(Container device, ServerError status)
        {
            if (device.State != ContainerMode.Resumed)
            {
                bool lockedByServer = device.State == ContainerMode.ManuallySuspended;
                context.Callback.OnPvdAvailable(requestId, new CvdSuspendedError(lockedByServer), null);
            }
            else
            {
                context.Callback.OnPvdAvailable(requestId, status, null);
            }
        }

        /// <summary>
        /// Restore applies when the client has no server info, comes from a different storage,
        /// names a different PVD, or has an older machine version; for example, same storage and
        /// PVD with the server at a higher version than the client gives true.
        /// </summary>
        private bool ClientShouldRestore(Pvd cvd)
        {
            ServerInfo serverInfo = localClientState.ServerInfo;
            if (serverInfo == null || DifferentStorageId(serverInfo.Id))
            {
                // to support new storage feature , the user can restore a backup from
                // another storage
                return true;
            }

            PvdInfo clientCvdInfo = localClientState.PvdInfo;
            return !cvd.PvdId.Equals(clientCvdInfo.PvdId) || cvd.MachineVersion > clientCvdInfo.MachineVersion;
        }

        private bool DifferentStorageId(string clientId)
        {
            // The storage ids are compared as strings, ignoring case.
            string serverId = environment.StorageId.ToString(); 
            return !StringUtils.EqualsIgnoreCase(serverId, clientId);
        }

        /// <summary>
        /// A CVD at day-zero (null or default version) that is not already pending removal cannot
        /// be restored: the device returns to conditional pending activation and the CVD is
        /// scheduled for removal; every other case sets PendingRestore and rejects the request.
        /// </summary>
        private void MoveToPending(Container container, Pvd cvd)
        {
            if (localClientState != null)
            {
                logger.InfoFormat("Restore attempt detected for device {0} / CVD {1}, client: {2} {3}, server: {4} {5}, confirmed token: {6}",
                             context.DeviceId, cvd.PvdId, localClientState.PvdInfo.PvdId, localClientState.PvdInfo.MachineVersion, cvd.PvdId, cvd.MachineVersion, cvd.ConfirmedRestoreToken);
            }
            if (cvd.MachineVersion == null || ImageVersion.DefaultVersion.Equals(cvd.MachineVersion))
            {
                if (cvd.PendingRemoval == false)
                {
                    logger.InfoFormat("Assigned CVD {0} is before day-zero, unable to restore. Removing the CVD and move back to PENDING ASSIGNMENT/AUTHENTICATION", cvd.PvdId);
                    serverStorageAdapter.SetConditionalPendingActivationState(context.DeviceId);
                    // now removing the device , so next login will be as a new device
                    ScheduleCvdRemoval(container.ContainerId, cvd.PvdId);
                    RejectClientRequest(container, new ServerError(ServerError.Code.PvdPending));
                    return;
                }
            }
            logger.InfoFormat("Moving device to PENDING RESTORE (pending token: {0})", cvd.PendingRestoreToken);
            serverStorageAdapter.SetPendingState(context.DeviceId, PendingState.PendingRestore);
            RejectClientRequest(container, ServerError.PvdPending);
        }

        /// <summary>
        /// Checks run in this order: a missing device is rejected and disconnected; PendingToken is
        /// advanced and saved even if the device then turns out to be rejected.
        /// </summary>
        private bool VerifyDevice(Container device)
        {
            logger.TraceFormat("Verifying device for GetCvd, device: {0}", context.DeviceId);
            
            if (device == null)
            {
                logger.DebugFormat("Device {0} is missing, rejecting client request & disconnecting, request-id={1}", context.DeviceId, requestId);
                context.Callback.OnPvdAvailable(requestId, new ServerError(ServerError.Code.RejectedContainer), null);
                server.DisconnectClient(context.DeviceId, TerminationSource.Network, delegate { });

                return false;
            }

            if (device.PendingState == PendingState.PendingToken)
            {
                logger.InfoFormat("Device {0} has called GetCvd - leaving PendingToken state", device.ContainerId);
                bool enableAutoCreation = ConfigEnvironment.GetConfigBool("enableCvdAutoCreation", false);
                // PendingCvdCreation is chosen when auto-creation is enabled or the device has an
                // RVM instance id, otherwise PendingActivation; the local copy is updated too, so
                // OnCvdNotAssigned sees the new state.
                PendingState forwardState = enableAutoCreation || (device.RvmInstanceId != null) ? PendingState.PendingCvdCreation : PendingState.PendingActivation;
                device.PendingState = forwardState;
                serverStorageAdapter.SetPendingState(device.ContainerId, forwardState);
            }

            if (device.Rejected)
            {
                logger.TraceFormat("Device {0} is in rejected list, rejecting client request, request-id={1}", context.DeviceId, requestId);
                context.Callback.OnPvdAvailable(requestId, new ServerError(ServerError.Code.RejectedContainer), null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sanity checks for the client CVD.
        /// </summary>
        private bool VerifyAssignedCvd(Container device, Pvd cvd)
        {
            // Missing pending images reject the request only when a restore or provisioning is in
            // progress or the CVD is at day-zero; otherwise it proceeds, and the pending data is
            // stripped from the reply later.
            if (cvd == null)
            {
                OnCvdNotAssigned(device);
                return false;
            }
            pendingBiAvailable = CheckPendingBisAreAvailable(cvd);
            if (!pendingBiAvailable)
            {
                if (IsRestoreInProgress(cvd))
                {
                    logger.DebugFormat("Pending BI is not available for restore/rebase, rejecting GetCvd request");
                    context.Callback.OnPvdAvailable(requestId, new ServerError(ServerError.Code.RebaseBiClonePending), null);
                    return false;
                }
                if (IsProvisioningInProgress(cvd))
                {
                    logger.DebugFormat("Pending BI is not available for provisioning, rejecting GetCvd request");
                    context.Callback.OnPvdAvailable(requestId, new ServerError(ServerError.Code.ProvisioningBiClonePending), null);
                    return false;
                }
                if (cvd.MachineVersion.Equals(ImageVersion.DefaultVersion))
                {
                    logger.DebugFormat("Pending BI is not available for day-zero, rejecting GetCvd request");
                    context.Callback.OnPvdAvailable(requestId, new ServerError(ServerError.Code.BiClonePending), null);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// When RVM is enabled and the device is not yet in PendingCvdCreation, the reply is
        /// PendingAuthenticationError with the configured message; in every other case, including
        /// already PendingCvdCreation, it is PvdPending.
        /// </summary>
        private void OnCvdNotAssigned(Container device)
        {
            // RVM is enabled if the enableCvdAutoCreation flag is set, or if the device previously
            // registered with an RVM instance ID
            bool enableAutoCreation = ConfigEnvironment.GetConfigBool("enableCvdAutoCreation", false);
            if (enableAutoCreation || device.RvmInstanceId != null)
            {
                if (device.PendingState != PendingState.PendingCvdCreation)
                {
                    logger.DebugFormat("CVD is not yet assigned and pending registration");
                    context.Callback.OnPvdAvailable(requestId, new PendingAuthenticationError(GetCvdAutoCreateMessage()), null);
                    return;
                }
            }
            logger.DebugFormat("CVD is not yet assigned and pending assignment (auto-creation is disabled)");
            context.Callback.OnPvdAvailable(requestId, new ServerError(ServerError.Code.PvdPending), null);
        }

        private static string GetCvdAutoCreateMessage()
        {
            // A missing or empty config value yields an empty message; otherwise the config text
            // is converted with ConfigStringToReal.
            string pendingCvd = ConfigEnvironment.GetConfigString("cvdAutoCreationMessage", "");
            if (String.IsNullOrEmpty(pendingCvd))
            {
                return string.Empty;
            }
            return StringUtils.ConfigStringToReal(pendingCvd);
        }

        private static bool IsRestoreInProgress(Pvd cvd)
        {
            return (cvd.ActionFlags & ActionFlags.Restoring) != 0;
        }

        private static bool IsProvisioningInProgress(Pvd cvd)
        {
            return (cvd.ActionFlags & ActionFlags.Provisioning) != 0;
        }

        /// <summary>
        /// Provisioning with no pending image ids counts as unavailable; otherwise every pending id
        /// must be on the CVD's volume, and an empty list outside provisioning counts as available.
        /// </summary>
        private bool CheckPendingBisAreAvailable(Pvd cvd)
        {
            IBiLocator biLocator = environment.ServerCommonEnvironment.GetBiLocator();
            IList<ImageIdentifier> pendingBiIds = GetPendingBiIds(cvd);

            if (IsProvisioningInProgress(cvd) && !pendingBiIds.Any())
            {
                return false;
            }

            foreach (ImageIdentifier identifier in pendingBiIds)
            {
                if (!biLocator.IsOnVolume(identifier, cvd.Volume))
                {
                    return false;
                }
                logger.TraceFormat("Pending BI ({0}) is found on CVD volume ({1})", identifier, cvd.Volume);
            }

            return true;
        }

        private IList<ImageIdentifier> GetPendingBiIds(Pvd pvd)
        {
            // Collects at most two ids: the pending base image, if any, and the first pending app
            // layer returned by the storage query.
            IList<ImageIdentifier> imageIds = new List<ImageIdentifier>();

            if (pvd.PendingBaseImage != null)
            {
                imageIds.Add(pvd.PendingBaseImage.GetImageIdentifier());
            }

            IEnumerable<BaseImage> appLayers = environment.Storage.RunQuery((session) =>
                                environment.CommonStorageOperations.GetCvdPendingAppLayers(session, pvd.PvdId)
                            );

            BaseImage firstAppLayer = appLayers.FirstOrDefault();//checking only the first pdeing app version
            if (firstAppLayer != null)
            {
                imageIds.Add(firstAppLayer.GetImageIdentifier());
            }
            return imageIds;
        }

        /// <summary>
        /// The reply is sent in finally, so the client still gets its error even if logging throws.
        /// </summary>
        private static void HandleGetCvdException(IServerConnector context, long requestId, Exception e, ServerError status)
        {
            try
            {
                logger.Warn("GetCvd failed, CvdId: " + requestId, e);
            }
            finally
            {
                context.Callback.OnPvdAvailable(requestId, status, null);
            }
        }

        private static void HandleGetCvdGeneralException(IServerConnector context, long requestId, Exception e, ServerError status)
        {
            HandleGetCvdException(context, requestId, e, status);
        }

        /// <summary>
        /// Logs a removal-in-progress event, marks the CVD and its containers for removal in
        /// storage, then queues a RemoveCvdWorkTask for the single CVD as a server task.
        /// </summary>
        private void ScheduleCvdRemoval(ContainerId containerId, PvdId pvdId)
        {
            environment.ServerCommonEnvironment.EventLogger.ReportEvent(containerId.Id, pvdId.Id, null, null, EventSeverity.Info,
                        ServerEventMajorCode.REMOVE_PARTIAL_CVD, ServerEventMinorCode.REMOVE_IN_PROGRESS,
                        new[] { containerId.ToString(), pvdId.ToString() });
            
            // mark device and cvd as "removed" for clearity, and then enqueue a task
            serverStorageAdapter.MarkCvdAndContainersForRemoval(pvdId);

            // start the removal as a task
            PvdId[] pvdsIds = { pvdId };
            RemoveCvdWorkTask workTask = new RemoveCvdWorkTask(pvdsIds, null, environment.ServerCommonEnvironment);
            environment.WorkQueue.EnqueueTask(workTask, 0, pvdsIds, TaskDispatcherType.ServerTask);
        }
    }
}
