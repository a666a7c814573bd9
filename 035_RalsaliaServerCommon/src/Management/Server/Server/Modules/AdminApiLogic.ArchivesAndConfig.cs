/*
 * Admin API operations on CVDs, base images, devices and server configuration, each reached
 * through `storage.RunQuery`/`RunUpdate` sessions and the storage-operation helpers. Report
 * methods first gather the CVD ids, including those of any collections passed in, and fix a UTC
 * timestamp. They then let a reporter write into a stream that `StreamToByteArray` turns into the
 * returned bytes. The revert path checks the CVD, validates drive and assignment compatibility
 * against the chosen archive, and only then creates a task, queues the work and records the queue
 * id on the task. `SetConfigParams` validates, adjusts derived values, writes to the database and
 * then runs per-setting change handlers in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Management.Common;
using System.Collections.Concurrent;
using System.ServiceModel;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public partial class AdminApiLogic : IAdminApiLogic
    {
        /// <summary>
        /// Builds the program-file inventory report for the given CVDs plus every CVD of the listed
        /// collections. `cvdIds` is copied into a new list, so it must not be null, while
        /// `collectionIds` may be null. A CVD that is both listed and in a collection appears twice
        /// in the merged list.
        /// </summary>
        public byte[] CvdProgramFileInventoryReport(IList<PvdId> cvdIds, IList<CollectionId> collectionIds)
        {
            var allCvdsIds = new List<PvdId>(cvdIds);
            if (collectionIds != null)
            {
                // Resolves the collections to their CVDs inside one storage session, and only
                // their `PvdId`s are kept.
                var cvds = storage.RunUpdate(session => collectionStorageOperations.GetCollectionCvds(session, collectionIds));
                allCvdsIds.AddRange(cvds.Select(cvd => cvd.PvdId));
            }

            // Taken once in UTC and passed to the reporter, so the whole report carries a single
            // timestamp.
            var dateTime = DateTime.UtcNow;

            var reporter = new ProgramListInventory(serverCommonEnvironment, GetUserName(), dateTime, storage);

            // The reporter writes into the stream that `StreamToByteArray` supplies, and that
            // helper's byte array is what the caller receives.
            return StreamToByteArray(stream => reporter.Run(allCvdsIds, stream));
        }

        /// <summary>
        /// Dry-run diff of program files for CVDs (direct and via collections) if the base image
        /// and app layers were changed as given. `enforce` and `mCleanup` only select the
        /// enforcement status shown in the report.
        /// </summary>
        public byte[] ProgramFileCvdDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers,
            IList<PvdId> cvdIds, IList<CollectionId> collectionIds, bool enforce, bool mCleanup, bool plain)
        {
            var allCvdsIds = new List<PvdId>(cvdIds);
            if (collectionIds != null)
            {
                var cvds = storage.RunUpdate(session => collectionStorageOperations.GetCollectionCvds(session, collectionIds));
                allCvdsIds.AddRange(cvds.Select(cvd => cvd.PvdId));
            }

            var dateTime = DateTime.UtcNow;

            // `mCleanup` counts only when `enforce` is true: enforce=true, mCleanup=true gives
            // EnforcedWithMcleanup; enforce=true, mCleanup=false gives Enforced; enforce=false
            // gives NotEnforced whatever `mCleanup` is.
            var enforceStatus = enforce ? (mCleanup ? EnforceStatus.EnforcedWithMcleanup : EnforceStatus.Enforced) : EnforceStatus.NotEnforced;
            var reporter = new ProgramListDryRun(null, GetUserName(), biId, addedAppLayers, removedAppLayers, allCvdsIds, null, null, dateTime, enforceStatus);

            // A `DummyQueueStatus` is passed as the queue status, and `plain` is forwarded to
            // choose the report form.
            return StreamToByteArray(fileStream => reporter.CreateReport(fileStream, new DummyQueueStatus(), plain));
        }

        /// <summary>
        /// Same dry run aimed at devices: the CVD list is null, the device list is filled, and the
        /// status is fixed to NotEnforced.
        /// </summary>
        public byte[] ProgramFileDeviceDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers,
            IList<ContainerId> deviceIds)
        {
            var dateTime = DateTime.UtcNow;

            var reporter = new ProgramListDryRun(null, GetUserName(), biId, addedAppLayers, removedAppLayers, null, deviceIds,
                null, dateTime, EnforceStatus.NotEnforced);

            // Uses the `CreateReport` overload without the `plain` flag.
            return StreamToByteArray(fileStream => reporter.CreateReport(fileStream, new DummyQueueStatus()));
        }

        /// <summary>
        /// Both base-image diff entry points delegate to `InternalProgramFileBiDiff`, differing
        /// only in the `plain` flag (false here, true below).
        /// </summary>
        public byte[] ProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds)
        {
            return InternalProgramFileBiDiff(biId, biIds, false);
        }

        public byte[] PlainProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds)
        {
            return InternalProgramFileBiDiff(biId, biIds, true);
        }

        /// <summary>
        /// Lists a CVD's archived versions with extended details, or returns null when the CVD is
        /// not found.
        /// </summary>
        public IList<ExtendedArchiveInfo> GetCvdArchives(PvdId pvdId)
        {
            var pvds = storage.RunQuery(s => managementStorageOperations.GetCvdsWithContainersAndVolumes(s, new List<PvdId>(){pvdId}));
            if (pvds.Count == 0)
                return null;
            // Only one id was requested, so the first result carries the volume to mount.
            var volume = pvds[0].Volume;

            // The dedup file system of the CVD's volume is mounted, a machine file system is built
            // over it, and its archived versions are enriched. Disk failures are handled by
            // `WrapDiskOperation` with REVERT_FAILED and the volume.
            return WrapDiskOperation(() =>
                {
                    var dfs = ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(volume);
                    var machineFs = CvdAccessor.CreateMachineFileSystem(serverCommonEnvironment,
                                                                        pvdId, volume, dfs, null);

                    var fetcher = new ExtendedArchiveInfoFetcher(serverCommonEnvironment);
                    return fetcher.GetExtendedInfo(machineFs.GetArchivedVersions(), machineFs);
                },
                ServerEventMajorCode.REVERT_FAILED,
                volume);
        }

        /// <summary>
        /// Starts a revert of a CVD to an archive and returns the created task once the work is
        /// queued.
        /// </summary>
        public Task RevertCvd(PvdId pvdId, ExtendedArchiveInfo archiveInfo, DomainInfo domainInfo, bool systemOnly)
        {
            var pvd = storage.RunQuery(s => commonStorageOperations.GetCvdWithContainer(s, pvdId));
            // These checks run before `pvd.Container` is read below: existence, not a reference
            // CVD, and no other task running on the CVD, each failing with REVERT_FAILED.
            validate.ValidateCvdNotNull(pvdId, pvd, ServerEventMajorCode.REVERT_FAILED);
            validate.ValidateCvdIsNotReference(pvd, ServerEventMajorCode.REVERT_FAILED);
            taskMonitor.VerifyNoTasksInProgress(pvdId, ServerEventMajorCode.REVERT_FAILED);

            var containerId = pvd.Container.ContainerId;

            // Full drive and assignment compatibility check against the archive. The result is
            // judged with `systemOnly` taken into account before any task exists.
            var archiveValidationResult = ValidateRevert(archiveInfo, containerId, domainInfo, systemOnly);
            validate.ValidateRevertValidationResult(archiveValidationResult, systemOnly, ServerEventMajorCode.REVERT_FAILED);

            // Called before the task is created, so an exception here leaves no task behind.
            SetOfflineDomainJoinFlag(domainInfo, archiveInfo.OsVersion);

            var task = taskMonitor.CreateTask(elementNameUtil.CvdDetails(pvdId, pvd), TaskName.RevertCvd);

            // The queued work item gets the task, so the task and the work share one id trail.
            var workQueueId = taskCreator.RevertCvd(pvdId, archiveInfo, task, domainInfo, systemOnly);

            // The work queue id is only known after queuing, so it is written onto the task in a
            // separate update.
            storage.RunUpdate(session => commonStorageOperations.UpdateTaskWorkQueueId(session, task.TaskId, workQueueId));
            return task;
        }

        public DesktopPolicy GetFactoryPolicyContent()
        {
            return policiesStore.GetFactoryPolicyContent();
        }

        /// <summary>
        /// Loads the device with its CVD, volume and objects in one query, then delegates to the
        /// three-argument overload inside the same session.
        /// </summary>
        public AssignmentAndDriveCompatibilityValidationResult ValidateRestore(ContainerId containerId)
        {
            return storage.RunQuery(s=>
                                        {
                                            var device = managementStorageOperations.GetContainerWithCvdAndVolumeAndObjects(s, containerId);
                                            var cvd = device.Pvd;
                                            var containerCharacteristics = device.Characteristics;

                                            return ValidateRestore(device, cvd, containerCharacteristics);
                                                 });
        }

        /// <summary>
        /// Checks whether a reference CVD built from the base image fits the device's drives and
        /// assignments. The base image inventory is read before the storage session opens.
        /// </summary>
        public AssignmentAndDriveCompatibilityValidationResult ValidateCreateReferenceCvdFromBi(ContainerId containerId, ImageIdentifier baseImageIdentifier)
        {
            var baseImageMachineInventory = GetBiMachineInventory(baseImageIdentifier, ServerEventMajorCode.CREATE_CVD_FROM_BI_FAILED);

            return storage.RunQuery(s=>
                                        {
                                            var baseImage = commonStorageOperations.GetBaseImageByBiIdentifier(s, baseImageIdentifier, false);
                                            var device = commonStorageOperations.GetContainerWithObjects(s, containerId);
                                            var containerCharacteristics = device.Characteristics;

                                            var driveValidation = ManagementEnvironment.GetDriveLetterValidator();

                                            // Source and target drive details are filled only when
                                            // the drive check fails, so the caller gets them for
                                            // display just in that case.
                                            var driveCompatibilityValidationResult = new DriveCompatibilityValidationResult();
                                            driveCompatibilityValidationResult.ValidationProblem = driveValidation.ValidateByBiDrives(baseImage, baseImageMachineInventory, containerCharacteristics);
                                            if (!driveCompatibilityValidationResult.Valid)
                                            {
                                                DriveInformation[] driveInfs = null;
                                                // Without a base image inventory, `SourceDrives`
                                                // stays null; the byte count is still set.
                                                if (baseImageMachineInventory != null)
                                                {
                                                    driveInfs = driveValidation.GetOnlyBackedUpDrives(baseImage.BiDriveLetters, baseImageMachineInventory.FixedDrives);
                                                }
                                                driveCompatibilityValidationResult.SourceByteCount = baseImage.ByteCount;
                                                driveCompatibilityValidationResult.SourceDrives = driveInfs;
                                                if (containerCharacteristics.MachineInventory != null)
                                                {
                                                    driveCompatibilityValidationResult.TargetDrives = containerCharacteristics.MachineInventory.FixedDrives;
                                                }
                                            }

                                            // The assignment check runs whether or not the drive
                                            // check passed, and both results are returned
                                            // together.
                                            var assignmentValidationResult = this.assignmentCompatibilityVerifier.ValidateCreateReferenceCvdFromBi(baseImage, device);

                                            return new AssignmentAndDriveCompatibilityValidationResult()
                                                   {
                                                       DriveCompatibilityValidationResult = driveCompatibilityValidationResult,
                                                       AssignmentCompatibilityValidationResult = assignmentValidationResult
                                                   };
                                        });
        }

        /// <summary>
        /// Counts the CVDs built on the base image with this numeric id; the image is loaded and
        /// counted within one session.
        /// </summary>
        public int CountBaseImagePvds(int baseImageId)
        {
            return storage.RunQuery(
                session =>
                {
                    var baseImage = commonStorageOperations.GetBaseImage(session, baseImageId);
        
                    return managementStorageOperations.CountBiCvds(session, baseImage);
                });
        }

        public IList<BaseImageWithCvdCount> GetBiVersionsByName(string name)
        {
            return storage.RunQuery(
                s => managementStorageOperations.GetBaseImageWithCvdCountByName(s, name));
        }

        /// <summary>
        /// Removes the CVD from `removeFrom` and adds it to `addTo` in a single session, returning
        /// the storage operation's result.
        /// </summary>
        public bool ChangeCollections(PvdId pvdId, IList<CollectionId> removeFrom, IList<CollectionId> addTo)
        {
            return storage.RunQuery(s=>managementStorageOperations.ChangeCollections(s, pvdId, removeFrom, addTo));
        }

        /// <summary>
        /// Cancels pending layer assignments for the CVDs, all inside one update session. Each
        /// validator narrows the list: existing CVDs, then non-archive ones, then those with a
        /// pending base image, then the final filter. Each validator also gets the originally
        /// requested count.
        /// </summary>
        public void CancelPendingLayers(IList<PvdId> pvdIdList)
        {
            storage.RunUpdate(s =>
                                  {
                                      var pvds = managementStorageOperations.GetCvdsWithContainersAndBIs(s, pvdIdList);
                                      validate.ValidateCvdsExists(pvdIdList, pvds, ServerEventMajorCode.CANCEL_LAYER_ASSIGNMENT_FAILED);
                                      pvds = validate.ValidateCvdsAreNotArchive(pvds, pvdIdList.Count, ServerEventMajorCode.CANCEL_LAYER_ASSIGNMENT_FAILED);
                                      var pendingLayersPvds = validate.ValidateCvdsWithPendingBaseImage(pvds, pvdIdList.Count(), ServerEventMajorCode.CANCEL_LAYER_ASSIGNMENT_FAILED);
                                      var autoSuspendedPvds = validate.ValidateCvdsWithoutAutoSuspendedContainers(pendingLayersPvds, pvdIdList.Count, ServerEventMajorCode.CANCEL_LAYER_ASSIGNMENT_FAILED);

                                      // A null list from the last validator ends the call with
                                      // nothing changed.
                                      if (autoSuspendedPvds == null)
                                          return;

                                      // Distinct pending base images of the remaining CVDs; only
                                      // the dictionary keys are used, to stop their caching.
                                      var compoundPendingBis = GetUniquePendingBIs(autoSuspendedPvds);

                                      // Caching and download of the pending images are cancelled,
                                      // and so are previous assignments and test-image rules,
                                      // before the pending layers are removed below.
                                      baseImagesStore.CancelBiCaching(compoundPendingBis.Keys);
                                      commonStorageOperations.CancelAllPreviousAssignments(s, autoSuspendedPvds);
                                      managementStorageOperations.CancelTestBiRules(s, autoSuspendedPvds);
                                      baseImagesStore.CancelBiDownload(s, autoSuspendedPvds);

                                      IList<PvdId> cvdsToDelete = new List<PvdId>();

                                      // Pending layers are removed from every remaining CVD. Those
                                      // whose action flags mark device provisioning are also
                                      // collected for deletion.
                                      foreach(var pvd in autoSuspendedPvds)
                                      {
                                          if(ActionFlagsUtility.IsDeviceProvisioning(pvd.ActionFlags))
                                          {
                                              cvdsToDelete.Add(pvd.PvdId);
                                          }

                                          commonStorageOperations.RemovePendingLayers(s, pvd);
                                      }

                                      // Deletion runs once, after the loop, and only when at least
                                      // one provisioning CVD was found.
                                      if(cvdsToDelete.Count > 0)
                                      {
                                          cvdStore.TaskLessRemoveCvds(cvdsToDelete);
                                      }
                                  });
        }

        /// <summary>
        /// Paging and lookup of assignments are each a single read-only storage call.
        /// </summary>
        public IQueryPage<Assignment> NextAssignments(PageProperties pageProperties)
        {
            return storage.RunQuery(session => pagingStorageOperations.NextAssignments(session, pageProperties));
        }
        
        public IQueryPage<Assignment> NextCollectionAssignments(PageProperties pageProperties, int collectionId)
        {
            return storage.RunQuery(session => pagingStorageOperations.NextCollectionAssignments(session, pageProperties, collectionId));
        }

        public IQueryPage<Assignment> GetAssignmentsPageOf(PageProperties pageProperties, long id)
        {
            return storage.RunQuery(session => pagingStorageOperations.GetAssignmentsPageOf(session, pageProperties, id));
        }

        public IQueryResult<Assignment> GetAssignments(IList<long> assignmentIds)
        {
            return storage.RunQuery(session => pagingStorageOperations.GetAssignments(session, assignmentIds));
        }

        /// <summary>
        /// Validates restoring an archive onto a device. The device must exist (REVERT_FAILED
        /// otherwise). Drive letters are compared between the archive's machine inventory and the
        /// device's characteristics.
        /// </summary>
        public AssignmentAndDriveCompatibilityValidationResult ValidateRevert(ExtendedArchiveInfo archiveInfo, ContainerId containerId, DomainInfo domainInfo, bool systemOnly)
        {
            return storage.RunQuery(s =>
                                        {
                                            var container = managementStorageOperations.GetContainerWithCvdAndVolumeAndObjects(s, containerId);
                                            validate.DeviceExists(container, containerId, ServerEventMajorCode.REVERT_FAILED);
                                            var cvd = container.Pvd;

                                            var driveCompatibilityValidationResult = new DriveCompatibilityValidationResult();
                                            var cvdCharacteristics = container.Characteristics;
                                            var archiveInventory = GetCvdMachineInventory(cvd, archiveInfo, ServerEventMajorCode.REVERT_FAILED);
                                            var driveValidation = ManagementEnvironment.GetDriveLetterValidator();
                                            driveCompatibilityValidationResult.ValidationProblem =
                                                driveValidation.ValidateByCvdDrives(cvd, archiveInventory, cvdCharacteristics);

                                            if (!driveCompatibilityValidationResult.Valid)
                                            {
                                                DriveInformation[] driveInfs = null;
                                                if(archiveInventory != null)
                                                {
                                                    driveInfs = driveValidation.GetOnlyBackedUpDrives(cvd.PvdDriveLetters, archiveInventory.FixedDrives);
                                                }
                                                // The archive's size, not the CVD's current size, is
                                                // reported as the source byte count.
                                                driveCompatibilityValidationResult.SourceByteCount = archiveInfo.Size;
                                                driveCompatibilityValidationResult.SourceDrives = driveInfs;
                                                if (cvdCharacteristics.MachineInventory != null)
                                                {
                                                    driveCompatibilityValidationResult.TargetDrives = cvdCharacteristics.MachineInventory.FixedDrives;
                                                }
                                            }

                                            // Certificate problems are reported with
                                            // COMPATIBILITY_VALIDATION_FAILED, unlike the other
                                            // failures here, which use REVERT_FAILED.
                                            var containerCertificatesBundle = GetCertificatesBundle(cvd, archiveInfo, ServerEventMajorCode.COMPATIBILITY_VALIDATION_FAILED);

                                            // The CVD state stored in the archive is read through
                                            // an archive opener. That rolled-back CVD, not the
                                            // current one, is what the assignment verifier checks
                                            // against the container; the final `true` argument is
                                            // passed unchanged.
                                            var RolledBackPvd = GetArchivedPvd(GetArchiveOpener(archiveInfo, cvd.PvdId, ServerEventMajorCode.REVERT_FAILED), archiveInfo);

                                            var assignmentValidationResult = this.assignmentCompatibilityVerifier.ValidateRestore(RolledBackPvd, container, domainInfo, systemOnly, containerCertificatesBundle, true);

                                            return new AssignmentAndDriveCompatibilityValidationResult()
                                                   {
                                                       DriveCompatibilityValidationResult = driveCompatibilityValidationResult,
                                                       AssignmentCompatibilityValidationResult = assignmentValidationResult
                                                   };
                                        });
        }

        /// <summary>
        /// Delegates to `validation`, passing `pvdId` before `containerId`, the reverse of this
        /// method's parameter order.
        /// </summary>
        public AssignmentAndDriveCompatibilityValidationResult ValidateRebase(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo)
        {
            return validation.ValidateRebase(pvdId, containerId, biIdentifier, addedAppLayers, removedAppLayers, domainInfo);
        }
        /// <summary>
        /// Rebase check that keeps the current base image. `pvd` and `container` are filled from
        /// inside the query closure for use after the session.
        /// </summary>
        public AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo)
        {
            Pvd pvd = null;
            Container container = null;
            var containerCharacteristics = storage.RunQuery(s =>
            {
                var pvds = managementStorageOperations.GetCvdsWithContainersAndVolumesAndBIsAndObjects(s, new List<PvdId>() { pvdId });
                // When no CVD matches, the query returns null characteristics, and `pvd` and
                // `container` keep their null values.
                if (pvds.Count == 0)
                    return null;
                container = commonStorageOperations.GetContainerWithObjects(s, containerId);
                pvd = pvds[0];
                return container.Characteristics;
            });

            // Certificate, drive and assignment checks run after the session closes, using the
            // loaded objects. The drive check gets a null inventory.
            var containerCertificatesBundle = GetCertificatesBundle(pvd, ServerEventMajorCode.COMPATIBILITY_VALIDATION_FAILED);

            return new AssignmentAndDriveCompatibilityValidationResult()
            {
                DriveCompatibilityValidationResult =
                    GetDriveCompatibilityValidationResult(pvd, null, containerCharacteristics,
                                                          ServerEventMajorCode.COMPATIBILITY_VALIDATION_FAILED),
                AssignmentCompatibilityValidationResult =
                    this.assignmentCompatibilityVerifier.ValidateBiLessRebase(pvd, container, domainInfo,
                                                                              containerCertificatesBundle)
            };
        }

        /// <summary>
        /// Returns null when the container does not exist; otherwise the verifier's check of
        /// capturing a layer of this type.
        /// </summary>
        public AssignmentCompatibilityValidationResult ValidateCaptureLayer(ContainerId containerId, LayerType layerType)
        {
            return storage.RunQuery(s =>
            {
                var container = commonStorageOperations.GetContainerWithObjects(s, containerId);
                if (container == null)
                    return null;
                return this.assignmentCompatibilityVerifier.ValidateCaptureLayer(container, layerType);
            });
        }

        /// <summary>
        /// Delegates to `validation.ValidateUserDataRestore` with the CVD, container and domain
        /// info.
        /// </summary>
        public AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebaseUOnly(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo)
        {
            return validation.ValidateUserDataRestore(pvdId, containerId, domainInfo);
        }

        public string GetConfigParam(string key)
        {
            return storage.RunQuery(session => this.managementStorageOperations.GetConfigParam(session, key));
        }

        public Dictionary<string, string> GetConfigParams()
        {
            return storage.RunQuery(session => this.managementStorageOperations.GetConfigParams(session));
        }

        /// <summary>
        /// A null or empty group returns all parameters. An unknown group returns an empty
        /// dictionary. A known group reads each listed parameter one by one within a `RunQueries`
        /// session.
        /// </summary>
        public Dictionary<string, string> GetConfigParamsByGroup(string group)
        {
            if (String.IsNullOrEmpty(group))
            {
                return GetConfigParams();
            }

            var configurationGroup = ConfigParameter.ConfigurationGroup;
            var configValue = new Dictionary<string, string>();

            if (configurationGroup.ContainsKey(group))
            {
                storage.RunQueries(session =>
                                       {
                                           var groups = configurationGroup[group];
                                           foreach (var groupParameter in groups)
                                           {
                                               // `Dictionary.Add` throws if a group lists the same
                                               // parameter name twice.
                                               configValue.Add(groupParameter, managementStorageOperations.GetConfigParam(session, groupParameter));
                                           }
                                       });
            }

            return configValue;
        }

        /// <summary>
        /// Applies configuration changes. The current database values are read first so the
        /// validator can compare old and new. The returned problems are passed back to the caller
        /// and do not stop the update.
        /// </summary>
        public IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams)
        {
            var dbConfigs = GetConfigParams();

            var problems = ManagementEnvironment.CreateConfigurationValidation().ValidateConfigParams(configParams, dbConfigs);

            // Runs before the database write because it may add `maxSis2FileSizeThreshold` to
            // `configParams`, so the raised maximum is stored in the same update.
            HandleSis2ThresholdChange(configParams);

            UpdateConfigInDb(configParams);

            // These handlers run after the write, each reacting to the keys it finds in
            // `configParams`, in this order.
            HandleLogLevelChange(configParams);

            HandleCvdAutoCreateChange(configParams);

            HandleThrottlingChange(configParams);

            HandleBrFallbackChange(configParams);

            HandleReportConfigChange(configParams);

            HandleGatewayLogonMessageChange(configParams);

            return problems;
        }

        /// <summary>
        /// Raises the stored maximum when the new threshold exceeds it. Example: stored max "500",
        /// new value "800": 500 &lt; 800, so max "800" is added. A missing max counts as 0, so any
        /// positive new value raises it. `Int64.Parse` throws on non-numeric text, and `Add` throws
        /// if the caller already supplied `maxSis2FileSizeThreshold`.
        /// </summary>
        private void HandleSis2ThresholdChange(Dictionary<string, string> configParams)
        {
            if (configParams.ContainsKey("sis2FileSizeThreshold"))
            {
                var maxVal = GetConfigParam("maxSis2FileSizeThreshold");
                var maxValLong = (maxVal == null) ? 0 : Int64.Parse(maxVal);
                var newVal = configParams["sis2FileSizeThreshold"];
                if (maxValLong < Int64.Parse(newVal))
                {
                    configParams.Add("maxSis2FileSizeThreshold", newVal);
                }
            }
        }

        public void HandleReportTemplateChange()
        {
            // Reloads the report templates store from the server environment.
            serverCommonEnvironment.GetTemplateReportStore().RefreshReportTemplatesStore();
        }

        /// <summary>
        /// Stores the branch reflector settings on the device. A message is queued only when the
        /// device is connected to a server, addressed to that server's id with the device id as
        /// payload.
        /// </summary>
        public void ConfigureBranchReflector(ContainerId containerId, int maxConnections, int cacheSizeInGb, String[] subnets, String cacheDrive)
        {
            var container = storage.RunUpdate(s => commonStorageOperations.ConfigureBranchReflector(s, containerId, maxConnections, cacheSizeInGb, subnets, cacheDrive));
            if(DeviceUtils.IsConnectedToServer(container))
            {
                messageQueue.EnqueueMessage(MessageType.ConfigureBranchReflector, container.ServerID.Value, containerId.ToString());
            }
        }

        /// <summary>
        /// Server and gateway server listings are paged read-only queries.
        /// </summary>
        public IQueryPage<ServerNode> NextServers(PageProperties pageProperties)
        {
            return storage.RunQuery(s => pagingStorageOperations.NextServers(s, pageProperties));
        }

        public IQueryPage<GatewayServerNode> NextGatewayServers(PageProperties pageProperties)
        {
            return storage.RunQuery(s => pagingStorageOperations.NextGatewayServers(s, pageProperties));
        }
    }
}
