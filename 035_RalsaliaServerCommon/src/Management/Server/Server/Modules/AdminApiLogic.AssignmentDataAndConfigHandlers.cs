/*
 * Builds the assignment data for putting a base image and app layers onto a set of CVDs, and
 * applies admin configuration changes. BuildAssignLayersData loads every entity inside one storage
 * update, narrows the requested CVDs through a chain of validations and records cancelled,
 * obsolete assignments for the CVDs it blocks. It then runs the compatibility verifier outside
 * that session and returns only IDs. The configuration handlers each look for their own keys in
 * the submitted dictionary and do nothing when those keys are absent. GetTaskName maps the assign
 * flags to a task name by a fixed precedence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Web;
using Ralsalia.Common.DataStructures;
using Ralsalia.Management.Common;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.MessageQueue;
using ImageIdentifier = Ralsalia.Common.SerializedObjects.ImageIdentifier;
using Ralsalia.Server.Common.Utils;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public partial class AdminApiLogic : IAdminApiLogic
    {
        /// <summary>
        /// Returns the pairs whose CVD survived validation, in the caller's order, plus the new
        /// base image ID (0 when none), the added and removed layer IDs, and the layer group ID
        /// when one was given. The out parameters hand back the entities that were loaded during
        /// the session.
        /// </summary>
        private AssignmentDataV2 BuildAssignLayersData(
            Task task,
            AssignBiFlags assignFlags,
            IList<CvdIdDomainInfoPair> cvdPairs,
            LayerGroupId layerGroupId,
            ImageIdentifier newBaseImageIdentifier,
            IList<ImageIdentifier> addedLayerIdentifiers,
            IList<ImageIdentifier> removedLayerIdentifiers,
            IList<PvdId> initialBlockedIds,
            out IList<Pvd> validCvds,
            out LayerGroup validLayerGroup,
            out BaseImage validBaseImage,
            out IList<BaseImage> validAddedLayers,
            out IList<BaseImage> validRemovedLayers)
        {
            // These locals are set inside the RunUpdate lambda and copied to the out parameters
            // afterwards, because a C# lambda cannot capture out parameters.
            IList<Pvd> currentValidCvds = null;
            LayerGroup layerGroup = null;
            BaseImage newBaseImage = null;
            IList<BaseImage> addedLayers = null;
            IList<BaseImage> removedLayers = null;

            // Passed to the in-progress task check so it knows whether the request targets exactly
            // one CVD.
            bool opOnSingleCvd = cvdPairs.Count == 1;

            storage.RunUpdate(session =>
            {
                if (layerGroupId != null)
                    layerGroup = commonStorageOperations.GetLayerGroup(session, layerGroupId);

                if (newBaseImageIdentifier != null)
                {
                    newBaseImage = commonStorageOperations.GetBaseImageByBiIdentifier(
                      session, newBaseImageIdentifier, false);
                    // The existence check comes before the loop because the loop reads
                    // newBaseImage.OsVersion.
                    validate.BaseImageExists(newBaseImageIdentifier, newBaseImage, ServerEventMajorCode.ASSIGN_BI_FAILED);

                    // This changes the caller's DomainInfo objects, and those same pairs are later
                    // copied into assignmentData.cvdPairs.
                    foreach (var pair in cvdPairs)
                        SetOfflineDomainJoinFlag(pair.DomainInfo, newBaseImage.OsVersion);
                }

                addedLayers = GetBaseImagesByBiIdentifiers(session, addedLayerIdentifiers);
                removedLayers = GetBaseImagesByBiIdentifiers(session, removedLayerIdentifiers);

                validate.ValidateBaseImagesExists(
                    addedLayerIdentifiers,
                    addedLayers,
                    ServerEventMajorCode.ASSIGN_BI_FAILED);

                IList<PvdId> validatedCvdIds = cvdPairs.Select(x => x.PvdId).ToList();
                // The requested CVDs are loaded with their objects, while the initially blocked
                // ones are loaded without them.
                IList<Pvd> cvds = managementStorageOperations.GetCvdsWithContainersAndVolumesAndBIsAndObjects(session, validatedCvdIds);
                IList<Pvd> blocked = managementStorageOperations.GetCvdsWithContainersAndVolumesAndBIs(session, initialBlockedIds);

                // Receives the requested IDs and both lists before the validation chain narrows
                // cvds.
                VolumeStateHelper.BlockCvdsWithNonAccessibleVolume(validatedCvdIds, blocked, cvds);

                // cvds is replaced by the survivors, so CVDs dropped here never reach the blocked
                // union further down.
                cvds = PerformAssignBiValidations(assignFlags.IsReference, validatedCvdIds, cvds, assignFlags.Migrate);

                // Both branches check the same five task kinds. The non-provisioning branch also
                // drops CVDs with auto-suspended containers or with provisioning in progress.
                if (assignFlags.Provisioning)
                {
                    currentValidCvds = validate.ValidateCvdsHasNoTasksInProgress(
                        cvds,
                        new[]
                        {
                            WorkTasks.UploadData,
                            WorkTasks.AppFullUpload,
                            WorkTasks.DownloadData,
                            WorkTasks.BaseLayerDownload,
                            WorkTasks.TempLayerUpload,
                        },
                        opOnSingleCvd,
                        ServerEventMajorCode.ASSIGN_BI_FAILED);
                }
                else
                {
                    currentValidCvds = validate.ValidateCvdsHasNoTasksInProgress(
                        cvds,
                        new[]
                    {
                        WorkTasks.UploadData,
                        WorkTasks.AppFullUpload,
                        WorkTasks.DownloadData,
                        WorkTasks.BaseLayerDownload,
                        WorkTasks.TempLayerUpload,
                    },
                        opOnSingleCvd,
                        ServerEventMajorCode.ASSIGN_BI_FAILED);
                    // The later checks pass the current survivor count as the expected count,
                    // whereas PerformAssignBiValidations passes the requested ID count.
                    currentValidCvds = validate.ValidateCvdsWithoutAutoSuspendedContainers(
                        currentValidCvds,
                        currentValidCvds.Count,
                        ServerEventMajorCode.ASSIGN_BI_FAILED);
                    currentValidCvds = validate.ValidateCvdDoesNotHaveProvisioningInProgress(
                        currentValidCvds,
                        currentValidCvds.Count,
                        ServerEventMajorCode.ASSIGN_BI_FAILED);
                }

                // When nothing is left, every requested ID is reported as failed, including ones
                // that only failed a single check.
                if (!currentValidCvds.Any())
                    ThrowOnFailCvds(validatedCvdIds.Select(id => id.ToString()).ToList(), ServerEventMajorCode.ASSIGN_BI_FAILED);

                // CVDs with a restore-user-data task in progress move from currentValidCvds into
                // blocked through the ref parameter.
                blocked = BlockAssignmentsForCvdsWithRestoreUserDataTaskInProgress(
                    blocked, ref currentValidCvds, ServerEventMajorCode.ASSIGN_BI_FAILED);

                // Adds every CVD that passed PerformAssignBiValidations but failed a later check.
                // For example, with cvds A, B, C and B failing the auto-suspended check, blocked
                // gains B; Union and Distinct keep duplicates out.
                blocked = blocked.Union(cvds.Except(currentValidCvds)).Distinct().ToList();

                // Each blocked CVD is wrapped with its own container and a null third argument,
                // and the store computes the assignment data it would have received.
                var cvdAssignmentInfos = blocked.Select(
                    x => new Stores.FullAssignmentData.CvdAssignmentInfo(x, x.Container, null)).ToList();
                IList<ICvdAssignmentData> updatedCvdAssignments = baseImagesStore.GetCvdAssignmentData(
                    session, cvdAssignmentInfos, newBaseImage, addedLayers, removedLayers);

                // Writes cancelled, obsolete assignment rows for the blocked CVDs under this task,
                // inside the same session as the reads.
                CreateBlockedAssignments(session, updatedCvdAssignments, task);
                // Test BI rules are cancelled only for CVDs that remain valid.
                managementStorageOperations.CancelTestBiRules(session, currentValidCvds);
            });

            validLayerGroup = layerGroup;
            validCvds = currentValidCvds;
            validBaseImage = newBaseImage;
            validAddedLayers = addedLayers;
            validRemovedLayers = removedLayers;

            // Verification runs after the storage update has finished, so the blocked assignments
            // are already written when it runs.
            VerifyAssignmentCompatibility(assignFlags, cvdPairs, newBaseImageIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, currentValidCvds);

            AssignmentDataV2 assignmentData = new AssignmentDataV2();

            IList<PvdId> currentValidIds = CvdListToCvdIdList(currentValidCvds);

            // List.Contains makes this filter scan currentValidIds once for each pair.
            assignmentData.cvdPairs = cvdPairs.Where(x => currentValidIds.Contains(x.PvdId)).ToList();
            // 0 means no new base image was requested.
            assignmentData.biid = newBaseImage == null ? 0 : newBaseImage.ID;
            assignmentData.addedLayers = addedLayers.Select(x => x.ID).ToList();
            assignmentData.removedLayers = removedLayers.Select(x => x.ID).ToList();
            if (layerGroupId != null)
            {
                assignmentData.layerGroup = layerGroupId.Id;
            }

            return assignmentData;
        }

        /// <summary>
        /// Migrate takes precedence over Provisioning, and any other request is checked as a plain
        /// layers assignment. Each check goes through assignmentCompatibilityVerifier.VerifyAction
        /// with ASSIGN_BI_FAILED.
        /// </summary>
        private void VerifyAssignmentCompatibility(
            AssignBiFlags assignFlags,
            IList<CvdIdDomainInfoPair> cvdPairs,
            ImageIdentifier newBaseImageIdentifier,
            IList<ImageIdentifier> addedLayerIdentifiers,
            IList<ImageIdentifier> removedLayerIdentifiers,
            IList<Pvd> currentValidCvds)
        {
            if (assignFlags.Migrate)
            {
                // The join follows the order of currentValidCvds and yields the matching request
                // pairs; a PvdId repeated in cvdPairs would yield that pair more than once.
                IList<CvdIdDomainInfoPair> validPairs = currentValidCvds.Join(
                    cvdPairs,
                    outer => outer.PvdId,
                    inner => inner.PvdId,
                    (x, y) => y)
                    .ToList();

                assignmentCompatibilityVerifier.VerifyAction(
                    () => verifier.ValidateMigration(validPairs, newBaseImageIdentifier, addedLayerIdentifiers, assignFlags.ApplyOnly),
                    ServerEventMajorCode.ASSIGN_BI_FAILED);
            }
            else if (assignFlags.Provisioning)
            {
                IList<Container> devices = currentValidCvds.Select(cvd => cvd.Container).ToList();
                // Only the first request pair's DomainInfo is used for all devices, and it is null
                // when no CVD remains valid.
                DomainInfo domainInfo = currentValidCvds.Count > 0 ? cvdPairs[0].DomainInfo : null;
                assignmentCompatibilityVerifier.VerifyAction(
                    () => verifier.ValidateDeviceProvisioning(devices.Select(x => x.ContainerId).ToList(), newBaseImageIdentifier, domainInfo),
                    ServerEventMajorCode.ASSIGN_BI_FAILED);
            }
            else
            {
                assignmentCompatibilityVerifier.VerifyAction(
                    () => verifier.ValidateLayersAssignment(currentValidCvds.Select(x => x.PvdId).ToList(), newBaseImageIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, assignFlags.DownloadOnly),
                    ServerEventMajorCode.ASSIGN_BI_FAILED);
            }
        }

        /// <summary>
        /// Output order follows currentValidIds. The dictionary indexer throws KeyNotFoundException
        /// when an ID has no entry in assignBiPairs.
        /// </summary>
        private static IList<DomainInfo> AssignmentDomainInfos(
            IDictionary<PvdId, DomainInfo> assignBiPairs,
            IEnumerable<PvdId> currentValidIds)
        {
            IList<DomainInfo> updatedDomainInfos = new List<DomainInfo>();
            foreach (var currentValidId in currentValidIds)
                updatedDomainInfos.Add(assignBiPairs[currentValidId]);

            return updatedDomainInfos;
        }

        /// <summary>
        /// The restore-user-data CVDs are found as the difference between the input and the
        /// survivors the validator returns. For example, with input A, B, C and survivors A, C, B
        /// is removed from validCvds and added to blocked.
        /// </summary>
        private IList<Pvd> BlockAssignmentsForCvdsWithRestoreUserDataTaskInProgress(IList<Pvd> blocked, ref IList<Pvd> validCvds, ServerEventMajorCode majorCode)
        {
            IEnumerable<Pvd> cvdsWithRestoreUserData = validCvds.Except(validate.ValidateCvdsDoNotHaveRestoreUserDataInProgress(
                  validCvds, validCvds.Count, majorCode)).ToList();
            validCvds = validCvds.Except(cvdsWithRestoreUserData).ToList();
            blocked = blocked.Union(cvdsWithRestoreUserData).ToList();
            return blocked;
        }

        /// <summary>
        /// DownloadOnly is checked first, then Migrate, Provisioning and the layer type. Without
        /// DownloadOnly, ApplyOnly is checked after Provisioning. For example, DownloadOnly with
        /// Migrate gives MigrateDownloadOnly, and ApplyOnly is ignored whenever DownloadOnly is
        /// set. baseImage is dereferenced only in the layer-type branches, so it may be null when
        /// Migrate or Provisioning decides the name.
        /// </summary>
        private static TaskName GetTaskName(BaseImage baseImage, AssignBiFlags assignFlags)
        {
            if (assignFlags.DownloadOnly)
            {
                if (assignFlags.Migrate)
                {
                    return TaskName.MigrateDownloadOnly;
                }

                if (assignFlags.Provisioning)
                {
                    return TaskName.DeviceProvisioningDownloadOnly;
                }

                if (!baseImage.LayerType.Equals(LayerType.Base))
                {
                    return TaskName.AppLayerDownloadOnly;
                }

                return TaskName.BaseImageDownloadOnly;
            }

            if (assignFlags.Migrate)
            {
                return TaskName.Migration;
            }

            if (assignFlags.Provisioning)
            {
                return TaskName.DeviceProvisioning;
            }

            if (assignFlags.ApplyOnly)
            {
                return TaskName.ApplyLayers;
            }

            if (!baseImage.LayerType.Equals(LayerType.Base))
            {
                return TaskName.AssignAppLayer;
            }

            return TaskName.AssignBaseImage;
        }

        private static List<PvdId> CvdListToCvdIdList(IEnumerable<Pvd> cvds)
        {
            return cvds.Select(cvd => cvd.PvdId).ToList();
        }

        /// <summary>
        /// Each blocked CVD gets one cancelled base-layer assignment for the given image, marked
        /// obsolete. A null sequence records nothing.
        /// </summary>
        private void CreateBlockedAssignments(
            NHibernate.ISession session,
            BaseImage baseImage,
            IEnumerable<Pvd> blockedCvds,
            Task task)
        {
            if (blockedCvds == null)
            {
                return;
            }

            foreach (Pvd cvd in blockedCvds)
            {
                var assignment = managementStorageOperations.CreateAssignment(session, cvd, baseImage, task, AssignmentStatus.Cancelled, AssignmentType.BaseLayer);
                assignment.Obsolete = true;
            }
        }

        /// <summary>
        /// For each CVD, records a base-layer row unless the base layer is passive, plus one
        /// AssignLayer row per effective added layer and one RemoveLayer row per effective removed
        /// layer. All rows are Cancelled and marked obsolete.
        /// </summary>
        private void CreateBlockedAssignments(NHibernate.ISession session, IEnumerable<ICvdAssignmentData> blockedCvdAssignments, Task task)
        {
            foreach (ICvdAssignmentData cvdAssignment in blockedCvdAssignments)
            {
                if (!cvdAssignment.PassiveBaseLayer)
                {
                    var assignment = managementStorageOperations.CreateAssignment(session, cvdAssignment.Cvd, cvdAssignment.DesiredBaseImage,
                        task, AssignmentStatus.Cancelled, AssignmentType.BaseLayer);
                    assignment.Obsolete = true;
                }

                foreach (var layer in cvdAssignment.EffectiveAddedLayers)
                {
                    var assignment = managementStorageOperations.CreateAssignment(session, cvdAssignment.Cvd, layer,
                        task, AssignmentStatus.Cancelled, AssignmentType.AssignLayer);
                    assignment.Obsolete = true;
                }

                foreach (var layer in cvdAssignment.EffectiveRemovedLayers)
                {
                    var assignment = managementStorageOperations.CreateAssignment(session, cvdAssignment.Cvd, layer,
                        task, AssignmentStatus.Cancelled, AssignmentType.RemoveLayer);
                    assignment.Obsolete = true;
                }
            }
        }

        /// <summary>
        /// Existence is checked against the requested IDs, and each later filter also gets the
        /// requested count. The restore-in-progress filter runs only for migrations.
        /// </summary>
        private IList<Pvd> PerformAssignBiValidations(bool isReference, IList<PvdId> cvdIds, IList<Pvd> cvds, bool migrate)
        {
            validate.ValidateCvdsExists(cvdIds, cvds, ServerEventMajorCode.ASSIGN_BI_FAILED);
            cvds = validate.ValidateCvdsAreNotArchive(cvds, cvdIds.Count, ServerEventMajorCode.ASSIGN_BI_FAILED);
            cvds = validate.ValidateCvdsOfType(cvds, isReference, cvdIds.Count, ServerEventMajorCode.ASSIGN_BI_FAILED);
            if (migrate)
                cvds = validate.ValidateCvdsDoNotHaveRestoreInProgress(cvds, cvdIds.Count, ServerEventMajorCode.ASSIGN_BI_FAILED);
            return cvds;
        }

        /// <summary>
        /// Returns an empty result when the CVD has no machine inventory. Otherwise it runs both
        /// the base image drive check and the CVD drive check.
        /// </summary>
        private DriveCompatibilityValidationResult GetDriveCompatibilityValidationResult(
            Pvd cvd,
            BaseImage baseImage,
            ContainerCharacteristics containerCharacteristics,
            ServerEventMajorCode majorCode)
        {
            var cvdMachineInventory = GetCvdMachineInventory(cvd, majorCode);
            var result = new DriveCompatibilityValidationResult();

            if (cvdMachineInventory == null)
            {
                return result;
            }

            Ralsalia.Management.Common.ValidationProblem biValidation = ValidateBiDrives(baseImage, containerCharacteristics, majorCode);
            var dv = ManagementEnvironment.GetDriveLetterValidator();
            Ralsalia.Management.Common.ValidationProblem cvdValidation = dv.ValidateByCvdDrives(cvd,
                cvdMachineInventory, containerCharacteristics);
            // A CVD drive problem wins over a base image problem; the base image problem is used
            // only when the CVD check returns null.
            result.ValidationProblem = cvdValidation ?? biValidation;

            // Source and target drive details are filled in only for an invalid result. Target
            // drives stay unset when the container characteristics carry no machine inventory.
            if (!result.Valid)
            {
                result.SourceByteCount = cvd.PvdByteCount;
                result.SourceDrives = dv.GetOnlyBackedUpDrives(
                    cvd.PvdDriveLetters, cvdMachineInventory.FixedDrives);
                if (containerCharacteristics.MachineInventory != null)
                {
                    result.TargetDrives = containerCharacteristics.MachineInventory.FixedDrives;
                }
            }

            return result;
        }

        /// <summary>
        /// A null base image yields no problem. A ManagementServerFaultCode fault while reading the
        /// image inventory is turned into a CannotReadBiInventory problem instead of propagating.
        /// </summary>
        private Ralsalia.Management.Common.ValidationProblem ValidateBiDrives(
            BaseImage baseImage, ContainerCharacteristics containerCharacteristics, ServerEventMajorCode majorCode)
        {
            try
            {
                if (baseImage == null)
                {
                    return null;
                }
                var biMachineInventory = GetBiMachineInventory(
                    baseImage.GetImageIdentifier(), majorCode);

                var dv = ManagementEnvironment.GetDriveLetterValidator();
                Ralsalia.Management.Common.ValidationProblem biValidation = dv.ValidateByBiDrives(
                    baseImage, biMachineInventory, containerCharacteristics);
                return biValidation;
            }
            catch (System.ServiceModel.FaultException<ManagementServerFaultCode> e)
            {
                logger.DebugFormat("Cannot read base image inventory", e);
                return new Ralsalia.Management.Common.ValidationProblem()
                {
                    Code = ValidationProblemCode.CannotReadBiInventory,
                    ErrorKey = "CannotReadBiInventory"
                };
            }
        }

        /// <summary>
        /// The enable flag takes precedence over the message key. A value of exactly "off"
        /// (case-sensitive Equals) deletes the stored message before the sync, and either key
        /// present triggers a sync.
        /// </summary>
        private void HandleGatewayLogonMessageChange(Dictionary<string, string> configParams)
        {
            string unused;

            if (configParams.TryGetValue("enableGatewayCustomizeLogonMessage", out unused))
            {
                if (unused.Equals("off"))
                {
                    storage.RunUpdate(s => commonStorageOperations.RemoveConfigParam(s, "gatewayAuthenticationMessage"));
                }
                taskCreator.SyncGatewayLogonMessage();
            }
            else if (configParams.TryGetValue("gatewayAuthenticationMessage", out unused))
            {
                // Communicate to the clients
                taskCreator.SyncGatewayLogonMessage();
            }
        }

        /// <summary>
        /// Every submitted pair except reportServerUrl is stored in one update. The refresh
        /// broadcast goes out only after that update returns.
        /// </summary>
        private void UpdateConfigInDb(Dictionary<string, string> configParams)
        {
            storage.RunUpdate(session =>
            {
                foreach (var pair in configParams)
                {
                    if (!pair.Key.Equals("reportServerUrl"))
                    {
                        managementStorageOperations.SetConfigParam(session, pair.Key, pair.Value);
                    }
                }
            });
            ManagementEnvironment.CreateServerRefresher().BroadcastRefreshMessage();
        }

        /// <summary>
        /// Changes the root log level in memory only when rootLogLevel is present.
        /// </summary>
        private void HandleLogLevelChange(Dictionary<string, string> configParams)
        {
            string logLevel;
            if (!configParams.TryGetValue("rootLogLevel", out logLevel))
            {
                return;
            }
            LogAdapter.SetLogLevelInMemory(logLevel);
        }

        /// <summary>
        /// bool.Parse accepts only "true" or "false" in any letter case and throws FormatException
        /// on any other value.
        /// </summary>
        private void HandleCvdAutoCreateChange(IDictionary<string, string> configParams)
        {
            string cvdAutoCreationEnabled;
            if (!configParams.TryGetValue("enableCvdAutoCreation", out cvdAutoCreationEnabled))
            {
                return;
            }

            // Enabling moves PendingAssignment devices to PendingAuthentication. Disabling moves
            // both PendingAuthentication and PendingProvisioning devices to PendingAssignment, in
            // two separate updates.
            if (bool.Parse(cvdAutoCreationEnabled))
            {
                // Moving all WaitingForServer clients to pending auth
                logger.DebugFormat("Updating pending devices to PENDING AUTHENTICATION");
                storage.RunUpdate(session =>
                commonStorageOperations.SwapPendingState(session,
                PendingState.PendingAssignment, PendingState.PendingAuthentication));
            }
            else
            {
                // Moving all PendingAuth clients to WaitingForServer
                logger.DebugFormat("Updating pending devices to PENDING ASSIGNMENT");
                storage.RunUpdate(session => commonStorageOperations.SwapPendingState(
                    session, PendingState.PendingAuthentication, PendingState.PendingAssignment));

                // Moving all PendingProvisioning clients to WaitingForServer
                storage.RunUpdate(session => commonStorageOperations.SwapPendingState(
                    session, PendingState.PendingProvisioning, PendingState.PendingAssignment));
            }
        }

        /// <summary>
        /// If any of these nine throttling keys is present, every connected container gets a
        /// wake-up message.
        /// </summary>
        private void HandleThrottlingChange(IDictionary<string, string> configParams)
        {
            string[] throttlingChangeParams = new string[]
            {
                "netThrottlingEnabled",
                "netThrottlingProbePeriod",
                "netThrottlingBaseProbePeriod",
                "netThrottlingMinLatencySpike",
                "netThrottlingMaxLatencySpike",
                "netThrottlingLanRtt",
                "netThrottlingLanBandwidth",
                "netThrottlingIncreaseRate",
                "netThrottlingDecreaseRate"
            };

            if (!throttlingChangeParams.Any(configParams.ContainsKey))
            {
                return;
            }

            // The connected containers are read in their own update before the batched send.
            IList<Container> containers
                  = storage.RunUpdate(s => commonStorageOperations
                      .ListConnectedContainers(s).List<Container>());

            // Batch the notification process
            storage.RunBatchUpdate(s => taskCreator.SendContainerMessage(containers, MessageType.WakeupDevice),
                containers.Count);
        }
    }
}
