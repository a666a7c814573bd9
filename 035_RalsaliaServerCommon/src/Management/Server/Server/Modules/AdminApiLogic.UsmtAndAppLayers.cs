/*
 * Admin API operations covering CVD user bindings, USMT package import and lookup, base image
 * license keys, provisioning validation, forced uploads, app layer status, CVD timelines, quick
 * search and app layer capture. Most methods open a database session by passing a lambda to
 * storage.RunQuery or storage.RunUpdate and delegate the real work to storage operations, stores
 * and validators held in fields of the class. USMT import is a session of calls: UsmtStartImport,
 * then UsmtOpenFile and UsmtTransferFileData per file, ending with UsmtFinishImport or
 * UsmtCancelImport. Each of these goes through WrapDiskOperation against the service files volume,
 * so any failure is reported under USMT_IMPORT_FAILED.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Text.RegularExpressions;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Database.DataTypes;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public partial class AdminApiLogic:IAdminApiLogic
    {
        /// <summary>
        /// Binds a web access user to a CVD. The account name is resolved to a SID string, and the
        /// binding and SID are stored together in one update.
        /// </summary>
        public void UpdateCvdUser(PvdId cvdId, CvdUserBinding updatedBinding)
        {
            if (string.IsNullOrEmpty(updatedBinding.WebAccessUser))
            {
                // An empty or null WebAccessUser skips the directory lookup entirely and stores
                // the binding with a null SID.
                storage.RunUpdate(s => commonStorageOperations.UpdateCvdUserBinding(s, cvdId, updatedBinding, null));
                return;
            }
            SecurityIdentifier sid;
            try
            {
                // The lookup result is passed through the SecurityIdentifier constructor, so a
                // value that is not a valid SID also fails here and reaches the general catch.
                sid = new SecurityIdentifier(serverCommonEnvironment.AdUserAuthenticator.GetUserSid(updatedBinding.WebAccessUser));
            }
            catch (MultipleMatchesException e)
            {
                // This catch must come before the general Exception catch, or an ambiguous name
                // would be reported as a failed validation instead of MULTIPLE_USERS_MATCH.
                logger.Error("Failed updating CVD user", e);
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.ManagementServerError, ServerEventMinorCode.MULTIPLE_USERS_MATCH));
            }
            catch (Exception e)
            {
                // Fatal exceptions are rethrown unchanged so they are not turned into a management
                // fault.
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw;
                logger.Error("Failed updating CVD user", e);
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.ManagementServerError, ServerEventMinorCode.WIN32_FAILED_TO_VALIDATE_USER));
            }
            if (sid == null)
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.ManagementServerError, ServerEventMinorCode.NO_USER_MATCHES));

            // The SID is persisted in its string form (S-1-...), not as the account name.
            storage.RunUpdate(s => commonStorageOperations.UpdateCvdUserBinding(s, cvdId, updatedBinding, sid.ToString()));
        }
        /// <summary>
        /// Opens a USMT import session and returns the int the other Usmt* calls take as sessionId.
        /// It refuses to start while a MoveServiceFilesTask is recorded, because both work on the
        /// service files volume.
        /// </summary>
        public int UsmtStartImport()
        {
            var tasks = ManagementEnvironment.Storage.RunQuery(s => commonStorageOperations.GetTasks(s, new short[] { (short)WorkTasks.MoveServiceFilesTask }));
            validate.MoveServiceFilesTaskDoesNotExist(tasks, ServerEventMajorCode.USMT_IMPORT_FAILED);

            return WrapDiskOperation(() => usmtStore.StartImport(), ServerEventMajorCode.USMT_IMPORT_FAILED, serverCommonEnvironment.ServiceFilesVolume);
        }

        /// <summary>
        /// Starts one file of the import session. The returned int is the fileId that
        /// UsmtTransferFileData takes, and isLast marks the final chunk of that file.
        /// </summary>
        public int UsmtOpenFile(int sessionId, string path, byte[] data, bool isLast)
        {
            return WrapDiskOperation(() => usmtStore.OpenFile(sessionId, path, data, isLast), ServerEventMajorCode.USMT_IMPORT_FAILED, serverCommonEnvironment.ServiceFilesVolume);
        }

        /// <summary>
        /// Sends further chunks for a file opened with UsmtOpenFile; isLast marks the final chunk.
        /// </summary>
        public void UsmtTransferFileData(int sessionId, int fileId, byte[] data, bool isLast)
        {
            WrapDiskOperation(() => usmtStore.TransferFileData(sessionId, fileId, data, isLast), ServerEventMajorCode.USMT_IMPORT_FAILED, serverCommonEnvironment.ServiceFilesVolume);
        }

        /// <summary>
        /// Ends the session started by UsmtStartImport and reports failures under the same major
        /// code as the rest of the import.
        /// </summary>
        public void UsmtFinishImport(int sessionId)
        {
            WrapDiskOperation(() => usmtStore.FinishImport(sessionId), ServerEventMajorCode.USMT_IMPORT_FAILED, serverCommonEnvironment.ServiceFilesVolume);
        }

        /// <summary>
        /// Abandons the session. It goes through the same disk wrapper, so its errors are reported
        /// as USMT_IMPORT_FAILED too.
        /// </summary>
        public void UsmtCancelImport(int sessionId)
        {
            WrapDiskOperation(() => usmtStore.Cancel(sessionId), ServerEventMajorCode.USMT_IMPORT_FAILED, serverCommonEnvironment.ServiceFilesVolume);
        }

        /// <summary>
        /// Returns null when no stored USMT package matches the OS version. Otherwise copies only
        /// the version, binaries version and OS version list.
        /// </summary>
        public UsmtInfo GetUsmtInfo(OSVersion osVersion)
        {
            var usmt = usmtStore.GetMatchingUsmt(osVersion);
            if (usmt == null)
            {
                return null;
            }

            return new UsmtInfo { Version = usmt.Version, BinariesVersion = usmt.BinariesVersion, OsVersions = usmt.OsVersions };
        }

        /// <summary>
        /// Gives the absolute folder of the USMT package matching the OS version. The package's
        /// relative Path is checked under ServiceFiles inside the mounted dedup file system, then
        /// joined to the volume root.
        /// </summary>
        public string GetUsmtFolderPath(OSVersion osVersion)
        {
            // The volume is mounted before the package lookup, so it is mounted even when the
            // method later returns null.
            var fileSystem = ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(ManagementEnvironment.CreateServerEnvironment().ServiceFilesVolume);
            string rootPath = ManagementEnvironment.CreateServerEnvironment().ServiceFilesVolume.Path;

            var usmt = usmtStore.GetMatchingUsmt(osVersion);
            if (usmt == null)
            {
                return null;
            }

            string usmtPath = StringUtils.ConcatPath("ServiceFiles\\", usmt.Path);
            if (!fileSystem.IsDir(usmtPath))
            {
                // Null is also returned when the database knows the package but its folder is
                // absent from the volume.
                return null;
            }

            return StringUtils.ConcatPath(rootPath, usmtPath);
        }

        public IList<ValidationProblem> ValidateDomainCredentials(string user, string password)
        {
            return ManagementEnvironment.CreateCredentialsValidation().ValidateCredentials(user, password, true);
        }

        public IList<LicenseKey> GetBiLicenseKeys(ImageIdentifier biIdentifier)
        {
            return storage.RunQuery(s => managementStorageOperations.GetBiLicenseKeys(s, biIdentifier));
        }

        /// <summary>
        /// Replaces a base image's license keys with changedKeys. Every key in changedKeys is
        /// written, and any stored key whose Id is not in changedKeys is deleted.
        /// </summary>
        public void SetBiLicenseKeys(ImageIdentifier biIdentifier, IList<LicenseKey> changedKeys)
        {
            var existingKeys = storage.RunQuery(s => managementStorageOperations.GetBiLicenseKeys(s, biIdentifier));
            var baseImage = storage.RunQuery(s => managementStorageOperations.GetBaseImagesByImageIdentifiers(s, new[] { biIdentifier })).SingleOrDefault();

            IList<LicenseKey> deletedKeys = new List<LicenseKey>();

            // Example: stored Ids 1, 2, 3 and changed Ids 2, 4 give updates for 2 and 4 and
            // deletion of 1 and 3.
            foreach (var key in existingKeys)
            {
                // Matching is by Id only, so a changed key with a new Id never removes a stored
                // key with a different Id.
                if(!changedKeys.Any(k=>k.Id==key.Id))
                {
                    deletedKeys.Add(key);
                }
            }

            // If no base image matches the identifier, 0 is passed as its ID. The update and the
            // delete run as two separate batches, each sized by its own key count.
            storage.RunBatchUpdate(s => managementStorageOperations.UpdateBiLicenseKeys(s, baseImage == null ? 0 : baseImage.ID, changedKeys), changedKeys.Count);
            storage.RunBatchUpdate(s => managementStorageOperations.DeleteBiLicenseKeys(s, deletedKeys), deletedKeys.Count);
        }

        /// <summary>
        /// Overload for provisioning without app layers, which passes an empty layer list rather
        /// than null.
        /// </summary>
        public IList<AssignmentCompatibilityValidationResult> ValidateBiProvisioining(IList<ContainerId> containerIds,
            ImageIdentifier biIdentifier, DomainInfo domainInfo)
        {
            return validation.ValidateDeviceProvisioningWithLayers(containerIds, biIdentifier, new List<ImageIdentifier>(), domainInfo);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiProvisioining(IList<ContainerId> containerIds,
            ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
        {
            return validation.ValidateDeviceProvisioningWithLayers(containerIds, biIdentifier, appLayerIdentifiers, domainInfo);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiProvisioining(IList<ContainerIdDomainInfoPair> devPairs,
            ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
        {
            return validation.ValidateDeviceProvisioningWithLayers(devPairs, biIdentifier, appLayerIdentifiers);
        }

        /// <summary>
        /// Fills provisioning inputs from a layer group before validating. The group's base layer
        /// is used only when no biIdentifier was given, and its app layers are added to the
        /// caller's layers.
        /// </summary>
        public IList<AssignmentCompatibilityValidationResult> ValidateBiProvisioining(IList<ContainerId> containerIds,
            LayerGroupId layerGroupId, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
        {
            if (layerGroupId != null)
            {
                // A null layerGroupId or an unknown group leaves the given identifiers unchanged.
                var layerGroup = storage.RunQuery(session => commonStorageOperations.GetLayerGroup(session, layerGroupId));

                if (layerGroup != null)
                {
                    if (layerGroup.BaseLayer != null && biIdentifier == null)
                    {
                        biIdentifier = layerGroup.BaseLayer.GetImageIdentifier();
                    }

                    if (appLayerIdentifiers != null && !appLayerIdentifiers.IsEmpty())
                    {
                        // AddAll changes the caller's list in place. Example: caller layers [X]
                        // and group layers [Y, Z] give [X, Y, Z], and duplicates are not removed.
                        appLayerIdentifiers.AddAll(layerGroup.AppLayers.Select(applayer => applayer.GetImageIdentifier()).ToList());
                    }
                    else
                    {
                        // A null or empty list is replaced by a new list holding only the group's
                        // app layers.
                        appLayerIdentifiers = layerGroup.AppLayers.Select(applayer => applayer.GetImageIdentifier()).ToList();
                    }
                }
            }

            return validation.ValidateDeviceProvisioningWithLayers(containerIds, biIdentifier, appLayerIdentifiers, domainInfo);
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId)
        {
            return validation.ValidateForceUpload(cvdId, deviceId);
        }

        /// <summary>
        /// Forces a pending assignment to proceed. In a single session it archives the current
        /// layer, marks the assignment forced, builds the certificate bundle and reassigns the
        /// device to the existing CVD.
        /// </summary>
        public TaskInfo ForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId)
        {
            return storage.RunQuery(s =>
                                        {
                                            // Indexing [0] assumes the CVD exists. An unknown
                                            // cvdId throws here before anything is archived.
                                            var cvd = managementStorageOperations.GetCvdsWithContainers(s, new List<PvdId> { cvdId })[0];
                                            // Archiving runs before the assignment is changed, so
                                            // a failed archive stops the force upload with
                                            // FORCE_UPLOAD_FAILED.
                                            TryArchiveCurrentLayer(cvd, ServerEventMajorCode.FORCE_UPLOAD_FAILED);
                                            managementStorageOperations.ForceUploadPendingAssignment(s, cvdId, deviceId);
                                            var certificatesBundle = GetCertificatesBundle(cvd, ServerEventMajorCode.FORCE_UPLOAD_FAILED);
                                            return cvdStore.AssignContainerToAnExistingCvd(deviceId, cvdId, null, null, null, false, null, false, certificatesBundle, true).ToTaskInfo();
                                        });
        }

        /// <summary>
        /// Lists a CVD's app layers with a status taken from comparing the actual and pending layer
        /// sets.
        /// </summary>
        public IList<BaseImageInfo> GetCombinedAppLayersList(PvdId cvdId)
        {
            return storage.RunQuery(s =>
            {
                var allActualLayers = commonStorageOperations.GetCvdActualAppLayers(s, cvdId);
                var allPendingLayers = commonStorageOperations.GetCvdPendingAppLayers(s, cvdId);
                var cvd = commonStorageOperations.GetCvdWithLayersAndVolume(s, cvdId);

                // With no pending base image, no pending layers and no enforce timestamp, nothing
                // is in flight, so every actual layer is Enforced.
                if (cvd.PendingBaseImage == null && allPendingLayers.IsEmpty() && cvd.EnforceTimestamp == null)
                {
                    return allActualLayers.ToBiInfoList(LayerStatus.Enforced);
                }

                // Example: actual {A, B} and pending {B, C} give B as kept, C as Assigned and A as
                // Removed. Membership uses the layers' own equality.
                var intersectLayers = allPendingLayers.Where(allActualLayers.Contains).ToList();
                var pendingLayers = allPendingLayers.Where(img => !allActualLayers.Contains(img)).ToList();
                var removingLayers = allActualLayers.Where(img => !allPendingLayers.Contains(img)).ToList();

                var result = new List<BaseImageInfo>();

                // Layers in both sets show Pending while an enforce timestamp is set, and Enforced
                // otherwise.
                result.AddRange(intersectLayers.ToBiInfoList(cvd.EnforceTimestamp == null ? LayerStatus.Enforced : LayerStatus.Pending));
                result.AddRange(pendingLayers.ToBiInfoList(LayerStatus.Assigned));
                result.AddRange(removingLayers.ToBiInfoList(LayerStatus.Removed));

                return result;
            }
          );
        }

        public IList<BaseImageInfo> GetAllEligibleAppLayers()
        {
            return storage.RunQuery(s => new List<BaseImageInfo>(commonStorageOperations.GetAllEligibleAppLayers(s).ToBiInfoList())
              );
        }

        public IList<BaseImageInfo> GetAppLayersForCvds(IList<PvdId> cvdIds)
        {
            return storage.RunQuery(s => new List<BaseImageInfo>(commonStorageOperations.GetAllAppLayersForCvds(s, cvdIds).ToBiInfoList()));
        }

        /// <summary>
        /// Builds a CVD's timeline from six database event sources and, when the CVD has a volume,
        /// its archived snapshots. The result is sorted newest first.
        /// </summary>
        public IList<TimelineInfo> GetTimelineForCvd(PvdId cvdId, DateTime startTime, DateTime endTime)
        {
            ValidateDateTime(startTime, endTime);

            // trims the dates to the allowed range (in case of infinite range, using MinValue and MaxValue)
            if (startTime < SqlDateTime.MinValue.Value)
            {
                // SQL Server datetime has a narrower range than DateTime, so open-ended requests
                // sent as DateTime.MinValue or MaxValue are clamped before reaching the queries.
                startTime = SqlDateTime.MinValue.Value;
            }
            if (endTime > SqlDateTime.MaxValue.Value)
            {
                endTime = SqlDateTime.MaxValue.Value;
            }

            // Assigned inside the query lambda and read afterwards to decide whether snapshots can
            // be loaded.
            Pvd cvd = null;
            var result = storage.RunQuery(s =>
                {
                    var timelineInfoList = new List<TimelineInfo>();

                    // Filtering out the received results. This can be achieved directly from the query, but since
                    // we want to allow the user to change the defined snapshot range without the need of retrieving all of the timeline
                    // data over and over again, it is easier to filter it out using our code.
                    cvd = commonStorageOperations.GetCvdWithLayersAndVolume(s, cvdId);
                    timelineInfoList.AddRange(managementStorageOperations.GetTimelineAuditEvents(s, cvdId, startTime, endTime).Select(Translate.ToTimelineInfo));
                    timelineInfoList.AddRange(managementStorageOperations.GetTimelineEvents(s, cvdId, startTime, endTime).Select(Translate.ToTimelineInfo));
                    timelineInfoList.AddRange(managementStorageOperations.GetTimelineAssignments(s, cvdId, startTime, endTime).Select(Translate.ToTimelineInfo));
                    timelineInfoList.AddRange(managementStorageOperations.GetTimelineTasks(s, cvdId, startTime, endTime).Select(Translate.ToTimelineInfo));
                    timelineInfoList.AddRange(managementStorageOperations.GetTimelineDataTransactions(s, cvdId, startTime, endTime).Select(Translate.ToTimelineInfo));
                    timelineInfoList.AddRange(managementStorageOperations.GetTimelineAlarms(s, cvdId, startTime, endTime).Select(Translate.ToTimelineInfo));

                    // Only entries whose StartTime falls inside the range, both ends inclusive,
                    // are kept. This ascending order is later replaced by the final sort.
                    return timelineInfoList.Where(ti => startTime <= ti.StartTime && ti.StartTime <= endTime).OrderBy(info => info.StartTime).ToList();
                });

            // Reason for the try-catch block: we want the result to be returned regardless
            if (cvd != null && cvd.Volume != null)
            {
                try
                {
                    // add snapshots data as well
                    IFileSystem fileSystem;
                    IDedupIndex dedupIndex;

                    // The CVD accessor needs both the mounted dedup file system and the dedup
                    // index of the CVD's volume to read archived versions.
                    fileSystem = ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(cvd.Volume);
                    dedupIndex = ManagementEnvironment.GetVolumeMounter().MountDedupIndex(cvd.Volume);
                    var cvdAccessor = ManagementEnvironment.CvdAccessorCreator.CreateCvdAccessor(cvd, cvd.Volume, fileSystem, dedupIndex);

                    IList<ArchiveInfo> archivedVersions = cvdAccessor.MachineFileSystem.GetArchivedVersions();

                    archivedVersions = FilterSnapshots(archivedVersions, startTime, endTime);
                    var archivedVersionsList = archivedVersions.ToTimelineInfo();

                    // Union drops entries that compare equal to ones already present, so equal
                    // snapshot entries appear once.
                    result = result.Union(archivedVersionsList).ToList();
                }
                catch (Exception e)
                {
                    logger.WarnFormat("Unable to extract snapshots data from the the storage, due to exception.", e);
                }
            }

            // Negating CompareTo reverses the order, so the latest StartTime comes first.
            result.Sort((x, y) => -x.StartTime.CompareTo(y.StartTime));
            return result;
        }

        /// <summary>
        /// Runs the quick search in storage and maps each hit to CVD info, device id and a user
        /// holding only FullName.
        /// </summary>
        public IList<UserCvdQuickSearchInfo> HandleWebUserCvdQuickSearch(string userInput, int maxNumOfUsers, int maxNumOfCvdsPerUser)
        {
            var result = storage.RunQuery(session => managementStorageOperations.GetWebUserCvdOnQuickSearch(session, userInput, maxNumOfUsers, maxNumOfCvdsPerUser));
            return result.Select(ucp => new UserCvdQuickSearchInfo()
                                        {
                                            Cvd = Translate.ToManagementCvdInfo(storage, ucp.Cvd),
                                            DeviceId = ucp.DeviceId,
                                            User = new UserInfo()
                                                    {
                                                        FullName = ucp.User
                                                    }
                                        }).ToList();
        }

        public AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId deviceId)
        {
            return validation.ValidateStartAppLayerCapture(deviceId);
        }

        /// <summary>
        /// Starts an app layer capture on a device. The device must be connected and pass the
        /// capture verification before a new CVD is created for it with the Capture flag and no app
        /// layers.
        /// </summary>
        public Task StartAppLayerCapture(ContainerId containerId, PolicyIdentifier policyId, int volumeId)
        {
            var container = storage.RunQuery(s => commonStorageOperations.GetContainerWithObjects(s, containerId));
            validate.ValidateDeviceIsConnected(container, ServerEventMajorCode.CAPTURE_APP_LAYER_FAILED);
            assignmentCompatibilityVerifier.VerifyAction(() => verifier.ValidateStartAppLayerCapture(containerId),
                                                         ServerEventMajorCode.CAPTURE_APP_LAYER_FAILED, ServerEventMinorCode.VALIDATION_FAILED, containerId.ToString());

            // One CVD is created for this container using the given policy and volume. Failures
            // are raised under CAPTURE_APP_LAYER_FAILED.
            cvdStore.AssignContainersToNewCvds(new[] { containerId }, policyId, null, new ImageIdentifier[0], volumeId, true,
                                               ActionFlags.Capture, ServerEventMajorCode.CAPTURE_APP_LAYER_FAILED);

            // The container is reloaded because the assignment above gave it a CVD and volume that
            // the first load does not include, and the capture needs them.
            container = storage.RunQuery(s => managementStorageOperations.GetContainerWithCvdAndVolumeAndObjects(s, containerId));
            return baseImagesStore.StartAppLayerCapture(container);
        }

        public bool ValidateCvdCouldBeFinalized(PvdId referenceCvd)
        {
            return storage.RunQuery(s => commonStorageOperations.ValidateCvdCouldBeFinalized(s, referenceCvd));
        }

        /// <summary>
        /// Overwrites a newly created CVD with selected values from imported CVD info. It loads the
        /// CVD, copies the wanted fields in memory, then writes it back in a separate update.
        /// </summary>
        public void ForceCvdInfo(ManagementCvdInfo managementImportedCvd, PvdId newPvidId)
        {
            Pvd newlyCreatedPvd = storage.RunQuery(s => commonStorageOperations.GetCvdWithContainer(s, newPvidId));
            CopyWantedValues(newlyCreatedPvd, managementImportedCvd);
            storage.RunUpdate(s => commonStorageOperations.ForceCvdInfo(s, newlyCreatedPvd));
        }
    }
}
