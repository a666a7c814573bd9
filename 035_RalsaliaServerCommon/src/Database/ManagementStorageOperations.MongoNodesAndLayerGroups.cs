#region Usings

using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Management.Server.Services;

#endregion

namespace Ralsalia.Server.Common.Database
{
    #region Using Directives



    #endregion

    #region Public Classes

    /// <summary>
    /// Storage operations for management database
    /// </summary>
    public partial class ManagementStorageOperations : BaseStorageOperations, IManagementStorageOperations
    {
        #region Private Methods

        /// <summary>
        /// Orders the relavent user profiles by user name (case insensitive) and ID, and leaves only n profiles that were created last only.
        /// </summary>
        /// <param name="userInput">The user input for reordering hits first</param>
        /// <param name="maxNumOfCvdsPerUser">maximum number of CVDs to return per user name</param>
        /// <param name="relevantUserProfiles">The relevant user profiles.</param>
        /// <returns>The result after ordering and leaving nonly the first N profiles per users.</returns>
        private static List<CvdUserProfile> SortAndTakeTopNOnlyRelevantUserProfiles(string userInput, int maxNumOfCvdsPerUser, IList<CvdUserProfile> relevantUserProfiles)
        {
            // Guards sorted[0] below, which would throw on an empty list.
            if (relevantUserProfiles.Any())
            {
                // The same name key drives both the sort and the grouping below, so profiles of
                // one user sit next to each other. Within a user they are kept in ascending ID
                // order.
                var sorted = relevantUserProfiles.OrderBy(GetPresentationCaseInsensitiveUserName).ThenBy(x => x.Id).ToList();
                int counter = 0;
                string currentValue = GetPresentationCaseInsensitiveUserName(sorted[0]);
                var res = new List<CvdUserProfile>();
                foreach (CvdUserProfile item in sorted)
                {
                    string itemValue = GetPresentationCaseInsensitiveUserName(item);
                    // A new name restarts the counter, so each user gets at most
                    // maxNumOfCvdsPerUser entries. Zero or a negative value keeps nothing.
                    // Example: with a limit of 2, a user with IDs 5, 7 and 9 keeps 5 and 7.
                    if (!currentValue.Equals(itemValue))
                    {
                        currentValue = itemValue;
                        counter = 0;
                    }
                    counter++;
                    if (counter <= maxNumOfCvdsPerUser)
                    {
                        res.Add(item);
                    }
                }
                return res;
            }
            return new List<CvdUserProfile>();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets user profiles by ids.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="userIds">The user ids.</param>
        /// <returns>The user profiles</returns>
        public IList<CvdUserProfile> GetUserProfilesById(ISession session, IList<int> userIds)
        {
            return session.CreateCriteria<CvdUserProfile>()
                          .Add(Restrictions.InG(Projections.Id(), userIds))
                          .List<CvdUserProfile>();
        }

        /// <summary>
        /// Gets base images by image identifiers. Images should not contain version zero and will be filtered.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="ids">The ids.</param>
        /// <returns>The retrieved base images.</returns>
        public IList<BaseImage> GetBaseImagesByImageIdentifiers(ISession session, IList<ImageIdentifier> ids)
        {
            ICriteria criteria = session.CreateCriteria<BaseImage>();
            // Rows are matched on this combined value, not on the three columns, so the formula
            // must give the same number ImageIdentifier.GetHashCode gives for the same image.
            // Change one and every lookup silently misses. Example: biid 1, minorVersion 0,
            // majorVersion 2 gives (397) ^ (0) ^ 2 = 399.
            IProjection hashValueProjection = Projections.SqlProjection("((biid * 397) ^ (minorVersion * 397) ^ majorVersion) as hashValue", new[] { "hashValue" }, new[] { NHibernateUtil.Int32 });
            // version zero will never be in management db, no need to query when containing version them zero.
            criteria = criteria.Add(Restrictions.InG(hashValueProjection, ids.Where(x => !x.Version.Equals(ImageVersion.ZeroVersion)).Select(x => x.GetHashCode()).ToList()));
            return criteria.List<BaseImage>();
        }

        /// <summary>
        /// Adds upgrade codes to base image.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="layer">The layer.</param>
        /// <param name="upgradeCodes">The upgrade codes.</param>
        public void AddUpgradeCodesToBaseImage(ISession session, BaseImage layer, IEnumerable<string> upgradeCodes)
        {
            // Null codes are skipped. Duplicates are saved as separate rows, and layer.ID must
            // already be assigned.
            foreach (var x in upgradeCodes.Where(code => code != null))
            {
                var baseImageUpgradeCode = new BaseImageUpgradeCode(layer.ID, x);
                session.Save(baseImageUpgradeCode);
            }
        }

        /// <summary>
        /// The layer's upgrade codes, in the order they were added.
        /// </summary>
        public IList<string> GetUpgradeCodes(ISession session, BaseImage layer)
        {
            return session.CreateCriteria(typeof(BaseImageUpgradeCode))
                          .Add(Restrictions.Eq("BaseImageId", layer.ID))
                          .AddOrder(Order.Asc("Id"))
                          .List<BaseImageUpgradeCode>()
                          .Select(code => code.UpgradeCode)
                          .ToList();
        }

        /// <summary>
        /// Appends to the key's list, or starts a one-item list for a new key.
        /// </summary>
        static void AddToDictionary<TKey, TValue>(IDictionary<TKey, IList<TValue>> dictionary, TKey key, TValue value)
        {
            IList<TValue> list;
            if (dictionary.TryGetValue(key, out list))
            {
                list.Add(value);
            }
            else
            {
                dictionary.Add(key, new List<TValue> { value });
            }
        }

        /// <summary>
        /// Calculates the layer upgrade candidates.
        /// The order of operations:
        ///* Take all relevant biids (not disabled and active) from the database
        ///* Exclude biids that have upgrade codes that are not part of the allowed list of upgrade codes in the input
        ///* Exclude debasename-version for which there are no known hotfix candidat codes in the input list in the database
        ///* Exclude biids with different LayoutType medatata or different desiredOsVersion
        ///* Exclude debasename-version with less upgradecodes than the input list
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="biIds">The input hotfix biids</param>
        /// <param name="upgradeCodes">The input hotfix upgrade codes</param>
        /// <param name="osVersion">Layer desired OS version</param>
        /// <returns>The base image identifiers that fit the upgrade codes and not layer type</returns>
        public IList<int> CalculateLayerUpgradeCandidates(ISession session, IList<int> biIds, IList<string> upgradeCodes, OSVersion osVersion)
        {
            /*
            * Take hotfix upgrade codes from the base image upgrade code table
            * Compare baseimageid to hotfix candidate specified in the management server and removes rows where there are different codes.
            * Calculate rowcount
            */
            // find all candidates
            var biUpgradeCodes = (upgradeCodes != null 
                && upgradeCodes.Any() 
                && biIds != null 
                && biIds.Any()) ? session.CreateSQLQuery(@"SELECT BaseImageId, UpgradeCode, COUNT(*) as CountEntries
					FROM BaseImageUpgradeCode
					WHERE BaseImageId in (:biIds)
					AND BaseImageId not in
						(SELECT BaseImageId
						FROM BaseImageUpgradeCode
						WHERE UpgradeCode not in (:upgradeCodes))
					AND BaseImageId not in
						(SELECT ID
						FROM BaseImage
						WHERE ID in (:biIds)
						AND LayerType = :layerType
						OR OsVersion != :desiredOsVersion)
					GROUP BY BaseImageId, UpgradeCode")
						 .SetParameterList("biIds", biIds)
						 .SetParameterList("upgradeCodes", upgradeCodes)
						 .SetInt32("layerType", (int)LayerType.Base)
                         .SetInt32("desiredOsVersion", (int)osVersion)
                         .SetResultTransformer(Transformers.AliasToBean<BaseImageUpgradeCodesWithCount>())
						 .List<BaseImageUpgradeCodesWithCount>() : new List<BaseImageUpgradeCodesWithCount>();

            // put all candidates in dictionary of base image id and count
            IDictionary<string, int> appearences = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            // Counts how often each input code appears, ignoring case with the current culture.
            // The SQL groups by the exact stored code, so case variants are counted apart there.
            foreach (string updateCode in upgradeCodes ?? new List<string>())
            {
                if (!appearences.Keys.Contains(updateCode))
                {
                    appearences[updateCode] = 0;
                }
                appearences[updateCode] = appearences[updateCode] + 1;
            }

            var results = new Dictionary<int, int>();
            foreach (BaseImageUpgradeCodesWithCount pair in biUpgradeCodes)
            {
                if (!results.Keys.Contains(pair.BaseImageId))
                {
                    results[pair.BaseImageId] = 0;
                }

                if (appearences.ContainsKey(pair.UpgradeCode))
                {
                    // A code counts for an image only when the image holds it exactly as many
                    // times as the input lists it. Fewer or more rows both fail the match.
                    if (pair.CountEntries == appearences[pair.UpgradeCode])
                    {
                        results[pair.BaseImageId]++;
                    }
                }
                else
                {
                    // An unknown code is only logged. It does not by itself exclude the image.
                    logger.TraceFormat("CalculateLayerUpgradeCandidates has problem in finding upgrade code {0}", pair.UpgradeCode);
                }
            }
            // An image is a candidate only when every distinct input code matched it. Example:
            // input codes A, B, A give A:2 and B:1, so two matches are needed. An image holding A
            // twice and B once qualifies; one holding A and B once each reaches only 1 and is
            // dropped.
            return results.Where(x => x.Value == appearences.Keys.Count).Select(x => x.Key).ToList();
        }

        public IVolumeCompatibility RunVolumeCompatibility(long mgmtId, string path, IFileSystem rawFileSystem, bool basicTestsOnly)
        {
            return new VolumeCompatibility(mgmtId, path, rawFileSystem, basicTestsOnly);
        }

        public int CountProblematicCvds(ISession session)
        {
            ICriteria criteria = commonStorageOperations.ListDbCvds(session, false); ;
            // Problematic means a non-reference CVD whose alarm has been triggered.
            criteria.Add(Restrictions.Eq("reference", false))
                    .Add(Restrictions.Eq("alarmTriggered", true));
            return (int)Count(criteria);
        }

        /// <summary>
        /// Create assignment base on new assignment
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="pvd">of the assignment to split</param>
        /// <param name="container">Container of the new assignment</param>
        /// <param name="baseImage">The base image.</param>
        /// <param name="task">The task.</param>
        /// <param name="status">The status.</param>
        /// <param name="type">The type.</param>
        /// <param name="prevAssignment">The previous assignment.</param>
        /// <returns>Assignment according to input params</returns>
        public Assignment CreateAssignmentFromAssignment(ISession session, Pvd pvd, Container container, BaseImage baseImage, Task task, AssignmentStatus status, AssignmentType type, Assignment prevAssignment)
        {
            // A missing task, base image or pvd returns null and saves nothing.
            if (task == null || baseImage == null || pvd == null)
            {
                return null;
            }
            DateTime? endTime = null;
            AssignmentStatus newStatus = status;
            if (status == AssignmentStatus.Throttled)
            {
                // A deferred assignment ends when the task starts.
                endTime = task.StartTime;
            }
            // A completed previous assignment forces Completed status and an end time. This
            // overrides whatever status was requested, Deferred included.
            if (prevAssignment.Status == (int)AssignmentStatus.Done)
            {
                endTime = task.StartTime;
                newStatus = AssignmentStatus.Done;
            }
            var assignment = new Assignment
            {
                Pvd = pvd,
                BaseImage = baseImage,
                EndTime = endTime,
                Obsolete = false,
                Status = (int)newStatus,
                Task = task,
                Container = container,
                Type = (int)type
            };
            session.Save(assignment);

            return assignment;
        }

        /// <summary>
        /// Gets the valid Mongo server services.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <returns>
        /// Mongo server nodes available in the server
        /// </returns>
        public IList<MongoServerNode> GetMongoServerNodes(ISession session)
        {
            return session.CreateCriteria<MongoServerNode>().List<MongoServerNode>();
        }

        public MongoServerNode AddMongoServerNode(ISession session, MongoServerNode mongoServerNode)
        {
            session.Save(mongoServerNode);
            return mongoServerNode;
        }

        public MongoServerNode GetMongoServerNode(ISession session, int id)
        {
            return session.Get<MongoServerNode>(id);
        }

        public IList<MongoServerNode> GetMongoServerNodesByReplicaStatuses(ISession session, MongoReplicaSetStatus[] replicaSetStatuses)
        {
            // Statuses are compared as long values against the stored column.
            return session.CreateCriteria<MongoServerNode>().Add(Restrictions.In("mongoReplicasetStatus", replicaSetStatuses.Select(x => (long)x).ToList())).List<MongoServerNode>();
        }

        public MongoServerNode GetMongoServerNodeByServerId(ISession session, int serverId)
        {
            // Null when the server has no node. Throws if it has more than one.
            return session.QueryOver<MongoServerNode>().Where(n => n.Server.ID == serverId).SingleOrDefault();
        }

        public IList<MongoServerNode> AddMongoServerNodes(ISession session, IEnumerable<MongoServerNode> services)
        {
            var result = new List<MongoServerNode>();
            foreach (MongoServerNode mongoServerNode in services)
            {
                MongoServerNode addedMongoServerNode = AddMongoServerNode(session, mongoServerNode);
                result.Add(addedMongoServerNode);
            }
            return result;
        }

        public IList<Volume> GetAvialableVolumes(ISession session)
        {
            return session.CreateCriteria<Volume>().Add(Restrictions.Eq("state", (int)VolumeState.Mounted)).List<Volume>();
        }

        public void UpdateMongoServerNodes(ISession session, IList<MongoServerNode> nodes)
        {
            foreach (var node in nodes)
            {
                // Passing the ID lets nodes not loaded by this session be reattached for update.
                session.Update(node, node.Id);
            }
        }

        public MongoServerNode GetLocalMongoServerNode(ISession session, string serviceName)
        {
            return session.CreateCriteria<MongoServerNode>()
                .Add(Restrictions.Eq("hostName", Environment.MachineName))
                .Add(Restrictions.Eq("serviceName", serviceName))
                .UniqueResult<MongoServerNode>();
        }

        public LayerGroup AddLayerGroup(ISession session, LayerGroup newLayerGroup)
        {
            if (newLayerGroup == null)
            {
                return null;
            }
            session.Save(newLayerGroup);
            return newLayerGroup;
        }

        public IList<LayerGroup> AddLayerGroups(ISession session, IList<LayerGroup> layerGroups)
        {
            var result = new List<LayerGroup>();
            foreach (LayerGroup layerGroup in layerGroups)
            {
                // A null entry yields null at the same position in the result.
                LayerGroup addedLayerGroup = AddLayerGroup(session, layerGroup);
                result.Add(addedLayerGroup);
            }
            return result;
        }

        public void RemoveLayerGroups(ISession session, IList<LayerGroup> layerGroups)
        {
            foreach (LayerGroup layerGroup in layerGroups)
            {
                // Groups are marked obsolete rather than deleted. Their layers are then detached
                // using a snapshot of the current list.
                layerGroup.Obsolete = true;
                session.Update(layerGroup);
                RemoveLayersFromLayerGroup(session, layerGroup, layerGroup.Layers.ToList());
            }
        }

        public LayerGroup UpdateLayerGroup(ISession session, LayerGroup oldLayerGroup, LayerGroup newlayerGroup)
        {
            if (newlayerGroup == null)
            {
                return null;
            }
            // The new entity takes the old group's ID so the update overwrites the existing row
            // instead of creating another.
            newlayerGroup.LayerGroupId = new LayerGroupId(oldLayerGroup.LayerGroupId.Id);
            session.Update(newlayerGroup, newlayerGroup.LayerGroupId.Id);
            // ToList makes a separate list, so removing matched layers below leaves
            // oldLayerGroup.Layers untouched.
            IList<BaseImage> oldLayers = oldLayerGroup.Layers.ToList();
            IList<BaseImage> newLayers = newlayerGroup.Layers.ToList();
            IList<BaseImage> layersTobeAdded = new List<BaseImage>();
            // Diffs the two groups by layer ID. Layers only in the new group are added, and
            // matched ones are struck from the copy of the old list, so what remains there gets
            // deleted. Example: old {1,2,3} and new {2,4} add 4 and delete 1 and 3.
            foreach (BaseImage layer in newLayers)
            {
                int layerId = layer.ID;
                BaseImage foundLayer = oldLayers.FirstOrDefault(bl => bl.ID == layerId);                
                if (foundLayer == null)
                {
                    layersTobeAdded.Add(layer);
                }
                else
                {
                    oldLayers.Remove(foundLayer);
                }
            }
            IList<BaseImage> layersTobeDeleted = oldLayers;
            // now safe to update layer group (reattach entity)
            session.Lock(newlayerGroup, LockMode.None);
            // Removal runs before addition.
            RemoveLayersFromLayerGroupDirectSqlQuery(session, newlayerGroup, layersTobeDeleted);
            AddLayersToLayerGroupDirectSqlQuery(session, newlayerGroup, layersTobeAdded);
            return newlayerGroup;
        }

        public int GetCvdsWithOngoingAssignmentsCount(ISession session, IList<PvdId> cvds)
        {
            // Counts distinct pvds with a non-obsolete assignment in any status other than
            // Completed.
            ICriteria criteria = session.CreateCriteria<Assignment>()
                .Add(Restrictions.In("pvdId", cvds.Select(x => x.Id).ToList()))
                .Add(Restrictions.Eq("obsolete", false))
                .Add(Restrictions.Not(Restrictions.Eq("status", (int)AssignmentStatus.Done)))
                .SetProjection(Projections.CountDistinct("pvdId"));

            return criteria.UniqueResult<int>();
        }

        public int GetCvdsWithOngoingAssignmentsCount(ISession session, IList<TaskId> taskIds)
        {
            // Collects every pvd that has any assignment on the given tasks. The outer query then
            // counts those with an ongoing assignment on any task, not only on these.
            var subCriteria = DetachedCriteria.For<Assignment>()
                    .CreateAlias("task", "task", JoinType.LeftOuterJoin)
                    .Add(Restrictions.In("task.id", taskIds.Select(t => t.Id).ToList()))
                    .SetProjection(Projections.ProjectionList().Add(Projections.Property("pvdId")));

            ICriteria criteria = session.CreateCriteria<Assignment>()
                .Add(Subqueries.PropertyIn("pvdId", subCriteria))
                .Add(Restrictions.Eq("obsolete", false))
                .Add(Restrictions.Not(Restrictions.Eq("status", (int)AssignmentStatus.Done)))
                .SetProjection(Projections.CountDistinct("pvdId"));

            return criteria.UniqueResult<int>();
        }

        public IList<PvdId> GetCvdsAssociatedToTasks(ISession session, IList<TaskId> taskIds)
        {
            ICriteria criteria = session.CreateCriteria<Assignment>()
                .CreateAlias("task", "task", JoinType.LeftOuterJoin)
                .Add(Restrictions.In("task.id", taskIds.Select(t => t.Id).ToList()))
                .SetProjection(Projections.Distinct(Projections.Property("pvdId")));

            var res = criteria.List<long>();
            return res.Select(l => new PvdId(l)).ToList();
        }

        public void SetUserPreferenceParam(ISession session, string sid, string key, string value)
        {
            // The lookup only feeds the log. A missing key shows up as InvalidKeyException, and
            // the write below happens either way.
            try
            {
                UserPreferenceEntity obj = commonStorageOperations.GetUserPreferenceParam(session, sid, key);
                logger.DebugFormat("Try to write key:{0} for {3}. Key found in database with value:{1} updating to value:{2}", key, obj.Value, value, sid);
            }
            catch (InvalidKeyException)
            {
                logger.DebugFormat("Try to write key:{0} for {2}. Key not found in database. Adding with value:{1}", key, value, sid);
            }
            commonStorageOperations.SetUserPreferenceParam(session, sid, key, value);
        }

        public string GetUserPreferenceParam(ISession session, string sid, string key)
        {
            {
                logger.InfoFormat("Try to read preference key:{0} for {1}", key, sid);
                try
                {
                    UserPreferenceEntity obj = commonStorageOperations.GetUserPreferenceParam(session, sid, key);
                    return obj.Value;
                }
                catch (InvalidKeyException)
                {
                    logger.WarnFormat("Key:{0} for {1} not found in database", key, sid);
                }
            }
            // Reached only when the key is missing.
            return null;
        }

        public bool TasksHaveLiveAssignments(ISession session, IList<TaskId> taskIds)
        {
            var ids = taskIds.Select(x => x.Id).ToList();
            var criteria = session.CreateCriteria(typeof(Assignment))
                                  .CreateAlias("task", "task")
                                  .Add(Restrictions.InG("task.id", ids))
                                  .Add(Restrictions.Eq("obsolete", false));
            // Any non-obsolete assignment counts as live, whatever its status.
            return criteria.List<Assignment>().Any();
        }

        public void UpdateLocalMongoServerNode(ISession session, string hostName, DiskFreeSpaceInfo diskInfo, double notEnoughDiskThreshold)
        {
            // The service name is fixed here, unlike GetLocalMongoServerNode. UniqueResult throws
            // if more than one node matches.
            var node = session.CreateCriteria<MongoServerNode>()
                .Add(Restrictions.Eq("hostName", hostName))
                .Add(Restrictions.Eq("serviceName", "EvteToMirageMongoDB"))
                .UniqueResult<MongoServerNode>();

            if (node == null)
            {
                // Return silently if local mongo DB node is not available
                return;
            }

            // With no usable reading the node is treated as having enough space, and the stored
            // byte counts keep their old values. Checking for a zero total also keeps the division
            // below from dividing by zero.
            if (diskInfo == null || !diskInfo.ReadResults || diskInfo.TotalNumberOfBytes == 0)
            {
                // if there is no info about, we incline to assume disk is enough.
                node.VolumeHaveEnoughSpace = true;
                return;
            }

            // in case of reading success we used the freebytes accesible by the calling user
            node.FreeAvailableBytes = (long)diskInfo.FreeBytesAvailable;
            node.TotalAvailableBytes = (long)diskInfo.TotalNumberOfBytes;
            double percentageFree = diskInfo.FreeBytesAvailable * 1.0 / (diskInfo.TotalNumberOfBytes * 1.0);

            // The threshold is a used-space fraction between 0 and 1. Example: 15 GB free of 100
            // GB is 0.85 used. That is enough space at a threshold of 0.9 and not enough at 0.8.
            bool hasEnoughDisk = (1 - percentageFree) <= notEnoughDiskThreshold;

            // Logs only when the status flips, not on every update.
            if (node.VolumeHaveEnoughSpace != hasEnoughDisk)
            {
                logger.WarnFormat("Mongo node {0} enough disk space status change to {1}", node, hasEnoughDisk);
            }

            // Nothing is saved explicitly. The change reaches the database when the session
            // flushes the loaded node.
            node.VolumeHaveEnoughSpace = hasEnoughDisk;
        }

        public void RemoveLayersFromLayerGroup(ISession session, LayerGroup layerGroup, IList<BaseImage> layers)
        {
            // LockMode.None reattaches the group to the session without a database lock or version
            // check.
            session.Lock(layerGroup, LockMode.None);
            RemoveLayersFromLayerGroupDirectSqlQuery(session, layerGroup, layers);
        }

        public void AddLayersToLayerGroup(ISession session, LayerGroup layerGroup, IList<BaseImage> layers)
        {
            session.Lock(layerGroup, LockMode.None);
            AddLayersToLayerGroupDirectSqlQuery(session, layerGroup, layers);
        }

        /// <summary>
        /// Drops the group's links to the layers straight in the link table, so the group's
        /// loaded layer collection is not read or changed.
        /// </summary>
        private static void RemoveLayersFromLayerGroupDirectSqlQuery(ISession session, LayerGroup layerGroup, IList<BaseImage> layers)
        {
            if (layers.Count == 0)
            {
                return;
            }
            session.CreateSQLQuery("DELETE FROM LayerGroup_BaseImage WHERE group_id = :groupId AND layer_id IN (:layerIds)")
                .SetInt32("groupId", layerGroup.LayerGroupId.Id)
                .SetParameterList("layerIds", layers.Select(layer => layer.ID).ToList())
                .ExecuteUpdate();
        }

        /// <summary>
        /// Links the layers to the group straight in the link table, one row each.
        /// </summary>
        private static void AddLayersToLayerGroupDirectSqlQuery(ISession session, LayerGroup layerGroup, IList<BaseImage> layers)
        {
            foreach (BaseImage layer in layers)
            {
                session.CreateSQLQuery("INSERT INTO LayerGroup_BaseImage (group_id, layer_id) VALUES (:groupId, :layerId)")
                    .SetInt32("groupId", layerGroup.LayerGroupId.Id)
                    .SetInt32("layerId", layer.ID)
                    .ExecuteUpdate();
            }
        }

        #endregion
    }

    #endregion
}
