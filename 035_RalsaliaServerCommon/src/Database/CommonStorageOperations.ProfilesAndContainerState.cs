/*
 * Database operations for CVDs, containers, profiles, base images, policies and data transactions,
 * all run through a caller-supplied NHibernate session. Queries find in-progress sub-transactions,
 * container progress and the newest integrity reports, and from these decide whether a layer or
 * CVD integrity check must run. Other methods load profiles and build folder paths, and rewrite a
 * CVD and its container after a revert to snapshot. The rest change container pending state,
 * branch-reflector links and net rates, delete or hide base images, upgrade policies, find or
 * create CVD names, and pick the aggregate transaction for a sub-transaction. Most methods only
 * change entities held in the session and leave them for the caller to flush; UpgradeAllPolicies
 * and FindCvdNameId call Flush themselves.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.DataStructures;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using ExtendedArchiveInfo = Ralsalia.Common.SerializedObjects.ExtendedArchiveInfo;
using UserProfile = Ralsalia.Common.SerializedObjects.UserProfile;
using Ralsalia.Common.Events;

#endregion

namespace Ralsalia.Server.Common.Database
{
	public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
	{
		/// <summary>
		/// The lock is static, so FindCvdNameId runs one lookup-or-insert at a time across every
		/// instance in the process; it does not coordinate with other processes that use the same
		/// database.
		/// </summary>
		private static readonly object cvdNameLock = new object();

		#region ICommonStorageOperations Members

		/// <summary>
		/// Of the sub-transactions for this CVD whose status is InProgress and whose type is in
		/// transactionTypes, returns the one with the latest startTime, or null when none match.
		/// </summary>
		public SubTransaction GetLastCvdSubTransactionInProgress(ISession s, PvdId cvdId, TransactionType[] transactionTypes)
		{
			ICriteria criteria = s.CreateCriteria<SubTransaction>()
				.Add(Restrictions.Eq("pvdId", cvdId.Id))
				.Add(Restrictions.Eq("trnStatus", (int)ServerError.Code.InProgress))
				.Add(Restrictions.In("trnType", transactionTypes.Select(transactionType => (int) transactionType).ToArray()))
				.AddOrder(Order.Desc("startTime"))
				.SetMaxResults(1);
			var subTransaction = criteria.UniqueResult<SubTransaction>();
			return subTransaction;
		}

		/// <summary>
		/// Returns the OperationProgress of the container bound to this CVD id; -1 means no
		/// container was found, which callers can tell apart from a real progress value.
		/// </summary>
		public long GetCvdOperationProgress(ISession s, PvdId cvdId)
		{
			ICriteria criteria = s.CreateCriteria<Container>()
				.Add(Restrictions.Eq("pvdId", cvdId.Id))
				.SetMaxResults(1);
			Container container = criteria.UniqueResult<Container>();
			if (container != null)
			{
				return container.OperationProgress;
			}
			return -1;
		}

		#endregion

		/// <summary>
		/// Looks only at the newest System-owned LayerIntegrityReport for this layer on this
		/// volume. Cookies holds the protocol version as a string, so a Done report with Cookies
		/// "4" and currentProtocolVersion 5 triggers a rerun. A report in any status other than
		/// Failed or Done returns false.
		/// </summary>
		private static bool ShouldRunLayerIntegrityReport(ISession s, ImageIdentifier layerId, int volumeId, int currentProtocolVersion)
		{
			// 1) if last report == null -> run
			// 2) if last ended with ERROR -> run
			// 3) if (last succeeded and not on current protocol version) -> run
			// otherwise, don't run
			ICriteria criteria = s.CreateCriteria<Report>()
				.Add(Restrictions.Eq("layerId", layerId.ToString()))
				.Add(Restrictions.Eq("volumeId", volumeId))
				.Add(Restrictions.Eq("type", (int)ReportType.LayerIntegrityReport))
				.Add(Restrictions.Eq("username", ManagementStrings.System()))
				.AddOrder(Order.Desc("created"))
				.SetMaxResults(1);

			var report = criteria.UniqueResult<Report>();
			if(report == null // first case: never run a report on this layer OR
				|| report.Status == ReportStatus.Failed // last report ended with error OR
				|| (report.Status == ReportStatus.Done && !(currentProtocolVersion.ToString().Equals(report.Cookies)))) // need to run again due to protocol change
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// True only on exact equality, so with a threshold of 3 it fires at 6 failures but not at
		/// 5 or 7.
		/// </summary>
		private static bool NeedToAddCriticalEvent(long failedSubTransactions, long cvdIntegrityThreshold)
		{
			return failedSubTransactions == 2*cvdIntegrityThreshold;
		}

		/// <summary>
		/// Projects lastCvdUpdateProtocolVersion for the CVD; when no row is found FirstOrDefault
		/// yields 0, so a missing CVD counts as needing a run unless currentVersion is also 0.
		/// </summary>
		private bool NeedToRunIntegrityOnThisVersion(ISession s, PvdId cvdId, int currentVersion)
		{
			ICriteria criteria = s.CreateCriteria<Pvd>()
				.Add(Restrictions.Eq(Projections.Id(), cvdId.Id))
				.SetProjection(Projections.Property("lastCvdUpdateProtocolVersion"))
				.SetMaxResults(1);
			var lastVersionOfCvd = criteria.List<int>().FirstOrDefault();
			return !lastVersionOfCvd.Equals(currentVersion);
		}

		/// <summary>
		/// A report counts only if it is a System CVD integrity report whose name matches exactly
		/// and it was created at or after the latest trigger event for this CVD. The result is true
		/// only when the newest such report is Done. If no trigger event exists, the subquery gives
		/// no value, so no report matches and the result is false.
		/// </summary>
		private static bool LastCvdIntegrityReportSucceeded(ISession s, string cvdName, PvdId cvdId)
		{
			// All integrity reports on the CVD itself, since none was deleted
			var criteria = s.CreateCriteria<Report>()
				.Add(Restrictions.Eq("type", (int)ReportType.CvdIntegrityReport))
				.Add(Restrictions.Eq("username", ManagementStrings.System()))
				.Add(Restrictions.Like("name", ManagementStrings.CvdIntegrityReport(ManagementStrings.System(), cvdName), MatchMode.Exact));

			const string EVENT_LAST_TIME = "created";
			// The subquery ensures that a report finished before the latest trigger event (Info
			// severity, CVD_INTEGRITY_REPORT_TRIGGERED / CVD_MAY_BE_INCONSISTENT) is not taken as
			// proof that the CVD is consistent now.
			ICriteria lastCvdIntegritySucceeded =
				criteria.Add(
					Subqueries.PropertyGe(EVENT_LAST_TIME,
					                      DetachedCriteria.For<Event>()
					                      	.Add(Restrictions.Eq("severity", (byte)EventSeverity.Info))
					                      	.Add(Restrictions.Eq("longDescription", new LongDescriptionCode{Id = (long)ServerEventMinorCode.CVD_MAY_BE_INCONSISTENT}))
					                      	.Add(Restrictions.Eq("shortDescription", new ShortDescriptionCode{Id = (long)ServerEventMajorCode.CVD_INTEGRITY_REPORT_TRIGGERED}))
					                      	.Add(Restrictions.Eq("cvdId", cvdId.Id))
					                      	.SetProjection(Projections.Property("lastTime"))
					                      	.AddOrder(Order.Desc("lastTime"))
					                      	.SetMaxResults(1)))
					.AddOrder(Order.Desc("created"))
					.SetMaxResults(1);
			var lastIntegrityReportOfCvd = lastCvdIntegritySucceeded.UniqueResult<Report>();
			return (lastIntegrityReportOfCvd != null && lastIntegrityReportOfCvd.Status == ReportStatus.Done);
		}

		/// <summary>
		/// BaseImageNoLongerExists counts in both directions. Uploads count only manifest or
		/// image-version errors. Downloads count only for UpdateAppLayer or DriversAndTools
		/// transactions with a manifest, storage-corruption or missing-archive error.
		/// </summary>
		private static bool StatusCanIndicateCvdProblem(ServerError status, bool isUpload,TransactionType transactionType)
		{
			if(status.ErrorCode == ServerError.Code.BaseImageNoLongerExists)
			{
				return true;
			}
			if (isUpload)
			{
                return (status.ErrorCode == ServerError.Code.IncorrectManifestData ||
                        status.ErrorCode == ServerError.Code.BadImageVersion);
			}
			// it's a download
			if( (transactionType == TransactionType.UpdateAppLayer
				|| transactionType == TransactionType.DriversAndTools)
				&& ( status.ErrorCode == ServerError.Code.IncorrectManifestData
					|| status.ErrorCode == ServerError.Code.StorageCorrupted
					|| status.ErrorCode == ServerError.Code.ArchiveNoLongerAvailable))
			{
				return true; // We will just check the user had an update (since he INITIALLY the empty file was an actual file)
			}
			return false;
		}

		public IList<Profile> GetProfiles(ISession session, bool fetchFolders)
		{
			var criteria = session.CreateCriteria(typeof (Profile));
			// The left join to Folders returns one row per folder, so
			// DistinctRootEntityResultTransformer folds them back into a single Profile each;
			// profiles without folders are kept by the outer join.
			if(fetchFolders)
			{
				criteria.CreateAlias("Folders", "Folders", JoinType.LeftOuterJoin)
					.SetResultTransformer(new DistinctRootEntityResultTransformer());
			}

			return criteria.List<Profile>();
		}

		public IList<Profile> GetProfilesWithDrivers(ISession session)
		{
			// Two chained left joins (profile to folders to drivers) multiply rows per profile;
			// the distinct-root transformer gives each Profile once, with its folders and drivers
			// loaded.
			var criteria = session.CreateCriteria(typeof (Profile))
        .CreateAlias("Folders", "Folders", JoinType.LeftOuterJoin)
        .CreateAlias("Folders.Drivers", "Drivers", JoinType.LeftOuterJoin)
				.SetResultTransformer(new DistinctRootEntityResultTransformer());

			return criteria.List<Profile>();
		}

		public IDictionary<Folder, string> GetFoldersPaths(ISession session, IEnumerable<Folder> srcFolders)
		{
			IList<Folder> allFolders = new List<Folder>(srcFolders);
			List<FolderId> allParentIds;
			// Walks up the hierarchy one level per query: each pass asks GetFolders for the
			// distinct parents of the current level and stops when a level has no parents. The
			// loaded folders stay in the session, which GenerateFolderPath then reads through
			// session.Get.
			do
			{
				allParentIds = allFolders.Select(x => x.Parent).Where(x => x != null).Distinct().ToList();
				allFolders = this.GetFolders(session, allParentIds);
			} while (allParentIds.Count > 0);

			IDictionary<Folder, string> folders = new Dictionary<Folder, string>();
			// Duplicate source folders are computed once. Each folder gets its own empty path
			// cache, so caching only helps within one ancestor chain.
			foreach (Folder folder in srcFolders)
			{
				if (!folders.ContainsKey(folder))
				{
					folders.Add(folder, GenerateFolderPath(session, folder, new Dictionary<Folder, string>()));
				}
			}
			return folders;
		}

		public void UpdateCvdAndDeviceOnRevertToSnapshot(ISession session,
			PvdId cvdId,
			ExtendedArchiveInfo archiveInfo,
			CvdObjects cvdObjects,
			bool updateMinimalSetTime,
			Func<ImageVersion, ImageVersion> getNewVersion,
			long fileCount,
			long cvdSize,
			long cvdEfsSize,
			long cvdEfsFileCount,
			bool systemOnly,
			DomainInfo domainInfo)
		{
			Container container = null;
			Pvd cvd = this.GetCvd(session, cvdId);
			// A missing CVD ends the revert silently, with nothing changed.
			if (cvd == null)
			{
				return;
			}

			BaseImage baseImage = null;
			// The archive's base image and every layer are marked not obsolete again because the
			// reverted CVD now uses them.
			if (archiveInfo.BaseImage != null)
			{
				baseImage = this.GetBaseImageByBiIdentifier(session, archiveInfo.BaseImage, true);
				baseImage.Obsolete = false;
			}

			var layers = new List<BaseImage>();
			foreach (ImageIdentifier layInfo in archiveInfo.Layers)
			{
				BaseImage layer = this.GetBaseImageByBiIdentifier(session, layInfo, true);
				layer.Obsolete = false;
				layers.Add(layer);
			}

			// Actual layers become the archive's layers and pending layers are cleared, so no
			// earlier pending update is applied on top of the restored state.
			this.UpdateCvdActualLayers(session, cvdId, baseImage, layers);
			this.UpdateCvdPendingLayers(session, cvdId, null, null);

			//Cancel all the previous assignments
			this.CancelAllPreviousAssignments(session, new List<Pvd> { cvd });

			this.CloseAllOpenedTransactionsOnCvd(session, cvd.PvdId);

			// The imported flag is cleared in all cases. WAIT_FOR_SMALL_PROFILES is set only for a
			// system-only restore and cleared otherwise.
			cvd.ActionFlags = ActionFlagsUtility.ClearFlags(cvd.ActionFlags, ActionFlags.CVD_IMPORTED);

			// Restoring from WorkingBackup ( "managed bu=ackup") or from Snapshot (non bu)
			if (systemOnly)
			{
				cvd.ActionFlags |= ActionFlags.WAIT_FOR_SMALL_PROFILES;
			}
			else
			{
				cvd.ActionFlags = ActionFlagsUtility.ClearFlags(cvd.ActionFlags, ActionFlags.WAIT_FOR_SMALL_PROFILES);
			}

			// remember the previous token and reset the previous (if the checkin was nat done, we don't want to pass the new token to the device.)
			// Only after this 'pervious token' will communicate with the device, we will save the current token as confirmed.
			if (cvd.Container != null)
			{
				container = cvd.Container;
				// The container's current token is serialized as the confirmed restore token.
				cvd.ConfirmedRestoreToken = StaticUtils.GetSerializedRestoreToken(cvd.Container.Token, null);
			}

			// Keeps the CVD's major version and takes the minor version from the archive before
			// getNewVersion maps it; for example, a CVD at 3.7 and an archive minor of 2 pass
			// ImageVersion(3, 2).
			cvd.MachineVersion = getNewVersion(new ImageVersion(cvd.MachineVersion.Major, archiveInfo.MachineVersion.Minor));
			cvd.PvdByteCount = cvdSize;
			cvd.PvdEfsByteCount = cvdEfsSize;
			cvd.PvdEfsFileCount = cvdEfsFileCount;
			cvd.PvdFileCount = fileCount;

			//Remove uploadCommit since it might be null
			if (cvd.UploadCommit != null)
			{
				// The reference is cleared before the UploadCommit entity is deleted, so the CVD
				// no longer points at the deleted row.
				UploadCommit uploadCommit = cvd.UploadCommit;
				cvd.UploadCommit = null;
				session.Delete(uploadCommit);
			}

			cvd.PvdDriveLetters = archiveInfo.CvdDrives;
			cvd.LastUploadTime = archiveInfo.ArchiveTime;
			if (updateMinimalSetTime)
			{
				cvd.MinimalSetTime = archiveInfo.ArchiveTime;
			}
			cvd.OSVersion = cvdObjects.OSVersion;
			cvd.OSLicenseType = cvdObjects.OSLicenseType;
			cvd.Laptop = cvdObjects.Laptop;
			cvd.MachineVendorName = cvdObjects.MachineVendorName;
			// Domain info is stored as an XML string; a null domainInfo clears the column.
			cvd.DomainInfo = domainInfo == null ? null : XmlUtils.XmlSerializeObjectToString(domainInfo);

			//If the device has a name, update it (on restore)
			if (!string.IsNullOrEmpty(cvdObjects.Name))
			{
				cvd.Name = cvdObjects.Name;
			}

			// Drivers info is copied only when the CVD has a container and the archive carries
			// non-empty drivers info. The container is reloaded through session.Get to reach its
			// ContainerObjects, and CharacteristicsUpdateTime is stamped in UTC.
			if (container != null && !string.IsNullOrEmpty(cvdObjects.DriversInfo))
			{
				ContainerObjects containerObjects = session.Get<Container>(container.ContainerId.Id).ContainerObjects;
				if (containerObjects != null)
				{
					containerObjects.DriversInfo = cvdObjects.DriversInfo;
					container.CharacteristicsUpdateTime = DateTime.UtcNow;
					session.Update(containerObjects);
				}
			}

			//Update users
			if (cvdObjects.ExtendedProfileInfos != null)
			{
				// Each extended profile is converted to a UserProfile in the same order before the
				// CVD's user list is replaced through UpdateCvdUsers.
				var extendedProfileInfos = new UserProfile[cvdObjects.ExtendedProfileInfos.Count];
                for (int i = 0; i < extendedProfileInfos.Length; i++)
				{
                    extendedProfileInfos[i] = cvdObjects.ExtendedProfileInfos[i].ToUserProfile();
				}
				this.UpdateCvdUsers(session, cvd.PvdId, extendedProfileInfos);
			}
		}

        public long CountProfiles(ISession session)
		{
			return BaseStorageOperations.Count<Profile>(session);
		}

        public long CountDrivers(ISession session)
        {
            return BaseStorageOperations.Count<Driver>(session);
        }

		public void SetPendingState(ISession session, ContainerId containerId, PendingState newState)
		{
			// An unknown container id is ignored rather than reported.
			Container container = session.Get<Container>(containerId.Id);
			if (container != null)
			{
				container.PendingState = newState;
			}
		}

		public void SwapPendingState(ISession session, PendingState originalState, PendingState newState)
		{
			// Only non-obsolete containers in originalState are moved to newState; obsolete ones
			// keep their state.
			ICriteria crit = session.CreateCriteria<Container>()
				.Add(Restrictions.Eq("obsolete", false))
				.Add(Restrictions.Eq("pendingState", (int)originalState));
			IList<Container> containers = crit.List<Container>();
			foreach (Container container in containers)
			{
				container.PendingState = newState;
			}
		}

		public bool CouldObsoleteCvdsBeRemovedOnVolume(ISession session, int volumeId)
		{
			ICriteria workQueueEntityCriteria = session.CreateCriteria(typeof(WorkQueueEntity));
			// Counts RemoveCvdTask work-queue entries joined to a CVD on this volume; obsolete
			// CVDs can be removed only when no such task exists.
			workQueueEntityCriteria.Add(Restrictions.Eq("type", (short)WorkTasks.RemoveCvdTask))
				.CreateCriteria("Pvds", "pvd", JoinType.LeftOuterJoin)
				.CreateCriteria("pvd.volume", "volume", JoinType.LeftOuterJoin)
				.Add(Restrictions.Eq("id", volumeId));
			return Count(workQueueEntityCriteria) == 0;
		}

		public void SetCvdPendingRemoval(Pvd cvd)
		{
			cvd.PendingRemoval = true;
		}

		public void DeleteBaseImage(ISession session, ImageIdentifier biIdentifier)
		{
			// Delete the layer
			BaseImage baseImage = this.GetBaseImageByBiIdentifier(session, biIdentifier, true);
			// An unknown identifier deletes nothing.
			if (baseImage != null)
			{
				//NHibernate won't delete referenced objects from the "inverse" side (the collection).
				//We're aware of this and will cascade the delete ourselves (in Volume we will not cascade delete)
				//In order to have NHibernate delete this BI's entries in volume_BaseImage,
				//we empty the collection - and save the id of the BI BEFORE deleting the BI itself (otherwise baseImage.Id==ImageId.Empty)
				//NHibernate will delete from BIs to Volumes mapping by itself
				baseImage.Volumes.Clear();
				// This HQL delete runs at once against the database, using baseImage.ID while it
				// is still valid, before the BaseImage entity is deleted.
				session.CreateQuery("DELETE FROM BaseImageUpgradeCode WHERE BaseImageId=:baseImageId").SetInt32("baseImageId", baseImage.ID).ExecuteUpdate();
				session.Delete(baseImage);
			}
		}

		public void HideBaseImage(ISession session, ImageIdentifier biIdentifier, bool toHide)
		{
			BaseImage baseImage = this.GetBaseImageByBiIdentifier(session, biIdentifier, true);
			// Hiding appends the hidden-name suffix only if the name lacks it, so repeated calls
			// do not stack it. Unhiding clears Invisible only and leaves the suffix on the name.
			if (baseImage != null)
			{
				baseImage.Invisible = toHide;
				// Change the name
				if (toHide && !baseImage.Name.Contains(ManagementStrings.GetHiddenNameString()))
				{
					baseImage.Name = baseImage.Name + ManagementStrings.GetHiddenNameString();
				}
			}
		}

		public void UndeleteDevice(ISession session, ContainerId containerId, PvdId pvdId)
		{
			// If either the container or the CVD cannot be found, nothing is changed.
			Container container = this.GetContainer(session, containerId);
			if (container == null)
			{
				return;
			}

			Pvd pvd = this.GetCvd(session, pvdId);
			if (pvd == null)
			{
				return;
			}

			container.Obsolete = false;
			container.Pvd = pvd;
			container.PendingServerAction = false;
		}

		public void Lock(ISession session, object obj)
		{
			if (obj != null)
			{
				// LockMode.None reattaches the object to this session without a database lock or
				// version check; null is ignored.
				session.Lock(obj, LockMode.None);
			}
		}

		public void StoreNetRateAverages(ISession session, IList<ContainerNetRates> netRates)
		{
			// ToDictionary throws ArgumentException if two entries share a ContainerId.
			IDictionary<ContainerId, ContainerNetRates> containerNetRates = netRates.ToDictionary(x => x.ContainerId, x => x);

			IDictionary<ContainerId, Container> containers =
				this.GetContainers(session, containerNetRates.Keys)
				.ToDictionary(x => x.ContainerId, x => x);

			foreach (ContainerId containerId in containerNetRates.Keys)
			{
				// Rates for containers that are not found are dropped.
				if (containers.ContainsKey(containerId) && containers[containerId] != null)
				{
					containers[containerId].NetRate = containerNetRates[containerId].NetRate;
				}
			}
		}

		public void UpdateContainerVmId(ISession session, ContainerId containerId, Guid vmId)
		{
			Container container = this.GetContainer(session, containerId);
			container.VmId = vmId;
			session.Save(container);
		}

		/// <summary>
		/// This gets called when a device has a network outage, it sets the rate to 0 so we will know speed is not valid
		/// </summary>
		/// <param name="session"></param>
		/// <param name="containerId"></param>
		public void UpdateContainerRateOnDisconnect(ISession session, ContainerId containerId)
		{
			// A rate of 0 marks the measured speed as invalid; an unknown container is skipped by
			// StoreNetRateAverages.
			this.StoreNetRateAverages(session,
				new[]
					{
						new ContainerNetRates
							{
								ContainerId = containerId, NetRate = 0
							}
					});
		}

		public void ResetBranchReflectorId(ISession session, ContainerId containerId)
		{
			Container container = session.Get<Container>(containerId.Id);
			if (container == null)
			{
				// Unlike SetPendingState, a missing container here is an error.
				throw new ArgumentException("Device doesn't exists: " + containerId);
			}

			// Breaks from the BrandReflector
			container.BranchReflectorId = null;
		}

        public void ResetBranchReflectorReference(ISession session, IEnumerable<ContainerId> disabledBranchReflectors)
		{
			// First pass: every container whose BranchReflectorId is one of the disabled
			// reflectors is detached from it.
			IList<Container> containersList =
				session.CreateCriteria(typeof(Container))
				.Add(Restrictions.InG("branchReflectorId",
								 disabledBranchReflectors.Select(brId => brId.Id).ToList()))
					.List<Container>();

			foreach (Container container in containersList)
			{
				/* this is used to indicate that this is not a BR anymore */
				container.BranchReflectorId = null;
			}

			// Second pass: the disabled reflector containers themselves get ActuallyConnected
			// reset to 0.
			foreach (Container brContainer in this.GetContainers(session, disabledBranchReflectors))
			{
				brContainer.ActuallyConnected = 0;
			}
		}

		#region private auxiliary functions

		#region Folder Path

		/// <summary>
		/// Builds the path recursively from the root: a folder with no parent returns its bare
		/// name, and each child adds a backslash and its name, so root A, child B and grandchild C
		/// give "A\B\C". Parents are read through session.Get, and each computed path is cached in
		/// paths for the rest of the same chain.
		/// </summary>
		private static string GenerateFolderPath(ISession session, Folder folder, IDictionary<Folder, string> paths)
		{
			if (folder.Parent == null)
			{
				return folder.Name;
			}
			if (paths.ContainsKey(folder))
			{
				return paths[folder];
			}

			string parentPath =
				GenerateFolderPath(session, session.Get<Folder>(folder.Parent.Id), paths) + @"\" + folder.Name;
			paths.Add(folder, parentPath);
			return parentPath;
		}

		#endregion

		#endregion

		#region Settings Migration

		/// Policy
		/// <summary>
		/// Upgarde all policies to the new default factory version.
		/// This is called after adding/removing a setting
		/// This function creates/deletes the appropriate [Policy_Details] setting
		/// </summary>
		/// <param name="session">Seesion to use</param>
		/// <param name="newFactoryPolicyVersion"></param>
		public void UpgradeAllPolicies(ISession session, int newFactoryPolicyVersion)
		{
			// LockMode.Upgrade takes a pessimistic row lock on each policy while it is read, so
			// concurrent upgrades of the same policies wait rather than interleave.
			IEnumerable<Policy> policiesToUpdate = ListAllDbPolicies(session)
				.SetLockMode(LockMode.Upgrade)
				.List<Policy>();

			if (policiesToUpdate.Any())
			{
				foreach (Policy policy in policiesToUpdate)
				{
					policy.FactoryVersion = newFactoryPolicyVersion;
					session.Save(policy);
				}
			}

			// Flush writes the new FactoryVersion values before the method returns.
			session.Flush();
		}

		#endregion

		public void StoreArchiveInfo(Pvd pvd)
		{
			// The archive date is taken in UTC; LastUser is copied only when the CVD still has a
			// container.
			pvd.ArchiveDate = DateTime.UtcNow;
			if (pvd.Container != null)
			{
				pvd.LastUser = pvd.Container.Username;
			}
		}

		public CvdName FindCvdNameId(ISession session, string cvdName)
		{
			// A null name is treated as the empty string, so both map to the same CvdName row.
			cvdName = cvdName ?? string.Empty;
			long nameId;
			lock (cvdNameLock)
			{
				// Sends two queries in one round trip: the id of the matching name and the count
				// of matching rows. resultList[1] holds the count and resultList[0] holds the id.
				IMultiCriteria criteria = session.CreateMultiCriteria()
					.Add(session.CreateCriteria<CvdName>()
					.SetProjection(Projections.Property("id"))
					.Add(Restrictions.Eq("name", cvdName)))
					.Add(session.CreateCriteria<CvdName>()
					.SetProjection(Projections.RowCount())
					.Add(Restrictions.Eq("name", cvdName)));
				var resultList = criteria.List();
				var count = (int) ((List<object>)resultList[1])[0];
				if (count == 0)
				{
					// Inserting and flushing inside the lock makes the new row visible before
					// another caller can check the same name.
					var newCvdName = new CvdName { Name = cvdName };
					nameId = (long) session.Save(newCvdName);
					session.Flush();
				}
				else
				{
					nameId = (long) ((List<object>)resultList[0])[0];
				}
			}
			// Returns a new CvdName holding only the id and name, not the entity held by the
			// session.
			return new CvdName { Id = nameId, Name = cvdName };
		}

		#region TransactionType

		//Needed for backward compatibility
		private static TransactionType GetTransactionTypeBasedOnLayerType(SubTransaction subTransaction)
		{
			// A layer that is not Base is streamed; a Base layer is prefetched.
			if (subTransaction.BaseImage.LayerType != LayerType.Base)
			{
				return TransactionType.RestoreStreaming;
			}
			return TransactionType.RestorePrefetch;
		}

		private static void FixTransactionType(SubTransaction subTransaction)
		{
			// Only restore transactions that have a base image are rewritten, so their type is
			// derived from the layer type rather than the stored value.
			if (subTransaction.BaseImage != null &&
				(subTransaction.TransactionType == TransactionType.RestorePrefetch || subTransaction.TransactionType == TransactionType.RestoreStreaming))
			{
				subTransaction.TransactionType = GetTransactionTypeBasedOnLayerType(subTransaction);
			}
		}

		private static TransactionType DetermineTransactionType(SubTransaction subTransaction)
		{
			if (subTransaction.TransactionType == TransactionType.RestoreStreaming)
			{
				return GetTransactionTypeBasedOnLayerType(subTransaction);
			}

			return subTransaction.TransactionType;
		}

		/// <summary>
		/// The sub-transaction's type is normalized first so that it matches stored transactions.
		/// Real transactions must also match major and minor version. The newest match by startTime
		/// absorbs the sub-transaction; with no match, a new transaction is created.
		/// </summary>
		private DataTransaction FindAggregateTransaction(ISession s, SubTransaction subTransaction, bool isRealTransaction)
		{
			//Needed for backward compatibility
			FixTransactionType(subTransaction);

			TransactionType transactionType = DetermineTransactionType(subTransaction);

			ICriteria criteria = isRealTransaction
				? this.ListDbDataTransaction(s,
											 subTransaction.PvdId,
											 transactionType,
											 subTransaction.PvdName,
											 subTransaction.BaseImage,
											 subTransaction.MajorVersion,
											 subTransaction.MinorVersion)
				: this.ListDbDataTransaction(s, subTransaction.PvdId, transactionType, subTransaction.PvdName, subTransaction.BaseImage);

			criteria.AddOrder(Order.Desc("startTime"));
			IList<DataTransaction> transactions = this.ListDataTransactions(criteria);
			if (transactions.Count == 0)
			{
				return this.CreateNewTransaction(s, subTransaction, isRealTransaction);
			}
			return AggregateTransaction(s, transactions[0], subTransaction, isRealTransaction);
		}

		#endregion
	}
}
