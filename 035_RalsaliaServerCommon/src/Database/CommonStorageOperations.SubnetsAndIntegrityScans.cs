/*
 * Merges incoming sub-transactions into stored data transactions, keeps per-container subnet and
 * site rows, finds branch reflectors that share a container's subnets or site, and picks CVDs for
 * integrity scans within global and per-volume limits. Every public method works inside a
 * caller-supplied NHibernate session. Entities are loaded, changed in place or passed to
 * Save/Delete, and the caller's session writes them out. The subnet methods load the current rows,
 * build the wanted rows, and then call MergeSubnets, which deletes only rows of the caller's own
 * kind (agent-reported or user-defined) and adds what is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using System.Data.SqlClient;
using System.Net.Configuration;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Transform;
using Ralsalia.Server.Common.Entities;
using NHibernate.Criterion;
using System.Data;
using System.Security.Cryptography;
using NHibernate.SqlCommand;
using Ralsalia.Common.DesktopUtils;
using System.Security.Cryptography.X509Certificates;

namespace Ralsalia.Server.Common.Database {
	public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations {
		/// <summary>
		/// Folds one sub-transaction into an existing data transaction, or returns a new saved
		/// transaction in its place. For real transactions, sizes, duration and status come from
		/// the sub. For reflector transactions, only the reflector transfer total and an
		/// inconsistent-reflector status are taken.
		/// </summary>
		private DataTransaction AggregateTransaction(ISession s, DataTransaction dataTransaction, SubTransaction sub, bool isRealTransaction) {
			// Sanity Check
			bool isLightIgnorableFailure = (sub.TransactionType == TransactionType.Internal) &&
				((dataTransaction.TransactionType == TransactionType.Internal) || (dataTransaction.TransactionType == TransactionType.Internal));
			bool isFailTransaction = (dataTransaction.Status.IsSuccess) || (dataTransaction.Status.ErrorCode == ServerError.Code.DiskLetterChanged);
			// Because && binds tighter than ||, an existing transaction already marked
			// InconsistentReflectorState always gets a new transaction. Otherwise a new one is
			// started when the existing status is success or DiskLetterChanged, unless both sides
			// are Internal.
			bool shouldCreateNewTransaction = (isFailTransaction) && (!isLightIgnorableFailure) || dataTransaction.Status.Equals(ServerError.InconsistentReflectorState);
			// If the to-be-aggregated transaction failed, we don't want to continue and aggregate additional transactions for it.
			// Instead create a new transaction.
			if (shouldCreateNewTransaction) {
				return CreateNewTransaction(s, sub, isRealTransaction);
			}

			// For both flavors we need to update transaction's total file count and data size
			if (sub.TotalFileCount > dataTransaction.TotalFileCount) {
				dataTransaction.TotalFileCount = sub.TotalFileCount;
			}
			if (sub.TotalDataSize > dataTransaction.TotalDataSize) {
				dataTransaction.TotalDataSize = sub.TotalDataSize;
			}

			if (dataTransaction.StartTime > sub.StartTime) {
				dataTransaction.StartTime = sub.StartTime;
			}

			if (isRealTransaction) {
				if (sub.PostDedupFileCount > dataTransaction.PostDedupFileCount) {
					dataTransaction.PostDedupFileCount = sub.PostDedupFileCount;
				}
				if (sub.PostDedupDataSize > dataTransaction.PostDedupDataSize) {
					dataTransaction.PostDedupDataSize = sub.PostDedupDataSize;
				}

				// Transfer sizes and duration are cumulative across subs, unlike the totals above.
				dataTransaction.PreLzTransferSize += sub.PreLzTransferSize;
				dataTransaction.ActualTransferSize += sub.ActualTransferSize;
				dataTransaction.TransferDuration += GetTransferDuration(sub);
				// The latest sub's status replaces the stored one, so a success after a failure
				// leaves the transaction marked successful.
				dataTransaction.Status = sub.Status;
				// Recomputed from the accumulated actual transfer against the maximum total. For
				// example, 30 and 20 transferred of a 100 total give 100 - 50 = 50.
				dataTransaction.SavingPercentage = TransactionSavingPercentage((int)sub.Status.ErrorCode, dataTransaction.ActualTransferSize, dataTransaction.TotalDataSize);


			} else {
				// All reflector transactions should have the same total size so we can overite the prelz
				dataTransaction.ReflectorActualTransferSize += sub.PreLzTransferSize;
				// Only an inconsistent-reflector status is carried over; any other reflector
				// status leaves the stored status unchanged.
				if (sub.Status == ServerError.InconsistentReflectorState) {
					dataTransaction.Status = sub.Status;
				}
			}

			// update end Time
			if (isRealTransaction) {
				// EndTime advances only on success or DiskLetterChanged; after a failed sub the
				// previous EndTime, possibly null, stays.
				if (sub.Status.IsSuccess || sub.Status.ErrorCode == ServerError.Code.DiskLetterChanged) {
					dataTransaction.EndTime = sub.EndTime;
				}
			}

			return dataTransaction;
		}

		/// <summary>
		/// Builds and saves a new transaction from a single sub. The CVD name is looked up by
		/// PvdName and stored with its id.
		/// </summary>
		private DataTransaction CreateNewTransaction(ISession s, SubTransaction sub, bool isRealTransaction) {
            CvdName cvdName = this.FindCvdNameId(s, sub.PvdName);
            var cvdNameOrdinal = new CvdNameWithOrdinal { Id = cvdName.Id, Name = cvdName.Name };
			DataTransaction dt;
			if (isRealTransaction) {
				dt = new DataTransaction
				{
					ActualTransferSize = sub.ActualTransferSize,
					BaseImage = sub.BaseImage,
					MajorVersion = sub.MajorVersion,
					MinorVersion = sub.MinorVersion,
					PostDedupDataSize = sub.PostDedupDataSize,
					PostDedupFileCount = sub.PostDedupFileCount,
					PreLzTransferSize = sub.PreLzTransferSize,
					PvdId = sub.PvdId,
					PvdName = sub.PvdName,
					CvdNameWithOrdinal = cvdNameOrdinal,
					ReflectorActualTransferSize = 0,
					StartTime = sub.StartTime,
					Status = sub.Status,
					TotalDataSize = sub.TotalDataSize,
					TotalFileCount = sub.TotalFileCount,
					TransferDuration = GetTransferDuration(sub),
					TransactionType = sub.TransactionType,
					SavingPercentage = TransactionSavingPercentage((int)sub.Status.ErrorCode, sub.ActualTransferSize, sub.TotalDataSize)
				};

				if (sub.Status.IsSuccess || sub.Status.ErrorCode == ServerError.Code.DiskLetterChanged) {
					dt.EndTime = sub.EndTime;
				}
			} else {
				// Reflector transactions zero every real-transfer field. They count the sub's
				// pre-LZ size as reflector transfer and start as InProgress unless the sub
				// reported an inconsistent reflector. No EndTime, duration or saving percentage is
				// set.
				dt = new DataTransaction
				{
					ActualTransferSize = 0,
					BaseImage = sub.BaseImage,
					MajorVersion = sub.MajorVersion,
					MinorVersion = sub.MinorVersion,
					PostDedupDataSize = 0,
					PostDedupFileCount = 0,
					PreLzTransferSize = 0,
					PvdId = sub.PvdId,
					PvdName = sub.PvdName,
					CvdNameWithOrdinal = cvdNameOrdinal,
					ReflectorActualTransferSize = sub.PreLzTransferSize,
					StartTime = sub.StartTime,
					Status = sub.Status.Equals(ServerError.InconsistentReflectorState) ? ServerError.InconsistentReflectorState : ServerError.InProgress,
					TotalDataSize = sub.TotalDataSize,
					TotalFileCount = sub.TotalFileCount,
					TransactionType = sub.TransactionType
				};
			}

			// Save attaches the new transaction to the session so later aggregation calls in the
			// same session can update it.
			s.Save(dt);
			return dt;
		}

		/// <summary>
		/// Whole seconds from TransferStartTime to EndTime, truncated. For example, 90.7 seconds
		/// gives 90. If either time is missing, it gives 0.
		/// </summary>
		private static long GetTransferDuration(SubTransaction sub) {
			return sub.EndTime == null || sub.TransferStartTime == null ? 0 : (long)(((DateTime)sub.EndTime) - ((DateTime)sub.TransferStartTime)).TotalSeconds;
		}

		/// <summary>
		/// Null for any non-success status. Otherwise it is the share of data not transferred,
		/// rounded to two digits: 25 transferred of 100 gives 75.
		/// </summary>
		private static float? TransactionSavingPercentage(int tranStatus, long actualTransferSize, long totalDataSize) {
			if (tranStatus != (int)ServerError.Code.Success) {
				return null;
			}

			// Guards against division by zero and against negative savings when more was sent than
			// the total size.
			if (actualTransferSize > totalDataSize || totalDataSize == 0) {
				return 0.0f;
			}

			return (float)MathUtils.RoundTwoDigits(100 - (100.0 * actualTransferSize / totalDataSize));
		}

		/// <summary>
		/// Syncs the agent-reported subnet rows for the container, then its current IPv4 address;
		/// user-defined rows are left alone.
		/// </summary>
		public void UpdateSubnetInfosAndCurrentIp(ISession session, Container container, AgentInformation agentInfo) {
			IList<SubnetInfo> currentSubnets = CurrentSubnetsCriteria(session, container.ContainerId).List<SubnetInfo>();
			IList<SubnetInfo> newSubnets = CreateNewSubnets(container.ContainerId, agentInfo);

			MergeSubnets(session, currentSubnets, newSubnets, false);

			UpdateCurrentIp(container, agentInfo);
		}

		/// <summary>
		/// A failure while parsing the address is logged and swallowed, so subnet changes already
		/// made in the session still go through.
		/// </summary>
		private static void UpdateCurrentIp(Container container, AgentInformation agentInfo) {
			try {
				if (agentInfo != null && agentInfo.CurrentAddress != null) {
					container.IpAddressV4 = NetUtils.CreateIpAddressV4(agentInfo.CurrentAddress);
				}
			} catch(Exception e) {
				logger.Error(string.Format("Failed to set IpAddress on container: {0}", container.ContainerId), e);
			}
		}

		/// <summary>
		/// Builds one SUBNET-priority row per local address, with the accepts flag copied from that
		/// address, plus one SITE-priority row when a site name is present.
		/// </summary>
		private static IList<SubnetInfo> CreateNewSubnets(ContainerId containerId, AgentInformation agentInfo) {
			var list = new List<SubnetInfo>();
			// default agentInfo that sent from B1/B2 is null
			if (agentInfo == null) {
				return list;
			}
			foreach (var itemAddr in agentInfo.LocalAddresses) {
				var subMask = new SubnetInfo(containerId.Id, NetUtils.CreateSubnetMaskV4(itemAddr), null,
				                              itemAddr.AcceptsConnections, (int)SubnetInfo.SubnetPriority.SUBNET);
				list.Add(subMask);
			}
			if (!string.IsNullOrEmpty(agentInfo.Site)) {
				var sb2 = new SubnetInfo(containerId.Id, null, agentInfo.Site, true, (int)SubnetInfo.SubnetPriority.SITE);
				list.Add(sb2);
			}
			return list;
		}

		/// <summary>
		/// Replaces the container's user-defined subnets with the given strings; agent-reported
		/// rows are left alone.
		/// </summary>
		public void UpdateSubnetInfos(ISession session, ContainerId containerId, string[] subnets) {
			IList<SubnetInfo> currentSubnets = CurrentSubnetsCriteria(session, containerId).List<SubnetInfo>();
			IList<SubnetInfo> newSubnets = CreateNewSubnets(containerId, subnets);
			MergeSubnets(session, currentSubnets, newSubnets, true);
		}

		private static IList<SubnetInfo> CreateNewSubnets(ContainerId containerId, string[] subnets) {
			var list = new List<SubnetInfo>();
			// A null array yields no rows, which removes all existing user-defined subnets for the
			// container.
			if (subnets == null) {
				return list;
			}

			foreach (var subnet in subnets) {
				var sub = new SubnetInfo(containerId.Id, NetUtils.CreateSubnetMaskV4(subnet), null, true, (int)SubnetInfo.SubnetPriority.USER_DEFINED);
				list.Add(sub);
			}
			return list;
		}

		/// <summary>
		/// Whether a row counts as already present is decided by the lists' Contains, so it rests
		/// on SubnetInfo's equality. For example, with current rows {agent X, user Y}, an agent
		/// update of {Z} deletes X, keeps Y and saves Z.
		/// </summary>
		private static void MergeSubnets(ISession session, IList<SubnetInfo> currentSubnets, IList<SubnetInfo> newSubnets, bool userDefinedSubnets) {
			foreach (var subnetInfo in currentSubnets) {
				if (!newSubnets.Contains(subnetInfo)) {
					// Deletion is limited to the caller's kind: the user-defined path removes only
					// USER_DEFINED rows, and the agent path removes only the other priorities.
					if ((userDefinedSubnets && subnetInfo.Priority == (int)SubnetInfo.SubnetPriority.USER_DEFINED) ||
					    (!userDefinedSubnets && subnetInfo.Priority != (int)SubnetInfo.SubnetPriority.USER_DEFINED)) {
						session.Delete(subnetInfo);
					}
				}
			}

			foreach (var subnetInfo in newSubnets) {
				if (!currentSubnets.Contains(subnetInfo)) {
					session.Save(subnetInfo);
				}
			}
		}


		/// <summary>
		/// Lists non-obsolete branch reflectors, other than the caller, that accept connections on
		/// a subnet mask matching one of the caller's local addresses, or on its site when
		/// includeSites is set.
		/// </summary>
		public IEnumerable<Container> GetMatchingBranchReflectors(ISession session, ContainerId containerId, bool includeSites, bool includePaused) {
			var container = GetContainer(session, containerId);
			// list to store internal containers which being merged from entity Conainer n SubnetInfo
			var list = CreateBrCriteriaWithSubnets(session);

			AddSearchFilter(list, container.AgentInfo, includeSites); // self filter
			AddBrFilter(list, containerId, includePaused);

			// first find the "nearest" reflector so they will get the chance to download from us first
			list.AddOrder(Order.Asc("subnetInfo.priority"));

			// The left join yields one row per matching subnet row, so the same reflector can
			// appear more than once here.
			IList<Container> allMatches = list.List<Container>();
			return FinalizeBrList(allMatches, container.BranchReflectorId);

		}

		/// <summary>
		/// The outer join to SubnetInfos exposes the subnetInfo alias that the filter and ordering
		/// refer to.
		/// </summary>
		private static ICriteria CreateBrCriteriaWithSubnets(ISession session) {
			return session.CreateCriteria(typeof(Container))
					.Add(Restrictions.Eq("obsolete", false))
					.CreateAlias("SubnetInfos", "subnetInfo", JoinType.LeftOuterJoin);
		}

		private static void AddSearchFilter(ICriteria criteria, AgentInformation agentInfo, bool includeSites) {
			var subnets = CreateSubnetFilter(agentInfo);
			var searchCriterion = (AbstractCriterion)Restrictions.InG("subnetInfo.subnetMaskV4", subnets);

			// The site match is OR-ed with the mask match, so either one qualifies a reflector.
			// Both are further limited to rows that accept connections.
			if (includeSites && agentInfo != null && !string.IsNullOrEmpty(agentInfo.Site)) {
				searchCriterion = Restrictions.Or(searchCriterion, Restrictions.Eq("subnetInfo.site", agentInfo.Site));
			}
			criteria.Add(searchCriterion)
					.Add(Restrictions.Eq("subnetInfo.accepts", true));
		}

		private static void AddBrFilter(ICriteria criteria, ContainerId containerId, bool includePaused) {
			// in container list is object container so we need to use id since we are between queries
			criteria.Add(Restrictions.Not(Restrictions.Eq("id", containerId.Id)))	// do not match ourselves
					.Add(Restrictions.Eq("proxy", true));	//match only branch reflectors

			// only match active BRs
			if (!includePaused) {
				criteria.Add(Restrictions.Eq("proxyPause", false));
			}
		}

		/// <summary>
		/// Addresses whose subnet mask cannot be computed are skipped rather than added as null.
		/// </summary>
		private static IList<long> CreateSubnetFilter(AgentInformation agentInfo) {
			var subnets = new List<long>();
			// default agentInfo that sent from B1/B2 is null
			if (agentInfo == null) {
				return subnets;
			}

			foreach (var adrInfo in agentInfo.LocalAddresses) {
				var mask = NetUtils.CreateSubnetMaskV4(adrInfo);
				if (mask != null) {
					subnets.Add((long)mask);
				}
			}
			return subnets;
		}

		/// <summary>
		/// Keeps only the first row for each container, which preserves the priority order. The
		/// last-used reflector, if it matched, is moved to the front.
		/// </summary>
		private static IEnumerable<Container> FinalizeBrList(IList<Container> allMatches, long? lastUsedBr) {
			var list = new LinkedList<Container>();
			var added = new HashSet<ContainerId>();
			foreach (Container current in allMatches) {
				if (!added.Contains(current.ContainerId)) {
					added.Add(current.ContainerId);
					if (lastUsedBr != null && lastUsedBr == current.ContainerId.Id) {
						list.AddFirst(current);
					} else {
						list.AddLast(current);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Changes are made on the loaded container and are not saved explicitly. The subnets array
		/// replaces all user-defined subnets for the container.
		/// </summary>
		public Container ConfigureBranchReflector(ISession session, ContainerId containerId, int maxConnections, int cacheSizeInGb, string[] subnets, string cacheDrive) {
			Container brContainer = GetContainer(session, containerId);

			// update the container weight
			brContainer.MaxConnections = maxConnections;
			brContainer.BranchReflectorCacheSize = cacheSizeInGb;
			brContainer.BranchReflectorCacheDrive = cacheDrive;

			UpdateSubnetInfos(session, containerId, subnets);
			return brContainer;
		}
		/// <summary>
		/// Returns only user-defined rows that have a mask, decoded back to text in row id order.
		/// </summary>
		public string[] GetBranchReflectorSubnets(ISession session, ContainerId containerId) {
			IList<SubnetInfo> currentSubnets = CurrentSubnetsCriteria(session, containerId)
				.Add(Restrictions.Eq("priority", (int)SubnetInfo.SubnetPriority.USER_DEFINED))
				.Add(Restrictions.IsNotNull("subnetMaskV4"))
				.List<SubnetInfo>();

			return currentSubnets.Select(x => NetUtils.DecodeSubnetMaskV4(x.SubnetMaskV4.Value)).ToArray();
		}

		/// <summary>
		/// Ordering by id gives a stable row order for merges and for the subnet list returned to
		/// callers.
		/// </summary>
		private static ICriteria CurrentSubnetsCriteria(ISession session, ContainerId containerId) {
			return session.CreateCriteria<SubnetInfo>().Add(Restrictions.Eq("containerId", containerId.Id)).AddOrder(Order.Asc("id"));
		}

		public void UpdateReportStatus(ISession session, ReportId reportId, ReportStatus status) {
			Report report = GetReport(session, reportId);
			// A missing report is logged at Info level and ignored instead of raising an error.
			if (report == null) {
				logger.Info(string.Format("failed to UpdateReportStatus report {0} could not be found.(status {1})", reportId, status));
				return;
			}
			report.Status = status;
		}

		public Report GetReport(ISession session, ReportId reportId) {
			return session.Get<Report>(reportId.Id);
		}

		public IList<BaseImageWithCvdCount> GetAllEligibleAppLayers(ISession session) {
			return ListDbAppLayers(session).AddOrder(Order.Asc("name")).List<BaseImageWithCvdCount>();
		}

		/// <summary>
		/// The only check is that the CVD exists.
		/// </summary>
		public bool ValidateCvdCouldBeFinalized(ISession session, PvdId referenceCvdId) {
			Pvd cvd = GetCvd(session, referenceCvdId);
			if(cvd == null) {
				return false;
			}

			return true;
		}

		public void CloseAllOpenedTransactionsOnCvd(ISession s, PvdId cvdId) {
			// Runs as a native SQL update, so DataTransaction objects already loaded in this
			// session keep their old EndTime.
			var updateQuery = s.CreateSQLQuery(@"UPDATE DataTransaction set endTime = :endTime WHERE pvdId = :cvdId AND endTime IS NULL")
								.SetInt64("cvdId", cvdId.Id)
								.SetDateTime("endTime", DateTime.UtcNow);

			updateQuery.ExecuteUpdate();
		}

		/// <summary>
		/// Adds the given values to the volume's counters as deltas; if the volume does not exist,
		/// returns null and changes nothing.
		/// </summary>
		public Volume UpdateVolumeStat(ISession session, int id, long statSisPointers, long statVirtualPointers, long statGen1Entries, long statGen2Entries, long statDiffFiles, long statSmallFiles, long statMetaSisEntries) {
			Volume volume = GetVolume(session, id);

			if (volume == null) {
				return null;
			}

			volume.StatSisPointers += statSisPointers;
			volume.StatVirtualPointers += statVirtualPointers;
			volume.StatGen1Entries += statGen1Entries;
			volume.StatGen2Entries += statGen2Entries;
			volume.StatDiffFiles += statDiffFiles;
			volume.StatSmallFiles += statSmallFiles;
			volume.StatMetaSisEntries += statMetaSisEntries;
			return volume;
		}

		public void UpdateIopsFileSystemStat(ISession session, IList<IopsStat> iopsStat) {
			// Read once before the loop so every saved stat in the batch carries the same end
			// time.
			DateTime endTime = GetSystemUtcTime(session);
			foreach(IopsStat stat in iopsStat) {
				stat.EndTime = endTime;
				session.Save(stat);
			}
		}

		/// <summary>
		/// Picks CVDs to scan, counting tasks that are already running toward both limits. For
		/// example, with limits 3 and 1 per volume, one running task on volume A, and pending
		/// (2,A),(3,B),(4,B),(5,C): 2 and 4 are skipped, while 3 and 5 are taken.
		/// </summary>
		private static IList<PvdId> FindPendingCheckCvdsForScan(int taskLimit, int taskLimitPerVolume,
																IList<CvdVolumePair> cvdsToIgnore,
																IEnumerable<CvdVolumePair> cvdsPendingCheck) {

			var volumeTaskCount = new Dictionary<long, int>();
			int taskCount = 0;
			var list = new List<PvdId>();

			// Each running task occupies a slot, including one on a volume that is also pending.
			foreach (var cvdIdVolumeId in cvdsToIgnore) {
				if (!volumeTaskCount.ContainsKey(cvdIdVolumeId.volumeId)) {
					volumeTaskCount[cvdIdVolumeId.volumeId] = 0;
				}
				volumeTaskCount[cvdIdVolumeId.volumeId]++;
				taskCount++;
			}

			var cvdsToIgnoreSet = new HashSet<long>(cvdsToIgnore.Select(x => x.cvdId));
			foreach (var cvdIdVolumeId in cvdsPendingCheck) {
				// The global limit is checked before each candidate; once it is reached the
				// remaining candidates are ignored.
				if (taskCount >= taskLimit) {
					break;
				}

				if (!volumeTaskCount.ContainsKey(cvdIdVolumeId.volumeId)) {
					volumeTaskCount[cvdIdVolumeId.volumeId] = 0;
				}

				if (!cvdsToIgnoreSet.Contains(cvdIdVolumeId.cvdId)) {
					// The per-volume counter is raised even when the candidate is refused, which
					// has no effect since it only grows.
					if (++volumeTaskCount[cvdIdVolumeId.volumeId] <= taskLimitPerVolume) {
						list.Add(new PvdId(cvdIdVolumeId.cvdId));
						taskCount++;
					}
				}
			}

			return list;
		}

		public IList<PvdId> FindPendingIntegrityCheckCvdsForScan(ISession session, int taskLimit, int taskLimitPerVolume) {
			return FindPendingCheckCvdsForScan(taskLimit, taskLimitPerVolume,
											   GetAllCvdsWithRunningCvdIntegrityTasksWithVolume(session),
											   GetAllCvdsWithPendingIntegrityCheck(session));
		}

		public IList<PvdId> FindPendingLightIntegrityCheckCvdsForScan(ISession session, int taskLimit, int taskLimitPerVolume) {
			return FindPendingCheckCvdsForScan(taskLimit, taskLimitPerVolume,
											   GetAllCvdsWithRunningCvdLightIntegrityTasksWithVolume(session),
											   GetAllCvdsWithPendingLightIntegrityCheck(session));
		}

		/// <summary>
		/// Selects CVDs whose given flag is set, whose volume is mounted and that have no queued
		/// capture, assign, move or create-from-image work item. The oldest lastScanTime comes
		/// first, so least recently scanned CVDs are picked first.
		/// </summary>
		private static IList<CvdVolumePair> GetCvdVolumePairsWithSpecificBitSet(ISession session, string bitFieldName) {
			return session.CreateCriteria<Pvd>()
				.CreateAlias("volume", "volume", JoinType.InnerJoin)
				.Add(Restrictions.Eq(bitFieldName, true))
				.Add(Restrictions.Eq("volume.state", (int)VolumeState.Mounted))
				.Add(Subqueries.PropertyNotIn(
				"id", DetachedCriteria.For<WorkQueueEntity>()
				.Add(Restrictions.InG<WorkTasks>("type", new List<WorkTasks> {
					WorkTasks.CaptureBiTask,
					WorkTasks.AssignBiTask,
					WorkTasks.AssignBiV2Task,
					WorkTasks.MoveCvdTask,
					WorkTasks.CreateCvdFromBiTask,
					WorkTasks.MoveCvdTask
				}))
				.CreateAlias("Pvds", "Pvds", JoinType.InnerJoin)
				.SetProjection(Projections.ProjectionList()
									.Add(Projections.Property("Pvds.id")))))
				.SetProjection(Projections.ProjectionList()
									.Add(Projections.Alias(Projections.Property("id"), "cvdId"))
									.Add(Projections.Alias(Projections.Property("volume.id"), "volumeId")))
				.AddOrder(Order.Asc("lastScanTime"))
				.SetResultTransformer(Transformers.AliasToBean<CvdVolumePair>())
				.List<CvdVolumePair>();
		}

		private static IList<CvdVolumePair> GetAllCvdsWithPendingIntegrityCheck(ISession session) {
			return GetCvdVolumePairsWithSpecificBitSet(session, "pendingIntegrityCheck");
		}

		private static IList<CvdVolumePair> GetAllCvdsWithPendingLightIntegrityCheck(ISession session) {
			return GetCvdVolumePairsWithSpecificBitSet(session, "pendingScanCheck");
		}

		/// <summary>
		/// Returns one pair for each CVD attached to a work queue entry of the given type; the type
		/// is compared as a short.
		/// </summary>
		private static IList<CvdVolumePair> AllCvdsWithRunningTaskWithVolume(ISession session, WorkTasks taskType) {
			return session.CreateCriteria<WorkQueueEntity>("wq")
				.CreateAlias("Pvds", "Pvds", JoinType.InnerJoin)
				.CreateAlias("Pvds.volume", "volume", JoinType.InnerJoin)
				.Add(Restrictions.Eq("type", (short)taskType))
				.SetProjection(
							Projections.ProjectionList()
										.Add(Projections.Alias(Projections.Property("Pvds.id"), "cvdId"))
										.Add(Projections.Alias(Projections.Property("volume.id"), "volumeId")))
				.SetResultTransformer(Transformers.AliasToBean<CvdVolumePair>())
				.List<CvdVolumePair>();
		}

		private static IList<CvdVolumePair> GetAllCvdsWithRunningCvdIntegrityTasksWithVolume(ISession session) {
			return AllCvdsWithRunningTaskWithVolume(session, WorkTasks.RunReportTask);
		}

		private static IList<CvdVolumePair> GetAllCvdsWithRunningCvdLightIntegrityTasksWithVolume(ISession session) {
			return AllCvdsWithRunningTaskWithVolume(session, WorkTasks.LightIntegrityScanTask);
		}
	}
}
