/*
 * Reads and writes CVD (Pvd) rows, policies, image-store blobs, containers and work-queue tasks
 * through an NHibernate session that the caller passes in. Most lookups build criteria on string
 * property names, sometimes filtered on the obsolete or pendingRemoval flags, and return the first
 * match or null. All layer updates go through UpdateCvdLayers and differ only in the LayerStatus
 * they pass. The task methods count WorkQueueEntity rows linked to a CVD, or queued ahead of a
 * task id, to decide whether work may proceed. No method here opens or commits a transaction; each
 * works inside the session it is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Type;
using Ralsalia.Server.Common.Entities;
using PolicyWithCvdCount = Ralsalia.Server.Common.Entities.PolicyWithCvdCount;

namespace Ralsalia.Server.Common.Database
{
	public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
	{
        /// <summary>
        /// Marks the base image as pending on the CVD entity through CvdSetBaseImage, then saves
        /// one new relation for each entry BuildLayerList produces. It only inserts; existing
        /// relation rows are neither read nor removed here, and the CVD itself is not passed to
        /// Save.
        /// </summary>
        public void SetCvdInitialPendingLayers(ISession s, Pvd cvd, BaseImage bi, IList<BaseImage> layers)
		{
			// The guard skips building the joined layer string when debug logging is off.
			if (logger.IsDebugEnabled)
			{
				logger.DebugFormat("Setting initial pending layers - CvdId: {0}, BaseImage: '{1}', Layers: '{2}'", cvd.PvdId, bi, layers.EnumerableToString(", "));
			}

			CvdSetBaseImage(cvd, bi, LayerStatus.Pending);

			IList<CvdBaseImageRelation> newLayersList = BuildLayerList(cvd, layers, LayerStatus.Pending);
			if (logger.isTraceEnabled)
			{
				logger.TraceFormat("SetCvdInitialPendingLayers - NewLayerList: {0}", newLayersList.EnumerableToString(", "));
			}
			foreach (CvdBaseImageRelation relation in newLayersList)
			{
			    s.Save(relation);
			}
		}

		/// <summary>
		/// The three public layer updates share UpdateCvdLayers and differ only in status: Enforced
		/// for actual layers, Pending for pending layers, and PendingCapture with a null base image
		/// for recording app layers.
		/// </summary>
		public void UpdateCvdActualLayers(ISession s, PvdId cvdId, BaseImage bi, IList<BaseImage> layers)
		{
			UpdateCvdLayers(s, cvdId, bi, layers, LayerStatus.Enforced);
		}

		public void UpdateCvdPendingLayers(ISession s, PvdId cvdId, BaseImage bi, IList<BaseImage> layers)
		{
			UpdateCvdLayers(s, cvdId, bi, layers, LayerStatus.Pending);
		}

		public void UpdateRecordingAppLayers(ISession s, PvdId cvdId, IList<BaseImage> layers)
		{
			UpdateCvdLayers(s, cvdId, null, layers, LayerStatus.PendingCapture);
		}

		/// <summary>
		/// A non-zero Guid wins and becomes a primary-key lookup, ignoring ID and Version.
		/// Otherwise rows are matched on policyid, and a null Version matches every version.
		/// </summary>
		public Policy GetPolicyByIdentifier(ISession session, PolicyIdentifier policyIdentifier, bool includeObsolete)
		{
			if (policyIdentifier.Guid != 0)
			{
				return FindPolicyByGuid(session, policyIdentifier, includeObsolete);
			}
			else
			{
				ICriteria criteria = session.CreateCriteria<Policy>().Add(Restrictions.Eq("policyid", policyIdentifier.ID));
				if (!includeObsolete)
				{
					criteria.Add(Restrictions.Eq("obsolete", false));
				}
				if (policyIdentifier.Version != null)
				{
					criteria
						.Add(Restrictions.Eq("majorVersion", policyIdentifier.Version.Major))
						.Add(Restrictions.Eq("minorVersion", policyIdentifier.Version.Minor));
				}
				// No ordering is added, so when several rows match, which one comes first is up to
				// the database; for example, ID 7 with a null Version and rows 1.0 and 1.1 can
				// return either row.
				IList<Policy> result = criteria.List<Policy>();
				if (result.Count != 0)
				{
					return result[0];
				}
			}
			return null;
		}

		public IList<Policy> GetAllPolicies(ISession session, bool includeObsolete)
		{
			ICriteria criteria = session.CreateCriteria<Policy>();
			if (!includeObsolete)
			{
				criteria.Add(Restrictions.Eq("obsolete", false));
			}
			IList<Policy> policies = criteria.List<Policy>();
			return policies;
		}
        /// <summary>
        /// Loads by primary key and applies the obsolete filter in memory, since Get takes no
        /// restrictions.
        /// </summary>
        private static Policy FindPolicyByGuid(ISession session, PolicyIdentifier policyIdentifier, bool includeObsolete)
		{
            Policy policy = session.Get<Policy>(policyIdentifier.Guid);
			if (policy == null)
			{
				return null;
			}
			if (policy.Obsolete && !includeObsolete)
			{
				return null;
			}
			return policy;
		}

		/// <summary>
		/// Same identifier rules as GetPolicyByIdentifier, but against the PolicyWithCvdCount
		/// mapping; a non-zero Guid goes straight to Get.
		/// </summary>
		public PolicyWithCvdCount GetPolicyWithCvdCountByIdentifier(ISession session, PolicyIdentifier policyIdentifier, bool includeObsolete)
		{
			if (policyIdentifier.Guid != 0)
			{
                return session.Get<PolicyWithCvdCount>(policyIdentifier.Guid);
			}
			ICriteria criteria = session.CreateCriteria<PolicyWithCvdCount>().Add(Restrictions.Eq("policyid", policyIdentifier.ID));
			if (!includeObsolete)
			{
				criteria.Add(Restrictions.Eq("obsolete", false));
			}
			if (policyIdentifier.Version != null)
			{
				criteria
					.Add(Restrictions.Eq("majorVersion", policyIdentifier.Version.Major))
					.Add(Restrictions.Eq("minorVersion", policyIdentifier.Version.Minor));
			}
			IList<PolicyWithCvdCount> result = criteria.List<PolicyWithCvdCount>();
			if (result.Count != 0)
			{
				return result[0];
			}
			return null;
		}

		/// <summary>
		/// The type value selects the row; if more than one row has that type, only the first
		/// returned is used.
		/// </summary>
		public ImageStore GetImageStoreEntity(ISession s, short type)
		{
			ICriteria criteria = s.CreateCriteria(typeof(ImageStore));
			criteria.Add(Expression.Eq("type", type));
			IList<ImageStore> list = criteria.List<ImageStore>();
			if (list.Count == 0)
			{
				return null;
			}
			return list[0];

		}

		/// <summary>
		/// Acts as an upsert keyed on type: it inserts and flushes when no row exists, and
		/// otherwise overwrites the image on the first matching row.
		/// </summary>
		public void SetImageStoreEntity(ISession s, byte[] image, short type)
		{
			ICriteria criteria = s.CreateCriteria(typeof(ImageStore));
			criteria.Add(Expression.Eq("type", type));
			IList<ImageStore> list = criteria.List<ImageStore>();
			if (list.Count == 0)
			{
				ImageStore retVal = new ImageStore();
				retVal.Type = type;
				retVal.Image = image;
                s.Save(retVal);
				// Flush sends the INSERT now instead of waiting for the session's next flush.
				s.Flush();
				return;
			}
		   
            // No Save call is needed here: the entity was loaded by this session, so the changed
            // Image is written by dirty checking when the session flushes.
            ImageStore entity = list[0];
            entity.Image = image;
		}

		/// <summary>
		/// Deletes only the first ImageStore row of the given type; with no match nothing happens.
		/// </summary>
		public void RemovePolicyStoreEntity(ISession s, short type)
		{
			ICriteria criteria = s.CreateCriteria(typeof(ImageStore));
			criteria.Add(Expression.Eq("type", type));
			IList<ImageStore> list = criteria.List<ImageStore>();
			if (list.Count > 0)
			{
				s.Delete(list[0]);
			}
		}

		/// <summary>
		/// The left outer join keeps CVDs that have no volume and fetches the volume in the same
		/// query; CVDs pending removal are excluded.
		/// </summary>
		public IList<Pvd> GetAllCvdsWithVolume(ISession session)
		{
			return session
						.CreateCriteria<Pvd>()
						.Add(Restrictions.Eq("pendingRemoval", false))
						.CreateCriteria("volume", "volume", JoinType.LeftOuterJoin)
						.List<Pvd>();
		}

		/// <summary>
		/// Unwraps each PvdId to its numeric id for an IN query. Ids with no row are simply absent
		/// from the result, and pendingRemoval is not filtered.
		/// </summary>
		public IList<Pvd> GetCvds(ISession session, IEnumerable<PvdId> pvdIds)
		{
			List<long> cvdIds = pvdIds.Select(pvdId => pvdId.Id).ToList();
			return session.CreateCriteria<Pvd>().Add(Restrictions.In("id", cvdIds)).List<Pvd>();
		}

		public IList<Pvd> GetCvdsResidingOnVolume(ISession session, Volume volume)
		{
			return session.CreateCriteria<Pvd>().Add(Restrictions.Eq("volume", volume)).List<Pvd>();
		}

		/// <summary>
		/// A CVD counts as centralizing when its machine version equals
		/// ImageVersion.DefaultVersion; the steady-state counts use the negation of the same
		/// major/minor test.
		/// </summary>
		public long GetNumberOfCentralizingCvdsResidingOnVolume(ISession session, Volume volume)
		{
			ICriteria criteria = session.CreateCriteria<Pvd>()
				.Add(Restrictions.Eq("volume", volume))
				.Add(Restrictions.And(Restrictions.Eq("machineVersionMajor", ImageVersion.DefaultVersion.Major),
									  Restrictions.Eq("machineVersionMinor", ImageVersion.DefaultVersion.Minor)));
			return Count(criteria);
		}

		public long GetNumberOfSteadyStateCvdsResidingOnVolume(ISession session, Volume volume)
		{
			ICriteria criteria = session.CreateCriteria<Pvd>()
				.Add(Restrictions.Eq("volume", volume))
				.Add(Restrictions.Not(Restrictions.And(Restrictions.Eq("machineVersionMajor", ImageVersion.DefaultVersion.Major),
													Restrictions.Eq("machineVersionMinor", ImageVersion.DefaultVersion.Minor))));
			return Count(criteria);
		}

		/// <summary>
		/// Excludes archived, pending-removal and reference CVDs. The inner join to container means
		/// CVDs without a container are never counted, and the server match comes from the
		/// container's serverID.
		/// </summary>
		public long GetNumberOfCentralizingCvdsOnServer(ISession session, int serverId)
		{
			ICriteria criteria = session.CreateCriteria(typeof(Pvd))
						.Add(Restrictions.And(Restrictions.Eq("machineVersionMajor", ImageVersion.DefaultVersion.Major),
								Restrictions.Eq("machineVersionMinor", ImageVersion.DefaultVersion.Minor)))
						.Add(Restrictions.IsNull("archiveDate"))
						.Add(Restrictions.Eq("pendingRemoval", false))
						.Add(Restrictions.Eq("reference", false))
						.CreateAlias("container", "container", JoinType.InnerJoin)
						.Add(Restrictions.Eq("container.serverID", serverId));

			return Count(criteria);
		}

		public long GetNumberOfSteadyStateCvdsOnServer(ISession session, int serverId)
		{
			ICriteria criteria = session.CreateCriteria(typeof(Pvd))
						.Add(Restrictions.Not(Restrictions.And(Restrictions.Eq("machineVersionMajor", ImageVersion.DefaultVersion.Major),
								Restrictions.Eq("machineVersionMinor", ImageVersion.DefaultVersion.Minor))))
						.Add(Restrictions.IsNull("archiveDate"))
						.Add(Restrictions.Eq("pendingRemoval", false))
						.Add(Restrictions.Eq("reference", false))
						.CreateAlias("container", "container", JoinType.InnerJoin)
						.Add(Restrictions.Eq("container.serverID", serverId));

			return Count(criteria);
		}

		/// <summary>
		/// Loads by primary key and filters pendingRemoval in memory; the two-argument overload
		/// below passes false, so it hides CVDs pending removal.
		/// </summary>
		public Pvd GetCvd(ISession session, PvdId pvdId, bool includePendingRemoval)
		{
            Pvd cvd = session.Get<Pvd>(pvdId.Id);
            if (cvd != null && !includePendingRemoval && cvd.PendingRemoval)
            {
            	return null;
            }
            return cvd;
		}

		public Pvd GetCvd(ISession session, PvdId pvdId)
		{
			return GetCvd(session, pvdId, false);
		}

        /// <summary>
        /// CreateAlias without a join type is an inner join, so a CVD with no volume yields null
        /// here. Both base images are left-joined, so a missing one does not drop the row.
        /// </summary>
        public Pvd GetCvdWithLayersAndVolume(ISession session, PvdId cvdId)
        {
            ICriteria criteria = session.CreateCriteria<Pvd>()
				.CreateAlias("volume", "volume")
				.CreateAlias("pendingBaseImage", "pendingBaseImage", JoinType.LeftOuterJoin)
				.CreateAlias("actualBaseImage", "actualBaseImage", JoinType.LeftOuterJoin)
				.Add(Restrictions.Eq("id", cvdId.Id))
				.Add(Restrictions.Eq("pendingRemoval", false));

        	return criteria.List<Pvd>().FirstOrDefault();
        }

		/// <summary>
		/// The inner join on container makes a CVD without a container return null, just as a
		/// missing or pending-removal CVD does.
		/// </summary>
		public Pvd GetCvdWithContainer(ISession session, PvdId pvdId)
		{
			ICriteria criteria = session.CreateCriteria<Pvd>()
				.CreateAlias("container", "container")
				.Add(Restrictions.Eq("id", pvdId.Id))
				.Add(Restrictions.Eq("pendingRemoval", false));

			return criteria.List<Pvd>().FirstOrDefault();
		}

        public Pvd GetCvdWithContainer(ISession session, PvdId pvdId, bool includePendingRemoval)
        {
			ICriteria criteria = session.CreateCriteria<Pvd>()
				.CreateAlias("container", "container")
				.Add(Restrictions.Eq("id", pvdId.Id));

        	if (!includePendingRemoval)
        	{
				criteria.Add(Restrictions.Eq("pendingRemoval", false));
        	}

			return criteria.List<Pvd>().FirstOrDefault();
        }

        /// <summary>
        /// Resolves the container first and returns null if it or its Pvd is missing. Unlike the
        /// PvdId overload, this query left-joins the volume and applies no pendingRemoval filter.
        /// </summary>
        public Pvd GetCvdWithLayersAndVolume(ISession session, ContainerId containerId)
        {
			var container = session.Get<Container>(containerId.Id);
			if (container == null)
                return null;
            if (container.Pvd == null)
                return null;
			var cvds = session.CreateCriteria<Pvd>()
				.CreateAlias("volume", "volume", JoinType.LeftOuterJoin)
				.CreateAlias("actualBaseImage", "actualBaseImage", JoinType.LeftOuterJoin)
				.CreateAlias("pendingBaseImage", "pendingBaseImage", JoinType.LeftOuterJoin)
				.Add(Restrictions.Eq("id", container.Pvd.PvdId.Id)).List();

			if (cvds.Count > 0)
            {
				return (Pvd)cvds[0];
            }

            return null;
        }

		/// <summary>
		/// Throws before touching the session if Characteristics is null; otherwise it stamps both
		/// times, sets PendingActivation and clears Obsolete. The two UtcNow reads can differ by a
		/// few ticks.
		/// </summary>
		public Container AddContainer(ISession session, Container container)
		{
			if (container.Characteristics == null)
			{
				throw new ArgumentException("Invalid characteristics (null) for device " + container.ContainerId);
			}
		    container.ConnectTime = DateTime.UtcNow;
			container.OperationTime = DateTime.UtcNow;
		    container.PendingState = PendingState.PendingActivation;
            container.Obsolete = false;

        	session.Save(container.ContainerObjects);
            session.Save(container);
            return container;
		}

		/// <summary>
		/// Returns null when agn, guid and bios are all blank, even if instanceId is set. Otherwise
		/// it tries matches in turn: rvm instance id, then AGN, then the guid/bios pair. Every step
		/// keeps the base filters for non-obsolete containers without a pending server action and
		/// eagerly loads pvd and pvd.volume.
		/// </summary>
		public Container GetContainer(ISession session, string agn, string guid, string bios, string instanceId)
		{

			if (StringUtils.NullifyTrimmedEmptyString(agn) == null && 
				StringUtils.NullifyTrimmedEmptyString(guid) == null &&
				StringUtils.NullifyTrimmedEmptyString(bios) == null)
			{
				return null;
			}

			Container c = null;
			ICriteria criteria = session.CreateCriteria<Container>();

			// Create a criteria that will be used to fetch the container
			criteria = criteria.Add(Restrictions.Eq("obsolete", false))
				.Add(Restrictions.Eq("pendingServerAction", false))
				.SetFetchMode("pvd", FetchMode.Eager)
				.SetFetchMode("pvd.volume", FetchMode.Eager);
			
			// Search by rvm instance id
			if (instanceId != null)
			{
                // Cloning leaves the shared base criteria unchanged; adding the restriction
                // directly would carry it into the later AGN and hardware searches.
                ICriteria crit2 = (ICriteria)((ICloneable)criteria).Clone();
                crit2 = crit2.Add(Restrictions.Eq("rvmInstanceId", instanceId));
                IList<Container> res2 = crit2.List<Container>();
                if (res2.Any())
                {
                    return res2.First();
                }
			}
			// Search by AGN
			if (agn != null)
			{
                // The raw agn is tested only against null, so a whitespace-only AGN is still
                // queried here.
                ICriteria crit1 = (ICriteria)((ICloneable)criteria).Clone();
                crit1 = crit1.Add(Restrictions.Eq("agn", agn));
                IList<Container> res1 = crit1.List<Container>();
				if (res1.Any())
				{
                    return res1.First();
				}
			}
			// If there are no containers with the specified AGN, search for a container with the same
			// GUID and BIOS, as long as at least one of these characteristics is not empty.
			if (AtLeastOneHardwareIdentitySupplied(guid, bios))
			{
				// These checks are necessary since the object's characteristics
				// can contain null or an empty string, whereas the query needs
				// to search the database for null characteristics (IsNull()).
				criteria = criteria.Add(StringUtils.NullifyTrimmedEmptyString(guid) == null ? Restrictions.IsNull("guid") : Restrictions.Eq("guid", guid));
				// The hardware step is the last use of the base criteria, so it adds to it
				// directly instead of cloning.
				criteria = criteria.Add(StringUtils.NullifyTrimmedEmptyString(bios) == null ? Restrictions.IsNull("bios") : Restrictions.Eq("bios", bios));

				IList<Container> res = criteria.List<Container>();


				// There should be exactly one container associated with those characteristics
				// in the database. If there is more than one, the container will not be returned.
				if (res.Count == 1)
				{
					c = res.First();
				}
			}
		    return c;
		}


        /// <summary>
        /// True when either value survives the ContainerCharacteristicsUtils normalizers, which is
        /// what allows the guid/bios query to run.
        /// </summary>
        private static bool AtLeastOneHardwareIdentitySupplied(string guid, string bios)
        {
			return ContainerCharacteristicsUtils.NormalizeHardwareId(guid) != null ||
				   ContainerCharacteristicsUtils.NormalizeBiosFrom(bios) != null;
        }

		public Container GetContainer(ISession session, ContainerId containerId)
		{
            return session.Get<Container>(containerId.Id);
		}

		public BaseImage GetBaseImage(ISession session, int id)
		{
            return session.Get<BaseImage>(id);
		}

		public Ralsalia.Common.SerializedObjects.Collection GetCollection(ISession session, CollectionId id)
		{
            return session.Get<Ralsalia.Common.SerializedObjects.Collection>(id.Id);
		}

        /// <summary>
        /// Releases every WorkQueue row owned by the server in a single SQL statement, clearing
        /// Owner and setting Executing to false. Being native SQL, it does not update
        /// WorkQueueEntity objects already loaded in this session.
        /// </summary>
        public void BatchUpdateTasksStatus(ISession session, int serverId)
        {
        	var sql = "UPDATE WorkQueue set Executing = :executing, Owner = null WHERE Owner = :id";
        	session.CreateSQLQuery(sql).SetInt32("id", serverId).SetBoolean("executing", false).ExecuteUpdate();
        }
		/// <summary>
		/// Counts only ManagementTask rows that are linked to this CVD through the Pvds collection.
		/// </summary>
		public int CountAssociatedTasks(ISession session, PvdId cvdId)
		{
			ICriteria c = session.CreateCriteria(typeof(WorkQueueEntity))
					.Add(Restrictions.Eq("dispatcher", TaskDispatcherType.ManagementTask.ToByte()))
					.CreateCriteria("Pvds", "Pvds")
					.Add(Restrictions.Eq("Pvds.id", cvdId.Id));
			return (int)Count(c);
		}

		/// <summary>
		/// UniqueResult expects at most one row per task id; when none matches, an empty list is
		/// returned instead of null.
		/// </summary>
		public IList<Pvd> GetAssociatedCvds(ISession session, TaskId taskId)
		{
			ICriteria c = session.CreateCriteria(typeof(WorkQueueEntity))
				.Add(Restrictions.Eq("taskId", taskId.Id));
			WorkQueueEntity workQueueEntity = c.UniqueResult<WorkQueueEntity>();
			if (workQueueEntity == null)
			{
				return new List<Pvd>();
			}
			return workQueueEntity.Pvds.ToList();
		}

		public int CountAssociatedTasksTypes(ISession session, PvdId cvdId, WorkTasks task)
		{
			return CountAssociatedTasksTypes(session, cvdId, new List<WorkTasks> { task });
		}

		/// <summary>
		/// Cast&lt;short&gt; unboxes each enum value, which requires WorkTasks to have short as its
		/// underlying type. Both management and server dispatchers are matched, unlike the
		/// single-task-type CountAssociatedTasks.
		/// </summary>
		public int CountAssociatedTasksTypes(ISession session, PvdId cvdId, IEnumerable<WorkTasks> tasks)
		{
			IList<short> taskTypes = new List<WorkTasks>(tasks).Cast<short>().ToList();
			AbstractCriterion dispatcherRestriction = GetDispatcherRestriction(TaskDispatcherType.ManagementTask | TaskDispatcherType.ServerTask);
			ICriteria c = session.CreateCriteria(typeof(WorkQueueEntity))
						.Add(dispatcherRestriction)
						.Add(Restrictions.InG("type", taskTypes))
						.CreateCriteria("Pvds", "Pvds")
						.Add(Restrictions.Eq("Pvds.id", cvdId.Id));
			return (int)Count(c);
		}

		/// <summary>
		/// Treats lower ids as queued earlier. The task may run only if no earlier management
		/// flatten task is linked to the same CVD; for example, with flatten tasks 10 and 15 on one
		/// CVD, task 15 counts one and gets false, while task 10 counts zero and gets true.
		/// </summary>
		public bool ShouldFlatteningTaskExecute(ISession session, PvdId pvdId, long taskId)
		{
			ICriteria c = session.CreateCriteria(typeof(WorkQueueEntity))
				.Add(Restrictions.Eq("dispatcher", TaskDispatcherType.ManagementTask.ToByte()))
				.Add(Restrictions.Eq("type", WorkTasks.FlattenTask.ToShort()))
				.Add(Restrictions.Lt("id", taskId))
				.CreateCriteria("Pvds", "Pvds")
				.Add(Restrictions.Eq("Pvds.id", pvdId.Id));
			return Count(c) == 0;
		}

		/// <summary>
		/// Same earlier-id rule as flattening, but across all server-dispatched import-driver
		/// tasks, with no CVD scope.
		/// </summary>
		public bool ShouldImportDriversTaskExecute(ISession session, long taskId)
		{
			ICriteria c = session.CreateCriteria(typeof(WorkQueueEntity))
				.Add(Restrictions.Eq("dispatcher", TaskDispatcherType.ServerTask.ToByte()))
				.Add(Restrictions.Eq("type", WorkTasks.ImportDriversTask.ToShort()))
				.Add(Restrictions.Lt("id", taskId));
            return Count(c) == 0;
		}

        /// <summary>
        /// Runs the caller's criteria as given and throws ArgumentNullException when it is null.
        /// </summary>
        public IList<DataTransaction> ListDataTransactions(ICriteria basedOnCriteria)
        {
            if (basedOnCriteria == null)
                throw new ArgumentNullException("basedOnCriteria");
            return basedOnCriteria.List<DataTransaction>();
        }
	}
}
