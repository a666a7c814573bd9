/*
 * Private helpers of the admin API logic that assign and upgrade policies on CVDs, assign base
 * images, remove devices and turn lists of failed items into faults. Policy assignment checks the
 * policy and then narrows the CVDs through a chain of validations. It writes the policy to the
 * survivors and reports the rest as failed names. Base image assignment loads the CVDs inside one
 * storage update and records blocked assignments for rejected or volume-detached CVDs. It then
 * runs a compatibility check chosen by the flags and appends the survivors to lists the caller
 * owns. ThrowOnFail builds the single fault shape that every failure path here uses.
 */
#region
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Stores;
using Cvd = Ralsalia.Common.SerializedObjects.Pvd;
using ImageVersion = Ralsalia.Common.SerializedObjects.ImageVersion;
using Task = Ralsalia.Common.SerializedObjects.Task;
using Ralsalia.Server.Common.Dedup;
#endregion

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
	public partial class AdminApiLogic : IAdminApiLogic
	{
		#region Private Methods

		/// <summary>
		/// Wraps any existing filter as one child of a new AND expression so the caller's
		/// conditions are kept, then adds an archive-date test: archivedOnly gives "date not equal
		/// null" (archived CVDs only), otherwise "date equal null" (active CVDs only).
		/// </summary>
		private static void AddArchiveFilter(PageProperties pageProperties, bool archivedOnly)
		{
			FilterAndExpression filterAndExpression = FilterExpressions.And();
			if (pageProperties.Filter != null)
			{
				filterAndExpression.FilterExpressions.Add(pageProperties.Filter);
			}
			pageProperties.Filter = filterAndExpression;

			pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_ARCHIVE_DATE,
				archivedOnly ? QueryFilterOperator.Neq : QueryFilterOperator.Eq, null));
		}

		/// <summary>
		/// Uses the same AND wrapping as AddArchiveFilter, then adds a condition that the alarm
		/// state equals the given boolean.
		/// </summary>
		private static void AddAlarmTriggeredFilter(PageProperties pageProperties, bool alarmTriggered)
		{
			FilterAndExpression filterAndExpression = FilterExpressions.And();
			if (pageProperties.Filter != null)
			{
				filterAndExpression.FilterExpressions.Add(pageProperties.Filter);
			}
			pageProperties.Filter = filterAndExpression;

			pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_ALARM_STATE,
				QueryFilterOperator.Eq, alarmTriggered));
		}

		/// <summary>
		/// Returns the names of the input CVDs that did not survive validation; a single-CVD call
		/// passes true so the later task check is told it is working on one CVD.
		/// </summary>
		private IList<string> AssignPolicy(IList<Cvd> cvds, PolicyIdentifier policyIdentifier, bool isReference)
		{
			bool useSingleCvd = cvds.Count == 1;

			Policy currentPolicy = validate.PolicyExists(policyIdentifier, ServerEventMajorCode.ASSIGN_POLICY_FAILED);

			if (isReference)
				validate.ValidatePolicyIncludesData(currentPolicy, ServerEventMajorCode.ASSIGN_POLICY_FAILED);

			// Keeps only the CVDs whose type matches isReference, with the full input count passed
			// along as the total.
			IList<Cvd> pvdsOfRightType = validate.ValidateCvdsOfType(cvds, isReference, cvds.Count, ServerEventMajorCode.ASSIGN_POLICY_FAILED);

			IList<Cvd> workingCvds = ValidateCvdsForPolicyAssignment(pvdsOfRightType, currentPolicy, isReference, useSingleCvd);

		    // The batch size given to RunBatchUpdate is the number of CVDs that passed validation,
		    // not the number requested.
		    storage.RunBatchUpdate(s1 =>
		    {
		        managementStorageOperations.SetPolicy(s1, workingCvds, currentPolicy);
		    }, workingCvds.Count);

		    // Only CVDs that have a container are handed to RunWakeUp.
		    RunWakeUp(workingCvds.Where(pvd => pvd.Container != null).Select(pvd => pvd.Container).ToList(), false);

			return ObjectSelector.SelectFailedCvds(cvds, workingCvds);
		}

		/// <summary>
		/// Each validation takes the previous result, so the returned list can only shrink; the
		/// original count is passed as the total to the auto-suspend check.
		/// </summary>
		private IList<Cvd> ValidateCvdsForPolicyAssignment(IList<Cvd> pvdsOfRightType, Policy currentPolicy, bool includesReference,
			bool throwExceptionOnErrorForSingleCvd)
		{
            // Drops CVDs that have a backup, upload-backup, restore-layers or migrate-image task
            // in progress.
            IList<Cvd> validPvds = validate.ValidateCvdsHasNoTasksInProgress(pvdsOfRightType, new[] { WorkTasks.Backup, WorkTasks.UploadBackup,
		        WorkTasks.RestoreLayers, WorkTasks.MigrateImage }, throwExceptionOnErrorForSingleCvd, ServerEventMajorCode.ASSIGN_POLICY_FAILED);

			IList<Cvd> validOfHasProvisioning = validate.ValidateCvdsWithoutAutoSuspendedContainers(validPvds, pvdsOfRightType.Count,
				ServerEventMajorCode.ASSIGN_POLICY_FAILED);

			// Reference CVDs need a policy that includes data, so this extra filter runs only when
			// references are involved.
			if (includesReference)
			{
				validOfHasProvisioning = validate.ValidatePolicyIncludesDataForReferenceCvds(validOfHasProvisioning, currentPolicy,
					ServerEventMajorCode.ASSIGN_POLICY_FAILED);
			}

			return validOfHasProvisioning;
		}

		/// <summary>
		/// Collects upgrade codes from the device's add/remove programs, skipping updates and blank
		/// codes; duplicates are kept, and a missing or empty inventory yields an empty list.
		/// </summary>
		private IList<string> ExtractUpgradeCodesWithoutUpdates(Container device)
		{
			MachineInventory machineInventory = device.Characteristics.MachineInventory;
			IList<string> upgradeCodes = new List<string>();

			if (machineInventory != null && machineInventory.AddRemovePrograms != null && machineInventory.AddRemovePrograms.Length > 0)
			{
				upgradeCodes = machineInventory.AddRemovePrograms
					.Where(program => !program.IsUpdate() && !string.IsNullOrEmpty(program.UpgradeCode))
					.Select(program => program.UpgradeCode)
					.ToList();
			}

			return upgradeCodes;
		}

		/// <summary>
		/// A null sequence and an empty sequence both give 0.
		/// </summary>
		private static long SumValues(IEnumerable<long> data)
		{
			return data != null ? data.Sum() : 0;
		}

		/// <summary>
		/// Clears authenticator cache entries for each role name given; no names means nothing is
		/// cleared.
		/// </summary>
		private void ResetCache(params string[] roleNames)
		{
			foreach (var roleName in roleNames)
			{
				authenticatorCache.ClearByRole(roleName);
			}
		}

		/// <summary>
		/// Looks up the role by id in a query so its name can be used to clear the cache.
		/// </summary>
		private void ResetCache(RoleId roleId)
		{
			Entities.Role requestedRole = storage.RunQuery(session => managementStorageOperations.GetRole(session, roleId, false));
            authenticatorCache.ClearByRole(requestedRole.Name);
		}

		/// <summary>
		/// Runs the lookup, validations and policy write in one RunUpdate; the failures are
		/// captured inside the callback and thrown only after RunUpdate returns.
		/// </summary>
		private void UpgradePolicy(PolicyIdentifier policyIdentifier, bool includeReference)
		{
			IList<string> failed = new List<string>();

			storage.RunUpdate(s1 =>
			{
				Policy currentPolicy = validate.PolicyExists(policyIdentifier, ServerEventMajorCode.UPGRADE_POLICY_FAILED);
                IList<Cvd> pvdsInPolicy = validate.PolicyPreviousVersionCvdsExist(currentPolicy, ServerEventMajorCode.UPGRADE_POLICY_FAILED);

				IList<Cvd> pvdsOfRightType = pvdsInPolicy;
				// With includeReference true every CVD of the previous policy version passes the
				// type step; otherwise only non-reference CVDs go on.
				if (!includeReference)
				{
					pvdsOfRightType = validate.ValidateCvdsOfType(pvdsInPolicy, false, pvdsInPolicy.Count,
						ServerEventMajorCode.UPGRADE_POLICY_FAILED);
				}

				// Passes false for the single-CVD flag, so an upgrade is always treated as a
				// multi-CVD operation.
				IList<Cvd> workingCvds = ValidateCvdsForPolicyAssignment(pvdsOfRightType, currentPolicy, includeReference, false);

				managementStorageOperations.SetPolicy(s1, workingCvds, currentPolicy);

				// Failures are measured against the CVDs that were candidates for upgrade, so
				// reference CVDs that were left out on purpose are not reported as failed.
				failed = ObjectSelector.SelectFailedCvds(ChooseUpgraded(pvdsInPolicy, includeReference), workingCvds);
				
			});

			//The user will get notified for failed cvds, for each one from the UI. 
			ThrowOnFailCvds(failed, ServerEventMajorCode.UPGRADE_POLICY_FAILED);
		}

		/// <summary>
		/// Keeps every CVD when includeReference is true, otherwise only the non-reference ones.
		/// </summary>
		private static IList<Cvd> ChooseUpgraded(IEnumerable<Cvd> pvds, bool includeReference)
		{
			return pvds.Where(pvd => (includeReference || !pvd.Reference)).ToList();
		}

		/// <summary>
		/// Zero failures returns without throwing. One failure sends the single label plus that
		/// element's name; for example, a list holding only "a" gives [singleElement, "a"]. Three
		/// failures send ["3", multipleElements].
		/// </summary>
		private static void ThrowOnFail(IList<string> failedElements, string singleElement, string multipleElements,
			ServerEventMajorCode majorCode)
		{
			var cnt = failedElements.Count();

			string failedCount = cnt.ToString();
			switch (cnt)
			{
				case 1:
					failedCount = singleElement;
					break;
				case 0:
					return;
			}

			var failedObjects = cnt == 1 ? failedElements[0] : multipleElements;
			throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(majorCode,
				ServerEventMinorCode.OPERATION_FAILED_ON_NUMBER_OF_ELEMENTS, new[] { failedCount, failedObjects }));
		}

		private static void ThrowOnFailCvds(IList<string> failedElements, ServerEventMajorCode majorCode)
		{
			ThrowOnFail(failedElements, ManagementStrings.Cvd(), ManagementStrings.Cvds(), majorCode);
		}

		private static void ThrowOnFailDevices(IList<string> failedElements, ServerEventMajorCode majorCode)
		{
			ThrowOnFail(failedElements, ManagementStrings.Device(), ManagementStrings.Devices(), majorCode);
		}

		/// <summary>
		/// The base image is added to succeed only if the action completes; any exception is logged
		/// as critical with the BIID and swallowed, so the caller can go on to the next image.
		/// </summary>
		private void RemoveBaseImage(Action<BaseImage> action, IList<BaseImage> succeed, BaseImage baseImage)
		{
			try
			{
				action(baseImage);
				succeed.Add(baseImage);
			}
			catch (Exception e)
			{
				// Possible that the cvd assigned at the "select" part of the method is now already unassigned.
				eventLogger.ReportAndLogEvent(EventSeverity.Critical, ServerEventMajorCode.REMOVE_BI_FAILED, ServerEventMinorCode.NONE, e,
					baseImage.BIID.ToString());
			}
		}

		/// <summary>
		/// Reference CVDs, CVDs still at the default version and CVDs with no upload time are
		/// skipped, since no archive info can be built for them.
		/// </summary>
		private static void TryArchiveCurrentLayer(Cvd cvd, ServerEventMajorCode majorCode)
		{
            if (cvd.Reference || cvd.MachineVersion.Equals(ImageVersion.DefaultVersion) || cvd.LastUploadTime == null)
                return;

            var vol = cvd.Volume;
			// Mounts the dedup file system and index of the CVD's volume and builds a CVD accessor
			// and a policy-based config environment. It then marks the machine file system as
			// archived under the current version and last upload time. Disk errors are handled by
			// WrapDiskOperation with the given major code and volume.
			WrapDiskOperation(() =>
			{
			    IFileSystem dedupFileSystem = ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(cvd.Volume);
                IDedupIndex dedupIndex = ManagementEnvironment.GetVolumeMounter().MountDedupIndex(cvd.Volume);

			    ICvdAccessor cvdAccessor = ManagementEnvironment.CvdAccessorCreator.CreateCvdAccessor(cvd, cvd.Volume, dedupFileSystem, dedupIndex);
                IServerCommonEnvironment environment = ManagementEnvironment.CreateServerEnvironment();
                IConfigEnvironment configEnvironment = environment.ServerCvdUtils.CreatePolicyBasedConfigEnvironment(environment, cvd);
                IFlatteningFileSystem flatteningFileSystem = cvdAccessor.MachineFileSystem;
                
					flatteningFileSystem.MarkAsArchive(new ArchiveInfo(cvd.MachineVersion, cvd.LastUploadTime.Value), configEnvironment);
			}, majorCode, vol);
		}

		/// <summary>
		/// When the drive-letter validator returns a problem, a critical DRIVE_MISMATCH_CVD fault
		/// is thrown. It carries the container and CVD ids and the CVD name, and the problem title
		/// becomes the inner exception message.
		/// </summary>
		private static void ValidateDrives(Container container, MachineInventory cvdMachineInventory, ContainerCharacteristics characteristics)
		{
			string cvdName = container.Pvd.Name;

			ValidationProblem result = ManagementEnvironment.GetDriveLetterValidator().ValidateByCvdDrives(container.Pvd, cvdMachineInventory,
				characteristics);

			if (result != null)
			{
				throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(container.ContainerId.Id,
					container.Pvd.PvdId.Id, ServerEventMajorCode.ASSIGN_DEVICE_FAILED, ServerEventMinorCode.DRIVE_MISMATCH_CVD, new[] { cvdName }, EventSeverity.Critical,
					new Exception(result.Title)));
			}
		}

		/// <summary>
		/// A container connected to a server gets a RemoveDevice message sent to that server with
		/// its container id as payload. Any other container is removed straight from storage in
		/// session s.
		/// </summary>
		private void TriggerDeviceRemoval(NHibernate.ISession s, IEnumerable<Container> containers)
		{
			IList<Message> addDevice = new List<Message>();
			foreach (Container container in containers)
			{
				if (DeviceUtils.IsConnectedToServer(container))
				{
					addDevice.Add(new Message
					{
						MessageType = MessageType.RemoveDevice,
						Destination = container.ServerID.Value,
						SerializedData = container.ContainerId.ToString()
					});
				}
				else
				{
					logger.DebugFormat("RemoveDevice trying to remove a device with null server ID - state: {0}", container.Attributes);
				    commonStorageOperations.RemoveDevice(s, container.ContainerId);
				}
			}

			// All queued messages are sent in one call, and only if there is at least one.
			if (addDevice.Any())
			{
				messageQueue.EnqueueMessages(addDevice);
			}
		}

		/// <summary>
		/// Creates one task for each layer-assignment group and returns the task of the last group
		/// processed, or null when data is empty.
		/// </summary>
		private Task ApplyAssignmentTask(IDictionary<LayerAssignment, IList<PvdId>> data, AssignBiFlags assignFlags)
		{
			Task result = null;

			foreach (var kvp in data)
			{
                // The task name checks Migrate before Provisioning.
                Task assignmentTask =
                    taskMonitor.CreateAssignBiTask(assignFlags.Migrate
                        ? TaskName.Migration
                        : (assignFlags.Provisioning ? TaskName.DeviceProvisioning : TaskName.AssignBaseImage));
				
				var pairs = kvp.Value.Select(x => new CvdIdDomainInfoPair { PvdId = x }).ToList();

				// The assignment data and validated objects are built outside the storage update;
				// the update then only queues the work task and records the validated objects on
				// the monitor task.
				AssignmentDataV2 assignmentData = BuildAssignLayersData(assignmentTask, assignFlags, pairs, null, kvp.Key.BaseImage,
					kvp.Key.AddedLayers, kvp.Key.RemovedLayers, new List<PvdId>(), out IList<Cvd> validCvds, out LayerGroup validLayerGroup,
					out BaseImage validBaseImage, out IList<BaseImage> validAddedLayers, out IList<BaseImage> validRemovedLayers);
				
				result = storage.RunUpdate(s =>
				{
					var type = GetAssignBiType(assignFlags);
                    var taskId = taskCreator.AssignLayers(assignmentTask.TaskId, assignmentData, type, assignFlags);
					logger.TraceFormat("Adding an assign-BIV2 work queue task, id={0}", taskId);

					taskMonitor.UpdateAssignBiTask(validCvds, validLayerGroup, validBaseImage, validAddedLayers, validRemovedLayers,
                        assignmentTask.TaskId);

                    return assignmentTask;
				});
			}

			return result;
		}

		/// <summary>
		/// Provisioning is checked before Migrate here, so with both flags set the type is
		/// Provisioning.
		/// </summary>
		private static AssignBiType GetAssignBiType(AssignBiFlags assignFlags)
		{
			if (assignFlags.Provisioning) return AssignBiType.Provisioning;
			return assignFlags.Migrate ? AssignBiType.Migration : AssignBiType.AssignBi;
		}

		/// <summary>
		/// Reads the "appLayersRequireBaseLayer" setting, with true as the default when it is not
		/// set.
		/// </summary>
		private bool AppLayersRequireBaseLayer()
		{
			return ConfigEnvironment.GetConfigBool("appLayersRequireBaseLayer", true);
		}

		/// <summary>
		/// A null domain info is left untouched. Otherwise offline domain join is turned on only
		/// when "enableOfflineDomainJoin" (default true) is set and the base image OS version
		/// supports it; in every other case it is turned off.
		/// </summary>
		private void SetOfflineDomainJoinFlag(DomainInfo domainInfo, int osVersion)
		{
			if (domainInfo == null)
			{
				return;
			}

			if (!ConfigEnvironment.GetConfigBool("enableOfflineDomainJoin", true))
			{
				domainInfo.IsInOfflineDomainJoinMode = false;
				return;
			}

			if (!OsVersionUtils.SupportsOfflineDomainJoin((OSVersion) osVersion))
			{
				domainInfo.IsInOfflineDomainJoinMode = false;
				return;
			}

			domainInfo.IsInOfflineDomainJoinMode = true;

		}

		/// <summary>
		/// Results go into the caller's lists: one AssignmentData for the image, the accepted CVDs
		/// and the found base image.
		/// </summary>
		private void AssignSingleBaseImage(Task task, AssignBiFlags assignFlags, IDictionary<PvdId, DomainInfo> assignBiPairs, ImageIdentifier biIdentifier,
			IList<PvdId> initialBlockedIds, IList<AssignmentData> valid, List<Cvd> validCvds, List<BaseImage> validImages)
		{
			logger.DebugFormat("AssignBi: {0} CVD(s), BI: {1}, Flags: {2}", assignBiPairs.Keys.Count, biIdentifier, assignFlags);

			BaseImage baseImage = null;
			IList<Cvd> currentValidCvds = null;

			bool opOnSingleCvd = assignBiPairs.Keys.Count == 1;

			// The lookups, validations and blocked-assignment records all happen in one update;
			// compatibility checks run after it.
			storage.RunUpdate(s =>
			{
				var pvdIds = new List<PvdId>(assignBiPairs.Keys);
				baseImage = commonStorageOperations.GetBaseImageByBiIdentifier(s, biIdentifier, false);
				validate.BaseImageExists(biIdentifier, baseImage, ServerEventMajorCode.ASSIGN_BI_FAILED);

				foreach (DomainInfo domainInfo in assignBiPairs.Values)
				{
					SetOfflineDomainJoinFlag(domainInfo, baseImage.OsVersion);
				}

				IList<Cvd> cvds = managementStorageOperations.GetCvdsWithContainersAndVolumesAndBIsAndObjects(s, pvdIds);

				IList<Cvd> volumesDetachedCvds = managementStorageOperations.GetCvdsWithContainersAndVolumesAndBIs(s, initialBlockedIds);
				VolumeStateHelper.BlockCvdsWithNonAccessibleVolume(pvdIds, volumesDetachedCvds, cvds, biIdentifier);

				currentValidCvds = PerformAssignBiValidations(assignFlags.IsReference, pvdIds, cvds, assignFlags.Migrate);

				currentValidCvds = validate.ValidateCvdsHasNoTasksInProgress(currentValidCvds, new[] { WorkTasks.Backup, WorkTasks.UploadBackup,
					WorkTasks.RestoreLayers, WorkTasks.Mount, WorkTasks.Download }, opOnSingleCvd, ServerEventMajorCode.ASSIGN_BI_FAILED);

				if (!assignFlags.Provisioning)
				{
					currentValidCvds = validate.ValidateCvdsWithoutAutoSuspendedContainers(currentValidCvds, currentValidCvds.Count,
						ServerEventMajorCode.ASSIGN_BI_FAILED);
					currentValidCvds = validate.ValidateCvdDoesNotHaveProvisioningInProgress(currentValidCvds, currentValidCvds.Count,
						ServerEventMajorCode.ASSIGN_BI_FAILED);
				}

				// When no CVD is left, every requested id is reported, so the fault names the
				// single id or gives the count.
				if (!currentValidCvds.Any())
				{
					ThrowOnFailCvds(pvdIds.Select(id => id.ToString()).ToList(), ServerEventMajorCode.ASSIGN_BI_FAILED);
				}

				volumesDetachedCvds = BlockAssignmentsForCvdsWithRestoreUserDataTaskInProgress(volumesDetachedCvds, ref currentValidCvds,
					ServerEventMajorCode.ASSIGN_BI_FAILED);

				// The blocked set is the volume-detached CVDs plus every loaded CVD that failed
				// validation, deduplicated; each gets a blocked assignment in the same update.
				volumesDetachedCvds = volumesDetachedCvds.Union(cvds.Except(currentValidCvds)).Distinct().ToList();

				CreateBlockedAssignments(s, baseImage, volumesDetachedCvds, task);

				managementStorageOperations.CancelTestBiRules(s, currentValidCvds);
			});

			if (baseImage != null)
				validImages.Add(baseImage);

			// Migrate is checked first, then Provisioning, then the plain layer assignment, so
			// only one compatibility check runs.
			if (assignFlags.Migrate)
			{
				var validPairs = currentValidCvds.Select(x => new CvdIdDomainInfoPair
				{
					DomainInfo = assignBiPairs[x.PvdId],
					PvdId = x.PvdId
				}).ToList();

				assignmentCompatibilityVerifier.VerifyAction(
					() =>
						verifier.ValidateMigration(validPairs, biIdentifier, new List<ImageIdentifier>(),
							assignFlags.ApplyOnly),
					ServerEventMajorCode.ASSIGN_BI_FAILED);
			}
			else if (assignFlags.Provisioning)
			{
				var devices = currentValidCvds.Select(cvd => cvd.Container).ToList();
				// Provisioning checks every device against the domain info of the first valid CVD.
				DomainInfo domainInfo = currentValidCvds.Count > 0 ? assignBiPairs[currentValidCvds[0].PvdId] : null;
				assignmentCompatibilityVerifier.VerifyAction(
					() => verifier.ValidateDeviceProvisioning(devices.Select(x => x.ContainerId).ToList(), biIdentifier, domainInfo),
					ServerEventMajorCode.ASSIGN_BI_FAILED);
			}
			else
			{
				assignmentCompatibilityVerifier.VerifyAction(
					() => verifier.ValidateLayersAssignment(currentValidCvds.Select(x => x.PvdId).ToList(), biIdentifier,
						new List<ImageIdentifier>(),
						new List<ImageIdentifier>(), assignFlags.DownloadOnly), ServerEventMajorCode.ASSIGN_BI_FAILED);
			}

			// Nothing is appended to valid or validCvds when there is no base image or no valid
			// CVD.
			if (baseImage == null || currentValidCvds.Count <= 0)
				return;

			// The domain infos are taken from the input pairs for the accepted CVD ids only.
			var cvdIds = CvdListToCvdIdList(currentValidCvds);
			var domainInfos = AssignmentDomainInfos(assignBiPairs, cvdIds);
			valid.Add(new AssignmentData
			{
				biid = baseImage.ID,
				cvdIds = cvdIds,
				domainInfos = domainInfos
			});

			validCvds.AddRange(currentValidCvds);
		}
		#endregion
	}
}
