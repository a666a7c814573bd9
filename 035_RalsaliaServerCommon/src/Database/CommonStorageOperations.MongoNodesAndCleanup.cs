/*
 * Reads and writes persistence data through NHibernate sessions supplied by the caller. It
 * bulk-inserts directory entities and counts the entitlements and instances that refer to
 * restrictions, base images or directory entities. It also looks up and deletes group memberships,
 * finds records by name, and records feature-usage data. It lists management and Mongo nodes,
 * updates server statistics, and runs raw SQL cleanup. Several methods only change loaded entities
 * or call Save, so those writes reach the database when the caller's session flushes.
 * AddActiveDirectoryEntities and DeleteMembershipGroups flush the session themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database.nHibernateExtensions;
using NHibernate;
using NHibernate.Criterion;

namespace Ralsalia.Server.Common.Database
{
    public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
    {
        /// <summary>
        /// One static logger is shared by every instance of the class. The statistics update and
        /// the cleanup methods write to it.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CommonStorageOperations));

        /// <summary>
        /// Inserts the entities with multi-row statements, each kept under the 2100-parameter
        /// limit. An empty list returns early because
        /// "VALUES" with no rows is not valid SQL.
        /// </summary>
        public void AddActiveDirectoryEntities(ISession session,
            IList<ActiveDirectoryEntity> activeDirectoryEntities)
        {
            // The early return also avoids building a statement that has a VALUES keyword and no
            // row groups.
            if (!activeDirectoryEntities.Any())
            {
                return;
            }

            // Eight parameters per row, so each statement stays under the 2100-parameter limit.
            const int maxRowsPerStatement = 2100 / 8;
            // Integer division gives 262 rows, which is 2096 parameters per statement. For
            // example, 600 entities run as three statements of 262, 262 and 76 rows.
            for (var start = 0; start < activeDirectoryEntities.Count; start += maxRowsPerStatement)
            {
                // Skip and Take slice the current batch. Parameter indexes restart at 0 in each
                // batch, because every batch is a separate query.
                var rows = activeDirectoryEntities.Skip(start).Take(maxRowsPerStatement).ToList();

                var valuesSqlPart = new string[rows.Count];
                for (var index = 0; index < rows.Count; index++)
                {
                    var strB = new StringBuilder();
                    // Builds one row group such as "(:name0,:guid0,...,:obsolete0)". The numeric
                    // suffix keeps the parameter names unique within the statement.
                    strB.Append("(")
                    .Append(":name").Append(index).Append(",")
                    .Append(":guid").Append(index).Append(",")
                    .Append(":sid").Append(index).Append(",")
                    .Append(":username").Append(index).Append(",")
                    .Append(":description").Append(index).Append(",")
                    .Append(":domainName").Append(index).Append(",")
                    .Append(":isGroup").Append(index).Append(",")
                    .Append(":obsolete").Append(index)
                    .Append(")");

                    valuesSqlPart[index] = strB.ToString();
                }

                var query = session.CreateSQLQuery("INSERT INTO ActiveDirectoryEntity (Name, Guid, Sid, Username, Description, DomainName, IsGroup, Obsolete) VALUES " +
                    string.Join(",", valuesSqlPart));

                // Parameters are bound by the same index used in the placeholders, so row i of the
                // batch fills the placeholders with suffix i.
                for (int i = 0; i < rows.Count; i++)
                {
                    query.SetString("name" + i, rows[i].Name);
                    // The nullable columns are given an explicit NHibernate type, so the parameter
                    // type is known even when the value is null.
                    query.SetParameter("guid" + i, rows[i].Guid, NHibernateUtil.Guid);
                    query.SetString("sid" + i, rows[i].Sid);
                    query.SetParameter("username" + i, rows[i].Username, NHibernateUtil.String);
                    query.SetParameter("description" + i, rows[i].Description, NHibernateUtil.String);
                    query.SetParameter("domainName" + i, rows[i].DomainName, NHibernateUtil.String);
                    // The booleans are bound as strings, so the text of bool.ToString() is sent
                    // ("True" or "False").
                    query.SetString("isGroup" + i, rows[i].IsGroup.ToString());
                    query.SetString("obsolete" + i, rows[i].Obsolete.ToString());
                }

                query.ExecuteUpdate();
            }
            // The session is flushed once, after every batch has been executed.
            session.Flush();
        }

        public int CountRestrictionEntitlements(ISession session, RvmRestriction restriction)
        {
            // Reads a per-restriction row that carries precomputed counts, filtered by the
            // restriction's guid. If no row matches, the method returns 0.
            var crit = session.CreateCriteria<RvmRestrictionWithEntitlementCount>()
                .Add(Restrictions.Eq("guid", restriction.Guid));

            RvmRestrictionWithEntitlementCount restrictionWithCounts = crit.List<RvmRestrictionWithEntitlementCount>().FirstOrDefault();

            if (restrictionWithCounts != null)
            {
                return restrictionWithCounts.EntitlementCount;
            }

            return 0;
        }

        public int CountRestrictionInstances(ISession session, RvmRestriction restriction)
        {
            // Queries the same row type as CountRestrictionEntitlements, but returns its
            // InstanceCount.
            var crit = session.CreateCriteria<RvmRestrictionWithEntitlementCount>()
                .Add(Restrictions.Eq("guid", restriction.Guid));

            RvmRestrictionWithEntitlementCount restrictionWithCounts = crit.List<RvmRestrictionWithEntitlementCount>().FirstOrDefault();

            if (restrictionWithCounts != null)
            {
                return restrictionWithCounts.InstanceCount;
            }

            return 0;
        }

        public int CountBiEntitlements(ISession session, BaseImage baseImage)
        {
            int counter = 0;
            // The first count covers entitlements whose baseImage is this image.
            ICriteria crit = session.CreateCriteria(typeof(RvmEntitlement));
            crit = crit.Add(Restrictions.Eq("baseImage", baseImage));
            IList<RvmEntitlement> entitlements;
            entitlements = crit.List<RvmEntitlement>();
            if (entitlements != null && entitlements.Count > 0)
            {
                counter += entitlements.Count();
            }

            // The second count covers entitlements joined to an app layer whose id equals the
            // image's ID. The two counts are added together, so an entitlement that matches both
            // queries is counted twice.
            crit = session.CreateCriteria(typeof(RvmEntitlement))
                .CreateAlias("AppLayers", "AppLayers", NHibernate.SqlCommand.JoinType.InnerJoin);
            crit = crit.Add(Restrictions.Eq("AppLayers.id", baseImage.ID));
            entitlements = crit.List<RvmEntitlement>();
            if (entitlements != null && entitlements.Count > 0)
            {
                counter += entitlements.Count();
            }

            return counter;
        }

        public int CountBiInstances(ISession session, BaseImage baseImage)
        {
            int counter = 0;
            // Uses the same two-part count as CountBiEntitlements, applied to instances: a direct
            // baseImage match plus app-layer matches on the image's ID.
            ICriteria crit = session.CreateCriteria(typeof(RvmInstance));
            crit = crit.Add(Restrictions.Eq("baseImage", baseImage));
            IList<RvmInstance> instances;
            instances = crit.List<RvmInstance>();
            if (instances != null && instances.Count > 0)
            {
                counter += instances.Count();
            }

            crit = session.CreateCriteria(typeof(RvmInstance))
                .CreateAlias("AppLayers", "AppLayers", NHibernate.SqlCommand.JoinType.InnerJoin);
            crit = crit.Add(Restrictions.Eq("AppLayers.id", baseImage.ID));
            instances = crit.List<RvmInstance>();
            if (instances != null && instances.Count > 0)
            {
                counter += instances.Count();
            }

            return counter;
        }

        public void ConnectInstanceToPvd(ISession session, Guid instanceId, PvdId pvdId)
        {
            // If no instance has the given id, the method returns without error. Otherwise the PVD
            // id is set and the instance is saved in the session, with no flush.
            RvmInstance instance = GetInstance(session, instanceId);
            if (instance == null)
            {
                return;
            }

            instance.PvdId = pvdId;
            session.Save(instance);
        }

        public int CountActiveDirectoryEntitlements(ISession session, ActiveDirectoryEntity entryToDelete)
        {
            int counter = 0;
            // Counts entitlements that reference the entity through the ADEntities association,
            // joined on the entity's ID.
            ICriteria criteria = session.CreateCriteria<RvmEntitlement>()
                                        .CreateAlias("ADEntities", "ADEntities", NHibernate.SqlCommand.JoinType.InnerJoin)
                                        .Add(Restrictions.Eq("ADEntities.id", entryToDelete.ID));

            IList<RvmEntitlement> rvmEntitlements = criteria.List<RvmEntitlement>();
            if (rvmEntitlements != null)
            {
                counter = rvmEntitlements.Count;
            }
            return counter;
        }

        public int CountActiveDirectoryInstances(ISession session, ActiveDirectoryEntity entryToDelete)
        {
            int counter = 0;
            // Counts instances whose user is this entity.
            ICriteria criteria = session.CreateCriteria<RvmInstance>()
                                        .Add(Restrictions.Eq("user.id", entryToDelete.ID));

            IList<RvmInstance> rvmInstance = criteria.List<RvmInstance>();
            if (rvmInstance != null)
            {
                counter = rvmInstance.Count;
            }
            return counter;
        }

        public IList<ActiveDirectoryEntity> GetMembershipGroupsBySid(ISession session, String sid)
        {
            ICriteria criteria = session.CreateCriteria<ActiveDirectoryEntity>()
                                        .Add(Restrictions.Eq("sid", sid));

            // Returns null when no entity has the sid. If the entity exists but has no
            // memberships, an empty list is returned instead.
            ActiveDirectoryEntity user = criteria.List<ActiveDirectoryEntity>().FirstOrDefault();
            if (user == null)
            {
                return null;
            }

            criteria = session.CreateCriteria<ActiveDirectoryUserMembership>()
                                               .Add(Restrictions.Eq("user", user));

            IList<ActiveDirectoryUserMembership> adUserMemberships = criteria.List<ActiveDirectoryUserMembership>();
            // Each membership row gives its Group, so the result holds the groups the entity
            // belongs to.
            IList<ActiveDirectoryEntity> groups =
                adUserMemberships.Select(x => x.Group).ToList();
            return groups;
        }

        public void DeleteMembershipGroups(ISession session, IDictionary<ActiveDirectoryEntity, IList<ActiveDirectoryEntity>> groupDeletedList)
        {
            // Entries with a null user, a null list or an empty list are skipped. The session is
            // still flushed at the end, even if nothing was deleted.
            if (groupDeletedList == null)
            {
                return;
            }

            foreach (var kvp in groupDeletedList)
            {
                var user = kvp.Key;
                var groups = kvp.Value;
                if (user != null && groups != null && groups.Any())
                {
                    // One query per user loads that user's memberships in any of the listed
                    // groups. Each matching membership is then deleted individually.
                    ICriteria criteria = session.CreateCriteria<ActiveDirectoryUserMembership>()
                        .Add(Restrictions.And(Restrictions.Eq("user", user), Restrictions.InG("group", groups)));

                    IList<ActiveDirectoryUserMembership> userMemberships = criteria.List<ActiveDirectoryUserMembership>();

                    foreach (ActiveDirectoryUserMembership item in userMemberships)
                    {
                        session.Delete(item);
                    }
                }
            }

            session.Flush();
        }

        public RvmRestriction GetRvmRestrictionByName(ISession session, string restrictionName, long restrictionId)
        {
            ICriteria crit = session.CreateCriteria<RvmRestriction>()
                .Add(Restrictions.Eq("name", restrictionName));
            // A restrictionId of -1 applies no exclusion. Any other id is excluded, so with id 5 a
            // search for a name finds only other restrictions that hold it, never restriction 5
            // itself.
            if (restrictionId != -1L)
            {
                crit.Add(Restrictions.Not(Restrictions.Eq("id", restrictionId)));
            }

            RvmRestriction restriction = crit.List<RvmRestriction>().FirstOrDefault();

            return restriction;
        }

        public RvmEntitlement GetRvmEntitlementByName(ISession session, string entitlementName, string oldEntitlementName)
        {
            ICriteria crit = session.CreateCriteria<RvmEntitlement>()
                .Add(Restrictions.Eq("name", entitlementName));
            // The old name is excluded from the match. If entitlementName equals
            // oldEntitlementName, the query therefore returns null.
            if (!String.IsNullOrEmpty(oldEntitlementName))
            {
                crit.Add(Restrictions.Not(Restrictions.Eq("name", oldEntitlementName)));
            }

            RvmEntitlement entitlement = crit.List<RvmEntitlement>().FirstOrDefault();

            return entitlement;
        }

        public void AddCeipRecord(ISession session, string featureName, long? entityId, Dictionary<string, string> info)
        {
            // Nothing is saved when the feature name is null or empty, or when info is null or
            // empty.
            if (string.IsNullOrEmpty(featureName))
            {
                return;
            }
            if (info == null || info.LongCount() == 0)
            {
                return;
            }

            // The record is stamped with local time from DateTime.Now. It is saved in the session
            // without a flush.
            var record = new CeipRecord
            {
                FeatureName = featureName,
                Time = DateTime.Now,
                EntityId = entityId,
                DictionaryData = info
            };

            session.Save(record);
        }

        public void ClearDomainInfo(ISession session, IList<PvdId> pvdIds)
        {
            // A null list is ignored. For each container returned by GetCvds, DomainInfo is
            // cleared and the container is saved.
            if (pvdIds == null)
            {
                return;
            }
            var cvds = GetCvds(session, pvdIds);
            foreach (var cvd in cvds)
            {
                cvd.DomainInfo = null;
                session.Save(cvd);
            }
        }

        /// <summary>
        /// Returns an unexecuted criteria object, so callers can add restrictions or paging before
        /// calling List.
        /// </summary>
        public ICriteria ListCombinedMgmtNodes(ISession session)
        {
            var result = session.CreateCriteria(typeof(CombinedMgmtNode));
            return result;
        }
        public IList<CombinedMgmtNode> GetAllCombinedMgmtNodes(ISession session)
        {
            IList<CombinedMgmtNode> combinedMgmtNodes = ListCombinedMgmtNodes(session).List<CombinedMgmtNode>();
            return combinedMgmtNodes;
        }

        public ICriteria ListMongoServerNodes(ISession session)
        {
            var result = session.CreateCriteria(typeof(MongoServerNode));
            return result;
        }

        /// <summary>
        /// Gets mongo server node by serverId
        /// </summary>
        public IList<MongoServerNode> GetMongoServerNode(ISession session, int serverId)
        {
            // Joins each Mongo node to its Server association and keeps the nodes whose server ID
            // matches. The result can be empty.
            var serverNodeRequest = session.QueryOver<MongoServerNode>()
                                           .JoinQueryOver(n => n.Server)
                                           .Where(s => s.ID == serverId);

            IList<MongoServerNode> serverNodeList = serverNodeRequest.List<MongoServerNode>();

            return serverNodeList;
        }

        public IList<MongoServerNode> GetAllMongoServerNodes(ISession session)
        {
            IList<MongoServerNode> mongoServerNodes = ListMongoServerNodes(session).List<MongoServerNode>();
            return mongoServerNodes;
        }

        public MongoServerNode GetPrimaryMongoServerNode(ISession session)
        {
            // Compares the status with the enum value cast to long. UniqueResult returns null when
            // no node matches and throws if more than one matches.
            ICriteria crit = session.CreateCriteria(typeof(MongoServerNode))
                                    .Add(Restrictions.Eq("mongoReplicasetStatus", (long)MongoReplicaSetStatus.Primary));
            return crit.UniqueResult<MongoServerNode>();

        }

        public void UpdateMgmtStatistics(ISession session, int serverId, string serverName, long processUpTimeInSeconds, int cpuUsage, long ramUsage, long totalRam)
        {
            // If no node has this id, the method logs an error and changes nothing.
            var serverNode = session.Get<ServerNode>(serverId);
            if (serverNode == null)
            {
                logger.ErrorFormat("UpdateServerStatistics - No Server Node record in the database for updating the statistics. Management ID {0}.", serverId);
                return;
            }

            logger.VerboseFormat("UpdateMgmtStatistics - updating statistics for Management ID {0}.", serverId);

            serverNode.Server = serverName;
            // The timestamp comes from GetSystemUtcTime(session), not from the local clock.
            serverNode.Time = GetSystemUtcTime(session);
            serverNode.UpTime = processUpTimeInSeconds;
            // Each call marks the node as up. Because the node was loaded with session.Get, the
            // changes are tracked and written when the session flushes.
            serverNode.Up = ServerNodeStatus.Up;

            serverNode.Cpu = cpuUsage;
            serverNode.UsedMemory = ramUsage;
            serverNode.TotalRAM = totalRam;

            logger.VerboseFormat(@"Statistics set: ServerName={0}, Time={1}, UpTime={2}, Cpu={3}, UsedMemory={4}, TotalRam={5}", serverName, serverNode.Time, processUpTimeInSeconds, cpuUsage, ramUsage, totalRam);
        }

        public IList<string> GetMachineNames(ISession session, string pattern)
        {
            // The pattern is passed straight to LIKE, so the caller supplies any wildcards.
            // DISTINCT removes repeated machine names.
            IList<string> machineNames = session.CreateSQLQuery("SELECT DISTINCT [MachineName] FROM RvmInstance WHERE [MachineName] LIKE :pattern")
                                                .SetString("pattern", pattern)
                                                .List<string>();

            return machineNames;
        }

        public void SetPeviousDownloadOnlyAssignmentsAsObsolete(ISession session, PvdId cvdId)
        {
            // Selects assignments for this PVD id that are pending, not obsolete, and have the
            // DownloadOnly bit set in type. Other type bits may also be set.
            ICriteria criteria = GetAssignmentsCriteria(session)
                .Add(Restrictions.Eq("pvdId", cvdId.Id))
                .Add(BitwiseIntFlags.IsSet("type", AssignmentType.DownloadOnly))
                .Add(Restrictions.Eq("obsolete", false))
                .Add(Restrictions.Eq("status", AssignmentStatus.Pending));
            IList<Assignment> assignments = criteria.List<Assignment>();
            // The loaded assignments are only marked obsolete in memory. The change reaches the
            // database when the session flushes.
            foreach (Assignment assignment in assignments)
            {
                assignment.Obsolete = true;
            }
        }

        class SlimContainer
        {
            public virtual long Id { get; set; }
            public virtual string MachineName { get; set; }
        }

        class CvdVolumePair
        {
            public long cvdId;
            public long volumeId;
        }

        /// <summary>
        /// Delete abandoned container-adGroup links whose container no longer exists.
        /// </summary>
        public int ClearAbandonedContainerAdGroup(ISession session)
        {
            // Removes link rows whose container_id matches no existing Container Id. The return
            // value is the number of rows deleted.
            int ret = session.CreateSQLQuery(@"DELETE FROM Container_AdGroup WHERE container_id not in (SELECT DISTINCT Id FROM Container)")
                             .ExecuteUpdate();
            logger.DebugFormat("Found {0} abandoned container_adGroup items.", ret);
            return ret;
        }

        /// <summary>
        /// Remove any pvd usage in obsolete containers.
        /// </summary>
        public int ClearDuplicateCvds(ISession session)
        {
            // Clears PvdId on every obsolete container that still holds one. The return value is
            // the number of rows updated.
            int ret = session.CreateSQLQuery(@"UPDATE Container SET PvdId = Null WHERE (Obsolete  = 1 and PvdId is not null)")
                             .ExecuteUpdate();
            logger.DebugFormat("Found {0} obsolete containers with not null.", ret);
            return ret;
        }

        #region constructors
        public CommonStorageOperations()
            : base()
        {
        }
        #endregion
    }
}
