using Microsoft.VisualBasic;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    ///     Implements methods that deal with basic objects.
    ///     Basic objects do not include IWorkspaceManager implementation-specific objects, StreamStorage internal objects, or UserCache.
    /// </summary>
    public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
    {
        /// <summary>
        ///     Returns the CVD IDs for the next CVD candidate to be checked for corruption.
        /// </summary>
        /// <param name="now">The current (local or UTC) time</param>
        /// <param name="cvdNotScannedMoreThanSeconds">
        ///     Skip CVD if it has been scanned for corruption after the last upload within
        ///     the specified number of seconds ago.
        /// </param>
        /// <param name="cvdFailedToScanMoreThanSeconds">Skip CVD if it has been scanned (tried) within the specified number of seconds ago.</param>
        /// <returns>The filtered CVD IDs (see remarks)</returns>
        /// <remarks>Checks limitations related to tier like CVDs whose Container exists but whose Tier does not exist yet.</remarks>
        public IList<PvdId> FindNextCvdCandidateForCvdIntegrityLightScan(ISession session, DateTime now, long cvdNotScannedMoreThanSeconds, long cvdFailedToScanMoreThanSeconds)
        {
            DateTime scanLimit = now - TimeSpan.FromMilliseconds(cvdNotScannedMoreThanSeconds);
            DateTime scanAttemptLimit = now - TimeSpan.FromMilliseconds(cvdFailedToScanMoreThanSeconds);

            // A CVD is a candidate when it has a volume and an upload time, and is not pending a
            // scan check, an integrity check or removal. It must also have never been scanned, or
            // have been uploaded after its last scan with that scan older than scanLimit. Its last
            // scan attempt must be missing or older than scanAttemptLimit. The left join with a
            // not-null container id drops CVDs that have no container. Only IDs are projected, so
            // no entities are loaded.
            var query = session.CreateCriteria<Pvd>()
                .Add(Restrictions.IsNotNull("volume"))
                .Add(Restrictions.IsNotNull("lastUploadTime"))
                .Add(Restrictions.And(
                     Restrictions.Or(
                         Restrictions.IsNull("lastScanTime"),
                         Restrictions.And(Restrictions.GtProperty("lastUploadTime", "lastScanTime"), Restrictions.Le("lastScanTime", scanLimit))),
                     Restrictions.Or(
                         Restrictions.IsNull("lastScanTryTime"),
                         Restrictions.Le("lastScanTryTime", scanAttemptLimit))))
                .Add(Restrictions.Eq("pendingScanCheck", false))
                .Add(Restrictions.Eq("pendingIntegrityCheck", false))
                .Add(Restrictions.Eq("pendingRemoval", false))
                .CreateAlias("container", "container", JoinType.LeftOuterJoin)
                .Add(Restrictions.IsNotNull("container.id"))
                .SetProjection(Projections.Id());

            return query.List().Cast<long>().Select(x => new PvdId(x)).ToList();
        }

        /// <summary>
        ///     Sets the last scan time of a CVD
        /// </summary>
        /// <param name="session"></param>
        /// <param name="cvdId">The ID of the CVD</param>
        /// <param name="scanTime">The last scan time, can be NULL (represents a scan attempt)</param>
        public void SetCvdLastScanTime(ISession session, PvdId cvdId, DateTime? scanTime)
        {
            var cvd = GetCvd(session, cvdId);
            // No explicit Update is made here. The change relies on the session flushing the
            // loaded entity.
            cvd.LastScanTime = scanTime;
        }

        /// <summary>
        ///     Marks a CVD for integrity check.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="cvdId">The ID of the CVD</param>
        /// <param name="needCheck">True to require integrity check, false otherwise</param>
        public void MarkCvdNeedIntegrityCheck(ISession session, PvdId cvdId, bool needCheck)
        {
            var cvd = GetCvd(session, cvdId);
            cvd.PendingIntegrityCheck = needCheck;
        }

        /// <summary>
        ///     Marks a CVD for light integrity check.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="cvdId">The ID of the CVD</param>
        /// <param name="needCheck">True to require light integrity check, false otherwise</param>
        public void MarkCvdNeedLightIntegrityCheck(ISession session, PvdId cvdId, bool needCheck)
        {
            // A null result is skipped, so marking a CVD that no longer exists does nothing. The
            // other CVD setters dereference the result directly.
            var cvd = GetCvd(session, cvdId, true);

            if (cvd != null)
            {
                cvd.PendingScanCheck = needCheck;
            }
        }

        /// <summary>
        ///     Creates an ICriteria-class basic database query for listing CVDs
        /// </summary>
        /// <param name="s">The session (server)</param>
        /// <param name="includeArchive">True if archived CVDs should be included</param>
        /// <returns>The ICriteria, pre-built for listing the CVDs</returns>
        /// <remarks>
        ///     <para>
        ///         At the moment, callers of this method cannot "edit" the query. There is no way to add conditions and sorting
        ///         options. This is intentional.
        ///         If we ever need this then the implementation of the method will have to be changed... because of the fact that
        ///         some of the
        ///         conditions are added here, so multiple calls to the method will add the condition multiple times and get
        ///         incorrect results.
        ///     </para>
        /// </remarks>
        public ICriteria ListDbCvds(ISession s, bool includeArchive)
        {
            // CVDs pending removal are always excluded, whatever includeArchive is.
            ICriteria crit = s.CreateCriteria(typeof(Pvd))
                              .Add(Restrictions.Eq("pendingRemoval", false));

            // A CVD without a container is treated as archived, and the left join with the
            // not-null check excludes it.
            if (!includeArchive)
            {
                crit.CreateAlias("container", "container", JoinType.LeftOuterJoin)
                    .Add(Restrictions.IsNotNull("container.id"));
            }

            return crit;
        }

        /// <summary>
        ///     Returns the average size of all CVDs.
        /// </summary>
        /// <param name="session"></param>
        public double GetCvdsAverageByteCount(ISession session)
        {
            // The average covers only non-reference CVDs whose machine version is strictly newer
            // than the default. For example, with a default of 1.0, versions 1.1 and 2.0 count but
            // 1.0 does not.
            object result = ListDbCvds(session, includeArchive: true)
                   .Add(Restrictions.Eq("reference", false)) // Exclude Reference tiers from average tier size calculation 
                   .Add(Restrictions.Or(
                       Restrictions.Gt("machineVersionMajor", ImageVersion.DefaultVersion.Major),
                           Restrictions.And(Restrictions.Eq("machineVersionMajor", ImageVersion.DefaultVersion.Major),
                               Restrictions.Gt("machineVersionMinor", ImageVersion.DefaultVersion.Minor))))                               
                   .SetProjection(Projections.Avg("pvdByteCount"))
                   .UniqueResult();

            // Avg over zero rows yields null, which is reported as 0.
            return result == null ? ((double) 0) : ((double) result);
        }

        /// <summary>
        ///     Return whether the driver store exists, based on database queries.
        /// </summary>
        public bool DriverStoreExists(ISession session)
        {
            long profileN = CountProfiles(session);
            long driverN = CountDrivers(session);

            // The driver store counts as existing when at least one profile or driver is stored.
            return (profileN + driverN) > 0;
        }

        /// <summary>
        ///     Writes the Storage's GUID to the database
        /// </summary>
        /// <param name="session"></param>
        /// <param name="storageGuid">The Storage's GUID</param>
        public void WriteStorageGuidToDb(ISession session, Guid storageGuid)
        {
            // This always inserts. Any existing GUID row is neither updated nor removed first.
            session.CreateSQLQuery("INSERT INTO [ServerParam] ([Key], [Value]) VALUES ('GUID', :guid)").SetString("guid", storageGuid.ToString()).ExecuteUpdate();
        }

        /// <summary>
        /// Force an information for the Pvd in the database.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="pvdToForce">The Pvd to be updated.</param>
        public void ForceCvdInfo(ISession session, Pvd pvdToForce)
        {
            // Update attaches a detached instance. NHibernate throws if the session already holds
            // a different instance with the same ID.
            session.Update(pvdToForce);
        }

        /// <summary>
        /// RVM - agent begin operation - before connecting to RemoteDisk
        /// The method marks the container's operation as in progress, unless the concurrency limit was reached
        /// </summary>
        public bool BeginOperation(ISession session, ContainerId deviceId)
        {
            // Stale flags are cleared before the limit is counted, so abandoned operations don't
            // use up slots needed by new ones.
            DisposeObsoleteOperations(session);

            Container container = GetContainer(session, deviceId);

            // A container that is already flagged is part of the count, so it skips the limit
            // check. Otherwise a repeated begin could be refused because of its own slot.
            if (container.OperationInProgress)
            {
                // Already in operation - do not limit
                return true;
            }

            if (ReachedOperationsLimit(session))
            {
                return false;
            }

            container.OperationInProgress = true;

            return true;
        }

        private static bool ReachedOperationsLimit(ISession session)
        {
            // The default is 20. The limit is reached when the count is at least the limit, so 20
            // flagged containers block the 21st. Obsolete containers are not counted.
            long limit = ConfigEnvironment.GetConfigNumericLong("horizonViewLayerConcurrencyLimit", 20);
            ICriteria countSessions = session.CreateCriteria<Container>().Add(Restrictions.Eq("obsolete", false))
                .Add(Restrictions.Eq("operationInProgress", true));
            return Count(countSessions) >= limit;
        }

        private void DisposeObsoleteOperations(ISession session)
        {
            // The default of 7200 seconds is two hours.
            long timeoutSecs = ConfigEnvironment.GetConfigNumericLong("horizonViewLayerConcurrencyTimeout", 7200);
            DateTime now = DateTime.UtcNow;
            // Clears the in-progress flag in two cases: containers whose Attributes equal exactly
            // the Disconnected value and whose ConnectTime is more than the timeout before UTC
            // now, and any container not in the Resumed state, whatever its age. This is raw SQL,
            // so Container entities already loaded in this session keep their old flag values.
            session.CreateSQLQuery("UPDATE Container SET OperationInProgress = 0 WHERE (Attributes = :disconnected AND DATEDIFF(second, ConnectTime, :now) > :timeout) OR State <> :resumed")
                .SetInt64("disconnected", (long)ContainerState.Disconnected)
                .SetDateTime("now", now)
                .SetInt64("timeout", timeoutSecs)
                .SetInt32("resumed", (int)ContainerMode.Resumed)
                .ExecuteUpdate();
        }

        /// <summary>
        /// RVM - agent disconnected from RemoteDisk - updating number of active sessions
        /// </summary>
        public void CompleteOperationInProgress(ISession session, ContainerId deviceId)
        {
            Container container = GetContainer(session, deviceId);
            container.OperationInProgress = false;
        }


        /// <summary>
        ///  RVM - Obtain layer Ids and their attached CVDs count for a single chunk of CVD IDs
        /// </summary>
        private static IList<object[]> GetAppLayersStateLimitedList(ISession session, IEnumerable<PvdId> cvdIds)
        {
            // Relation rows are grouped by layer, and distinct CVDs are counted within this chunk
            // only.
            return session.CreateCriteria<CvdBaseImageRelation>()
                .Add(Restrictions.InG<long>("cvd_id",cvdIds.Select(x =>x.Id).ToList()))
                .SetProjection(Projections.ProjectionList()
                    .Add(Projections.GroupProperty("layer_id"))
                    .Add(Projections.CountDistinct("cvd_id"))).List<object[]>();
        }

        /// <summary>
        /// RVM - Obtain a mapping of layer Ids and their associated attached CVDs count for a list of CVDs IDs 
        /// </summary>
        /// <param name="session"></param>
        /// <param name="cvdIds"></param>
        /// <returns></returns>
        public IList<BaseImageAssignedInfo> GetBiAssignedStatus(ISession session, IList<PvdId> cvdIds)
        {
            var allBis = GetAllAppLayersForCvds(session, cvdIds);
            // ToDictionary throws if two layers share an ID.
            IDictionary<int, ImageIdentifier> imageIdidictionary = allBis.ToDictionary(bi => bi.ID, bi => bi.GetImageIdentifier());

            // Here we calculate the amount of attached CVDs for each layer
            IList<object[]> cvdsStatusForBis = cvdIds.Chunk(2000).Select(x => GetAppLayersStateLimitedList(session, x)).SelectMany(x => x).ToList();
            IDictionary<int, int> cvdsForBisDictionary = new Dictionary<int, int>();

            // The CVD IDs are queried in chunks of 2000 so each IN list stays under the SQL Server
            // limit of about 2100 parameters. For example, 4500 IDs run as three queries of 2000,
            // 2000 and 500.
            foreach (object[] cvdStatus in cvdsStatusForBis)
            {
                if (!cvdsForBisDictionary.ContainsKey((int)cvdStatus[0])) cvdsForBisDictionary[(int)cvdStatus[0]] = 0;
                // Counts from separate chunks are added together. This equals the distinct CVD
                // count only when no CVD ID appears in more than one chunk. A duplicated ID in the
                // input is counted once per chunk it lands in.
                cvdsForBisDictionary[(int)cvdStatus[0]] += (int)cvdStatus[1];
            }

            // Every layer ID that was counted must also be in allBis, otherwise the indexer throws
            // KeyNotFoundException. Layers with no relation rows are left out of the result.
            return cvdsForBisDictionary.Select(x => new BaseImageAssignedInfo() { BiIdentifier = imageIdidictionary[x.Key], NumOfAssignedOrPendingCvds = x.Value }).ToList();
        }

        /// <summary>
        /// RVM - Obtain list of layers that match CVDs query along with attached CVDs count
        /// </summary>
        public IList<BaseImageWithCvdCount> GetAllAppLayersWithAssignedStatusForCvds(ISession session, IList<PvdId> cvdIds)
        {
            // Obtain all relevant BIs 
            IList<BaseImageWithCvdCount> baseImagesList = GetAllAppLayersForCvds(session, cvdIds);

            // Obtain a mapping of layer Ids and their associated attached CVDs count
            IList<BaseImageAssignedInfo> bic = GetBiAssignedStatus(session, cvdIds);
            // ToDictionary throws if two entries share an ImageIdentifier.
            IDictionary<ImageIdentifier, int> bIDictionary = bic.ToDictionary(bic1 => bic1.BiIdentifier, bic1 => bic1.NumOfAssignedOrPendingCvds);

            // Update each layer with the actual CVDs count
            foreach (BaseImageWithCvdCount bic1 in baseImagesList)
            {
                ImageIdentifier id = bic1.GetImageIdentifier();
                // Layers with no attached CVDs get a count of 0 instead of being dropped.
                int assignedCvds = bIDictionary.ContainsKey(id) ? bIDictionary[id] :  0;
                bic1.CvdsCount = assignedCvds;
            }

            return baseImagesList;
        }

        public IList<UsmtStoreObject> ListUsmtVersions(ISession session)
        {
            return session.CreateCriteria<UsmtStoreObject>().List<UsmtStoreObject>();
        }

        public IList<GatewayServerNode> GetGateways(ISession session, IList<int> serverIds)
        {
            return RunLogicalInOperatorQuery(session, serverIds, x => x, delegate (IList<int> ids, ISession s)
            {
                ICriteria result = s.CreateCriteria(typeof(GatewayServerNode));
                result.Add(Restrictions.InG("id", ids));
                return result.List<GatewayServerNode>();
            }
            );
        }

        public GatewayServerNode GetGatewayWithGuid(ISession session, string guid)
        {
            ICriteria result = session.CreateCriteria(typeof(GatewayServerNode));
            result.Add(Restrictions.Eq("guid", guid));
            // UniqueResult returns null when nothing matches and throws when more than one gateway
            // has the GUID.
            return result.UniqueResult<GatewayServerNode>();
        }

        public void AddOrOverrideUsmtVersion(ISession session, UsmtStoreObject newObject)
        {
            // Only the first stored object with the same version is deleted before the new one is
            // saved.
            IList<UsmtStoreObject> foundObject = session.CreateCriteria<UsmtStoreObject>().Add(Restrictions.Eq("version", newObject.Version)).List<UsmtStoreObject>();
            if (foundObject.Count > 0) session.Delete(foundObject[0]);
            session.Save(newObject);
        }

        public void UpdateUsmtVersion(ISession session, UsmtStoreObject newObject)
        {
            session.SaveOrUpdate(newObject);
        }

        public void SaveOrUpdateWebReportContainer(ISession session, WebReportContainer reportContainer)
        {
            session.SaveOrUpdate(reportContainer);
        }

        /// <summary>
        ///     Deletes all stored USMT versions and returns how many were deleted.
        /// </summary>
        public int DeleteAllUsmtVersions(ISession session)
        {
            IList<UsmtStoreObject> allStoredFiles = ListUsmtVersions(session);
            foreach (UsmtStoreObject uso in allStoredFiles)
            {
                session.Delete(uso);
            }
            // The count comes from the list loaded before the deletes.
            return allStoredFiles.Count;
        }
        
        public RvmRestrictionSettings GetRvmRestrictionForInstance(ISession session, Guid guidId)
        {
            return GetRvmRestrictionForInstance(session, guidId, null);
        }

        public void UpdateInstanceLastSync(ISession session, RvmInstance instance)
        {
            logger.TraceFormat("cache expiration before.. :{0}", instance.CacheExpirationDate);
            instance.LastSync = DateTime.UtcNow;
            // Expiration is CacheLifetime days after now. For example, a lifetime of 30 expires 30
            // days after the sync.
            instance.CacheExpirationDate = DateTime.UtcNow.AddDays(instance.CacheLifetime);
            session.Update(instance);
            logger.TraceFormat("cache expiration after.. :{0}", instance.CacheExpirationDate);
        }

        public void UpdateInstanceSimple(ISession session, RvmInstance instance)
        {
            session.Update(instance);
        }

        public void UpdateInstanceMachineName(ISession session, RvmInstance instance)
        {
            session.Update(instance);
        }

        public RvmRestrictionSettings GetRvmRestrictionForInstance(ISession session, Guid guidId, DateTime? ifModifiedSince)
        {
            ICriteria criteria;
            // When ifModifiedSince is given, a match requires lastPolicyUpdateTime to be strictly
            // later than it. An unchanged policy therefore returns null and does not extend the
            // cache expiration.
            if(!ifModifiedSince.HasValue) criteria = 
                session.CreateCriteria<RvmInstance>()
                                      .Add(Restrictions.Eq("guid", guidId));
            else criteria = session.CreateCriteria<RvmInstance>()
                                   .Add(Restrictions.And(Restrictions.Eq("guid", guidId), Restrictions.Gt("lastPolicyUpdateTime", ifModifiedSince)));                                
                                

            RvmInstance instanceObj = criteria
                                      .List<RvmInstance>().FirstOrDefault();

            if (instanceObj != null)
            {
                logger.TraceFormat("cache expiration before :{0}", instanceObj.CacheExpirationDate);
                instanceObj.CacheExpirationDate = DateTime.UtcNow.AddDays(instanceObj.CacheLifetime);
                // Reading the policy resets only the AuthorizationChanged and CacheExpired modes
                // to Normal. Any other mode is kept.
                if (instanceObj.Status.Mode == RvmInstanceState.PendingExpired || instanceObj.Status.Mode == RvmInstanceState.Expired)
                {
                    instanceObj.Status = new RvmInstanceStatus { Mode = RvmInstanceState.Active };
                }
                
                session.Update(instanceObj);
                logger.TraceFormat("cache expiration after :{0}", instanceObj.CacheExpirationDate);
            }

            // The instance's own RestrictionSettings are used only when no Restriction is linked
            // to it.
            if(instanceObj != null)
            return instanceObj.Restriction == null ? instanceObj.RestrictionSettings : instanceObj.Restriction.RestrictionSettings;
            return null;
        }
        
        public IList<RvmEntitlement> GetSourceVmsForUser(ISession session, string userName)
        {
            // The inner join on sourceVm drops entitlements that have no source VM. Only entries
            // with isGroup false match, so access through group membership is not found here. The
            // distinct transformer collapses the duplicate roots the join produces.
            var criteria = session.CreateCriteria(typeof(RvmEntitlement))
                .CreateAlias("sourceVm", "sourceVm")
                .CreateAlias("ADEntities", "ADEntities", JoinType.LeftOuterJoin);
            
            criteria.Add(Restrictions.And(Restrictions.Eq("ADEntities.username", userName),
                                          Restrictions.Eq("ADEntities.isGroup", false)))
                .SetResultTransformer(new DistinctRootEntityResultTransformer());

            var list = criteria.List<RvmEntitlement>();
            return list;
        }

        public IList<RvmEntitlement> GetSourceVmsForUser(ISession session, long userId)
        {
            ICriteria criteria = session.CreateCriteria(typeof(RvmEntitlement))
                .CreateAlias("sourceVm", "sourceVm")
                .CreateAlias("ADEntities", "ADEntities", JoinType.LeftOuterJoin);
            
            // Same filter as the name-based overload, but it matches the directory entity ID.
            criteria.Add(Restrictions.And(Restrictions.Eq("ADEntities.id", userId),
                                          Restrictions.Eq("ADEntities.isGroup", false)))
                .SetResultTransformer(new DistinctRootEntityResultTransformer());

            var list = criteria.List<RvmEntitlement>();
            return list;
        }

        public IList<RvmEntitlement> GetRvmEntitlements(ISession session, IList<long> ids)
        {
            var results = new List<RvmEntitlement>();
            foreach (var entitlementId in ids)
            {
                // Each ID is loaded with its own Get, and the results keep the order of ids.
                var entitlement = session.Get<RvmEntitlement>(entitlementId);
                logger.TraceFormat("There are {0} app layers for entitlement {1}",
                                entitlement.AppLayers != null ? entitlement.AppLayers.Count : 0, entitlement.ID);
                logger.DebugFormat("There are {0} users for entitlement {1}", entitlement.ADEntities.Count, entitlement.ID);
                results.Add(entitlement);
            }
            return results;
        }

        public RvmInstance GetInstance(ISession session, Guid instanceGuid)
        {
            return GetRvmInstance<RvmInstance>(session, instanceGuid);

        }

        public RvmInstanceView GetRvmInstanceView(ISession session, Guid rvmInstanceId)
        {
            return GetRvmInstance<RvmInstanceView>(session, rvmInstanceId); 
        }

        public IList<RvmInstanceView> GetRvmMultipleInstancesView(ISession session, IList<Guid> instanceGuids)
        {
            return GetRvmInstances<RvmInstanceView>(session, instanceGuids);
        }

        private T GetRvmInstance<T>(ISession session, Guid instanceGuid) where T : RvmInstanceBase
        {
            // The left join on AppLayers can repeat the root row for each layer, so only the first
            // match is taken.
            var criteria = session.CreateCriteria<T>()
                .Add(Restrictions.Eq("guid", instanceGuid))
                .CreateAlias("AppLayers", "AppLayers", JoinType.LeftOuterJoin);

            var instance = criteria.List<T>().FirstOrDefault();
            return instance;
        }

        public IList<RvmInstance> GetUserInstances(ISession session, ActiveDirectoryEntity user)
        {
            return GetUserInstances<RvmInstance>(session, user);
        }

        private IList<T> GetUserInstances<T>(ISession session, ActiveDirectoryEntity user) where T : RvmInstanceBase
        {
            var criteria = session.CreateCriteria<T>()
                .Add(Restrictions.Eq("user", user));

            IList<T> instances = criteria.List<T>();
            return instances;
        }

        private IList<T> GetRvmInstances<T>(ISession session, IList<Guid> instanceGuids) where T : RvmInstanceBase
        {
            // There is no distinct transformer, so the left join can return an instance once for
            // each of its app layer rows.
            var criteria = session.CreateCriteria<T>()
                .Add(Restrictions.InG("guid", instanceGuids))
                .CreateAlias("AppLayers", "AppLayers", JoinType.LeftOuterJoin);

            var instances = criteria.List<T>();
            return instances;
        }

        public RvmEntitlement GetRvmEntitlement(ISession session, Guid entitlementId)
        {
            var criteria = session.CreateCriteria<RvmEntitlement>()
                .Add(Restrictions.Eq("guid", entitlementId));

            var entitlement = criteria.List<RvmEntitlement>().FirstOrDefault();
            // Returns null when no entitlement has this GUID, and skips the logging.
            if(entitlement==null) return null;

            logger.TraceFormat("There are {0} app layers for entitlement {1}",
                                entitlement.AppLayers != null ? entitlement.AppLayers.Count : 0, entitlementId);
            logger.DebugFormat("There are {0} users for entitlement {1}", entitlement.ADEntities.Count, entitlementId);
            return entitlement;
        }
    }
}
