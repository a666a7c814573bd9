/*
 * Builds NHibernate Criteria queries and updates for the work queue, containers, configuration,
 * policies, base images, layer groups, user preferences and app layers, all on a session the
 * caller supplies. The work queue follows a claim cycle: GetWorkTask locks and claims the earliest
 * eligible task, the UpdateWorkTask overloads and UpdateWorkTaskState change it by id, and
 * RemoveWorkTask deletes it. EnqueueWorkTask and AttachCvdsToWorkTask load Pvd rows through
 * RunLogicalInOperatorQuery and add them to a task's Pvds collection. Many List* helpers return an
 * unexecuted ICriteria, mostly with an obsolete = false filter, so callers can add restrictions
 * before listing. Several methods change loaded entities without calling Save, so those changes
 * reach the database only when the session flushes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Database
{
    public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
    {
        #region Tasks

        /// <summary>
        /// Get the next task from work queue.
        /// </summary>
        public WorkQueueEntity GetWorkTask(ISession session, TaskDispatcherType testDispatcherType, int owner)
        {
            // Limits the query to this dispatcher's own tasks plus tasks marked Any;
            // GetDispatcherRestriction shows the exact mapping.
            var dispatcherRestrict = GetDispatcherRestriction(testDispatcherType);

            // Skips tasks whose immediate action is WakeupSleepTimer or Config and tasks already
            // executing, then orders by dueDate and breaks ties by id. The upgrade lock makes the
            // selected row locked for update, so a concurrent caller in another transaction cannot
            // claim the same task until this transaction ends.
            var queuedTasks = session.CreateCriteria(typeof(WorkQueueEntity))
                .Add(dispatcherRestrict)
                .Add(Restrictions.Not(Restrictions.Eq("immediateAction", (short)WorkQueueEntityAction.WakeupSleepTimer)))
                .Add(Restrictions.Not(Restrictions.Eq("immediateAction", (short)WorkQueueEntityAction.Config)))
                .Add(Restrictions.Eq("executing", false))
                .AddOrder(Order.Asc("dueDate"))
                .AddOrder(Order.Asc("id"))
                .SetLockMode(LockMode.Upgrade)
                .SetMaxResults(1);

            // Because the query is capped at one row, UniqueResult returns that row, or null when
            // no task qualifies.
            var t = queuedTasks.UniqueResult<WorkQueueEntity>();
            // A null result means nothing is due for this dispatcher, and the caller gets null.
            if (t == null)
            {
                return null;
            }
            
            // Claiming sets Executing, so the executing = false filter keeps this task out of
            // later GetWorkTask results. No Save is called here, so the session's change tracking
            // writes the change when it flushes.
            t.Executing = true;
            t.Owner = owner;
            return t;
        }

        /// <summary>
        /// Turns a dispatcher type into an OR over dispatcher column values. For example,
        /// ServerTask matches ServerTask or Any, ManagementTask matches ManagementTask or Any, and
        /// Any matches all three values. Any other enum value throws ArgumentException.
        /// </summary>
        private static AbstractCriterion GetDispatcherRestriction(TaskDispatcherType type)
        {
            SimpleExpression tempDistExpression = Restrictions.Eq("dispatcher", (byte)TaskDispatcherType.ManagementTask);
            SimpleExpression baseDistExpression = Restrictions.Eq("dispatcher", (byte)TaskDispatcherType.ServerTask);
            SimpleExpression distExpression = Restrictions.Eq("dispatcher", (byte)TaskDispatcherType.Any);
            switch (type)
            {
                case TaskDispatcherType.ServerTask:
                    return Restrictions.Or(baseDistExpression, distExpression);
                case TaskDispatcherType.ManagementTask:
                    return Restrictions.Or(tempDistExpression, distExpression);
                case TaskDispatcherType.Any:
                    return Restrictions.Or(tempDistExpression, Restrictions.Or(baseDistExpression, distExpression));
                default:
                    throw new ArgumentException("Invalid task dispatcher type: " + type);
            }
        }

        /// <summary>
        /// Gets all tasks of specified types.
        /// </summary>
        public IList<WorkQueueEntity> GetTasks(ISession session, IList<short> taskTypes)
        {
            // Builds an SQL IN restriction on the type column from the given list and returns
            // every matching queue row, whatever its executing state or dispatcher.
            return session.CreateCriteria(typeof(WorkQueueEntity))
                          .Add(Restrictions.InG("type", taskTypes))
                          .List<WorkQueueEntity>();
        }

        /// <summary>
        /// Adds the task to queue and assigns the specified CVD to it.
        /// </summary>
        public long EnqueueWorkTask(ISession session, WorkQueueEntity entity, IEnumerable<PvdId> cvdIds)
        {
            // With a null id list the task is saved with no Pvds attached. A non-null but empty
            // list still goes through the query path below.
            if (cvdIds == null)
            {
                session.Save(entity);
                return entity.ID;
            }

            // Loads the Pvd rows whose id matches each PvdId's Id value. Ids with no row are
            // simply missing from the result, so the task gets only the Pvds that exist.
            var cvds = RunLogicalInOperatorQuery<Pvd, long, PvdId>(
                                session,
                                cvdIds,
                                x => x.Id,
                                (ids, s) => s
                                    .CreateCriteria(typeof(Pvd))
                                    .Add(Restrictions.InG("id", ids))
                                    .List<Pvd>());
            // The task is saved together with the loaded Pvds.
            return EnqueueWorkTaskInner(session, entity, cvds);
        }

        // Attach existing clones to a task
        public bool AttachCvdsToWorkTask(ISession session, TaskId taskId, IEnumerable<PvdId> cvdList)
        {
            // The task comes from GetUserTask, and a null WorkQueueEntity means the task is not in
            // the work queue, so nothing can be attached.
            var task = GetUserTask(session, taskId);
            if (task.WorkQueueEntity == null)
            {
                logger.DebugFormat("Failed to retrieve task {0} from database with upgrade lock.", taskId);
                return false;
            }
            
            // Materialising the sequence once means the emptiness check and the query enumerate
            // the same values.
            var cvdIds = cvdList != null ? cvdList.ToList() : null;
            // A null or empty list returns false before any Pvd query runs.
            if (cvdList == null || !cvdIds.Any())
            {
                return false;
            }

            var cvds = RunLogicalInOperatorQuery<Pvd, long, PvdId>(
                    session,
                    cvdIds,
                    x => x.Id,
                    (ids, s) => s
                        .CreateCriteria(typeof(Pvd))
                        .Add(Restrictions.InG("id", ids))
                        .List<Pvd>());
            // Returns whatever StaticUtils.AddAll reports. Nothing is saved explicitly here; the
            // added Pvds persist through the session tracking the loaded queue entity.
            return StaticUtils.AddAll(task.WorkQueueEntity.Pvds, cvds);
        }

        /// <summary>
        /// The Pvds are added before Save so the association is stored with the new row. The
        /// returned ID is the one the entity carries once Save has run.
        /// </summary>
        private static long EnqueueWorkTaskInner(ISession session, WorkQueueEntity entity, ICollection<Pvd> cvds)
        {
            StaticUtils.AddAll(entity.Pvds, cvds);
            session.Save(entity);
            return entity.ID;
        }

        /// <summary>
        /// Updates the data of the argument task. 
        /// </summary>
        public void UpdateWorkTask(ISession session, long taskId, string taskData)
        {
            // Get returns null when no row has this id, and that case is logged and ignored, not
            // thrown.
            WorkQueueEntity entity = session.Get<WorkQueueEntity>(taskId, LockMode.None);
            if (entity == null)
            {
                logger.DebugFormat("Failed to retrieve task {0} from database with upgrade lock.", taskId);
                return;
            }
            
            // Only the task payload changes; the due date, owner, executing flag and failure
            // counters keep their values.
            entity.Task = taskData;
            session.Save(entity);
        }

        /// <summary>
        /// Overwrites the task's scheduling state in one call, with the exception of
        /// ImmediateAction.
        /// </summary>
        public void UpdateWorkTask(ISession session, long taskId, string taskData, DateTime dueDate, bool executing, int owner, WorkQueueEntityAction immediateAction, DateTime? firstFailureInSequence, int failuresInSequence)
        {
            WorkQueueEntity entity = session.Get<WorkQueueEntity>(taskId, LockMode.None);
            if (entity == null)
            {
                logger.DebugFormat("Failed to retrieve task {0} from database with upgrade lock.", taskId);
                return;
            }

            entity.Task = taskData;
            entity.DueDate = dueDate;
            entity.Executing = executing;
            entity.Owner = owner;
            // A pending immediate action is never overwritten. For example, if the entity holds
            // Config and WakeupSleepTimer is passed, Config stays; if the entity holds None and
            // Config is passed, Config is stored.
            entity.ImmediateAction = entity.ImmediateAction == WorkQueueEntityAction.None ? immediateAction : entity.ImmediateAction;
            // The failure tracking values are replaced exactly as given, so passing null and 0
            // clears the failure sequence.
            entity.FirstFailureInSequence = firstFailureInSequence;
            entity.FailuresInSequence = failuresInSequence;
            session.Save(entity);
        }
        /// <summary>
        /// Changes only the claim fields, Executing and Owner, and leaves the payload and schedule
        /// as they are. Passing false releases the task back to GetWorkTask.
        /// </summary>
        public void UpdateWorkTaskState(ISession session, long taskId, bool executing, int owner)
        {
            WorkQueueEntity entity = session.Get<WorkQueueEntity>(taskId, LockMode.None);
            if (entity == null)
            {
                logger.DebugFormat("Failed to retrieve task {0} from database with upgrade lock.", taskId);
                return;
            }

            entity.Executing = executing;
            entity.Owner = owner;
            session.Save(entity);
        }

        /// <summary>
        /// Deletes the specified task from the queue.
        /// </summary>
        public void RemoveWorkTask(ISession session, long id)
        {
            // A missing id is logged and the method returns without deleting anything.
            WorkQueueEntity entity = session.Get<WorkQueueEntity>(id, LockMode.None);
            if (entity == null)
            {
                logger.DebugFormat("Failed to retrieve task {0} from database with upgrade lock.", id);
                return;
            }
            
            session.Delete(entity);
        }

        /// <summary>
        /// Lists the entire work queue.
        /// </summary>
        public IList<WorkQueueEntity> ListWorkQueue(ISession session)
        {
            // Starts from every work queue row, with no filter on dispatcher or executing state.
            var criteria = session.CreateCriteria(typeof (WorkQueueEntity));
            
            // Joining the CVDs and keeping distinct root entities avoids duplicate queue entries.
            criteria.CreateCriteria("Pvds", JoinType.LeftOuterJoin)
                .SetResultTransformer(new DistinctRootEntityResultTransformer());

            // Because the join is a left outer join, tasks with no Pvds are still included in the
            // list.
            return criteria.List<WorkQueueEntity>();
        }

        #endregion

        #region Containers

        #region Containers From DB

        /// <summary>
        /// Base criteria shared by the container queries, excluding obsolete containers; callers
        /// add further restrictions before listing.
        /// </summary>
        private static ICriteria ListDbContainers(ISession session)
        {
            return session.CreateCriteria(typeof(Container))
                        .Add(Restrictions.Eq("obsolete", false));
        }

        /// <summary>
        /// Returns active Branch Reflectors from DB, optionally including paused ones.
        /// </summary>
        public IList<Container> ListActiveBranchReflectors(ISession session, bool includePaused)
        {
            // Branch reflectors here are non-obsolete containers with proxy set and no pending
            // state.
            var query = ListDbContainers(session)
                .Add(Restrictions.Eq("proxy", true))
                .Add(Restrictions.Eq("pendingState", (int)PendingState.NotPending));
            // When includePaused is false, containers whose proxyPause flag is set are left out.
            if (!includePaused) query.Add(Restrictions.Eq("proxyPause", false));
            return query.List<Container>();
        }
        #endregion

        private static ICriteria FilteredContainersList(ISession session, bool showContainersPendingServerAction)
        {
            // The left outer join on pvd keeps containers that have no Pvd, and the "pvd" alias
            // lets callers restrict on Pvd properties.
            var criteria = ListDbContainers(session).CreateAlias("pvd", "pvd", JoinType.LeftOuterJoin);
            if (!showContainersPendingServerAction)
            {
                // Unless the caller asks for them, containers flagged pendingServerAction are
                // hidden.
                criteria.Add(Restrictions.Eq("pendingServerAction", false));
            }
            return criteria;
        }

        public IQueryResult<Container> ListContainers(ISession session, PvdId pvdId, bool showContainersPendingServerAction)
        {
            // An unknown Pvd id gives an empty result instead of running the container query.
            var cvd = session.Get<Pvd>(pvdId.Id);
            if (cvd == null)
            {
                return new SimpleQueryResult<Container>(new List<Container>());
            }
            var criteria = FilteredContainersList(session, showContainersPendingServerAction);
            criteria.Add(Restrictions.Eq("pvd", cvd));
            var results = criteria.List<Container>();
            return new SimpleQueryResult<Container>(results);
        }

        public IList<Pvd> GetBiPendingCvds(ISession session, BaseImage bi)
        {
            // Pvds waiting to move to the given base image, skipping those already marked for
            // removal.
            var query = session.CreateCriteria(typeof(Pvd))
                .Add(Restrictions.Eq("pendingRemoval", false))
                .Add(Restrictions.Eq("pendingBaseImage", bi));
            return query.List<Pvd>();
        }
        #endregion

        #region Config
        #region DB Config
        /// <summary>
        /// Matches configuration entries by their name column only, returning all of them without a
        /// limit.
        /// </summary>
        private static ICriteria ListDbServerConfig(ISession session, string key)
        {
            return session.CreateCriteria(typeof(ConfigEntity))
                        .Add(Restrictions.Eq("name", key));
        }
        #endregion
        #endregion

        #region Tasks (DB)
        public ICriteria ListDbTasks(ISession session)
        {
            // Returns the criteria unexecuted, so callers can add restrictions before listing.
            return session.CreateCriteria(typeof(Task))
                        .Add(Restrictions.Eq("obsolete", false));
        }
        #endregion

        #region DB Config
        private static ICriteria ListDbServerConfigAll(ISession session)
        {
            return session.CreateCriteria(typeof(ConfigEntity));
        }
        #endregion

        #region DB Groups
        public ICriteria ListDbGroups(ISession session, RoleId roleId)
        {
            // Load can return an uninitialised proxy; here it serves only as the comparison value
            // for the role restriction, so only its id matters.
            var role = session.Load<Role>(roleId.Id);
            return session.CreateCriteria(typeof(DomainGroup))
                .Add(Restrictions.Eq("role", role));
        }
        #endregion

        #region Policies (DB)
        public ICriteria ListAllDbPolicies(ISession session)
        {
            return session.CreateCriteria(typeof(Policy));
        }

        public ICriteria ListDbPolicies(ISession session)
        {
            // Applies the same obsolete filter on top of the unfiltered policy criteria.
            return ListAllDbPolicies(session).Add(Restrictions.Eq("obsolete", false));
        }

        public ICriteria ListDbPoliciesWithCvdCount(ISession session)
        {
            // Queries the PolicyWithCvdCount mapping in place of Policy, with the same obsolete
            // filter.
            return session.CreateCriteria(typeof(PolicyWithCvdCount)).Add(Restrictions.Eq("obsolete", false));
        }
        #endregion

        #region Base Images
        #region Base Images (DB)
        public ICriteria ListDbBisWithCvdCount(ISession session)
        {
            // Same obsolete filter as ListDbBIs, but on the BaseImageWithCvdCount mapping.
            var criteria = session.CreateCriteria(typeof(BaseImageWithCvdCount));
            criteria.Add(Restrictions.Eq("obsolete", false));
            return criteria;
        }

        public ICriteria ListDbBIs(ISession session)
        {
            var criteria = session.CreateCriteria(typeof(BaseImage));
            criteria.Add(Restrictions.Eq("obsolete", false));
            return criteria;
        }

        #endregion
        #endregion

        #region Application layers
        #region Application layers (DB)

        public ICriteria ListDbAppLayers(ISession session)
        {
            // App layers are the non-obsolete BaseImageWithCvdCount rows whose layerType equals
            // LayerType.App.
            var criteria = session.CreateCriteria(typeof(BaseImageWithCvdCount));
            var bisCriteria = criteria.Add(Restrictions.Eq("obsolete", false))
                                        .Add(Restrictions.Eq("layerType", (int)LayerType.App));
            return bisCriteria;
        }

        #endregion
        #endregion

        #region Layer Groups
        #region Layer Groups (DB)
        public ICriteria ListDbLayerGroups(ISession session)
        {
            var criteria = session.CreateCriteria(typeof (LayerGroup));
            var layerGroupCriteria = criteria
                .Add(Restrictions.Eq("obsolete", false));
            return layerGroupCriteria;
        }

        public ICriteria ListDbLayerGroupsWithBaseLayer(ISession session)
        {
            var criteria = session.CreateCriteria(typeof(LayerGroupWithBaseLayer));
            var layerGroupCriteria = criteria
                .Add(Restrictions.Eq("obsolete", false));
            return layerGroupCriteria;
        }

        public IList<LayerGroup> GetAllLayerGroups(ISession session)
        {
            var query = ListDbLayerGroups(session);
            return query.List<LayerGroup>();
        }

        public IList<LayerGroupWithBaseLayer> GetAllLayerGroupsWithBaseLayer(ISession session)
        {
            var query = ListDbLayerGroupsWithBaseLayer(session);
            return query.List<LayerGroupWithBaseLayer>();
        }

        public LayerGroup GetLayerGroup(ISession session, LayerGroupId layerGroupId)
        {
            // Get returns null when no layer group has this id.
            return session.Get<LayerGroup>(layerGroupId.Id);
        }

        public IDictionary<ContainerId, string> GetContainerNames(ISession session, IEnumerable<ContainerId> containerIds)
        {
            // Only id and machineName are selected. Their aliases must match SlimContainer
            // property names for AliasToBean to fill them.
            var query = session.CreateCriteria<Container>()
                .SetProjection(
                    Projections.ProjectionList()
                        .Add(Projections.Id(), "Id")
                        .Add(Projections.Property("machineName"), "MachineName"));

            // The id filter goes through a subquery over Container ids taken from the given list,
            // and the list's PlainId values go into an IN clause.
            var list = query.Add(Subqueries.PropertyIn("id",
                DetachedCriteria.For<Container>().SetProjection(Projections.Id())
                .Add(Restrictions.InG("id", containerIds.Select(x => x.Id).ToList()))))
                .SetResultTransformer(Transformers.AliasToBean<SlimContainer>())
                .List<SlimContainer>();

            // Keys are rebuilt as ContainerId values, and requested ids with no container simply
            // have no entry.
            return list.ToDictionary(p => new ContainerId(p.Id), p => p.MachineName);
        }


        #endregion

        #endregion

        #region UserPreference
        #region Getters
        private static ICriteria ListUserPreferenceParam(ISession session, string sid, string key)
        {
            return session.CreateCriteria(typeof(UserPreferenceEntity))
                        .Add(Restrictions.Eq("name", key))
                        .Add(Restrictions.Eq("sid", sid));
        }
        #endregion

        #region UserPreference
        public UserPreferenceEntity GetUserPreferenceParam(ISession session, string sid, string key)
        {
            // Looks up the entry by the pair of sid and name.
            var results = ListUserPreferenceParam(session, sid, key).List<UserPreferenceEntity>();
            // Any count other than exactly one throws InvalidKeyException, and
            // SetUserPreferenceParam relies on this exception to decide to insert.
            if (results.Count != 1)
            {
                throw new InvalidKeyException();
            }

            return results[0];
        }

        public void SetUserPreferenceParam(ISession session, string sid, string key, string value)
        {
            UserPreferenceEntity obj;
            // Upsert: a single existing match is updated, while zero matches, or more than one,
            // fall into the catch and add a new row.
            try
            {
                // Update existing
                obj = GetUserPreferenceParam(session, sid, key);
                obj.Name = key;
                obj.Value = value;
                session.Update(obj);
            }
            catch (InvalidKeyException)
            {
                // Create new
                obj = new UserPreferenceEntity
                {
                    Sid = sid,
                    Name = key,
                    Value = value,
                };
                session.Save(obj);
            }
        }
        #endregion

        #endregion

        #region Volumes
        public IList<BaseImage> GetBaseImages(ISession session, IEnumerable<int> biIds)
        {
            // The ids are used as they are (x => x), and the query starts from ListDbBIs, so
            // obsolete base images are never returned even when their id is requested.
            return RunLogicalInOperatorQuery<BaseImage, int, int>(
                session,
                biIds,
                x => x,
                (ids, s) =>
                {
                    var query = ListDbBIs(s);
                    return query
                            .Add(Restrictions.InG("id", ids))
                            .List<BaseImage>();
                });
        }

        public IList<BaseImage> GetAllBaseImages(ISession session)
        {
            var query = ListDbBIs(session);
            return query.List<BaseImage>();
        }

        public IList<BaseImage> GetAllNotObsoleteBIsToClone(ISession session, int volumeId)
        {
            // GetVolume supplies the volume that the base images' Volumes collections are checked
            // against.
            var volume = GetVolume(session, volumeId);
            var bis = ListDbBIs(session).List<BaseImage>();
            // Filtering happens in memory over all non-obsolete base images and keeps those that
            // live only on this volume. For example, volumes {5} with volumeId 5 is kept, but {5,
            // 7} is dropped.
            return bis.Where(bi => (bi.Volumes.Count == 1 && bi.Volumes.Contains(volume))).ToList();
        }
        #endregion

        #region Volume physical size

        public IList<Volume> GetLayerVolumes(ISession session, ImageIdentifier biId)
        {
            // When the base image is not found, the result is an empty list, not null.
            var bi = GetBaseImageByBiIdentifier(session, biId, true); 
            var result = new List<Volume>();

            if (bi != null)
            {
                // Copying into a new list means callers never receive the entity's own collection.
                result.AddRange(bi.Volumes);
            }

            return result;
        }
        #endregion

        #region Layers

        public IList<ImageIdentifier> GetLayersOnVolume(ISession session, int volumeId)
        {
            // A missing volume gives an empty list.
            var volume = GetVolume(session, volumeId);
            var layersInfo = new List<ImageIdentifier>();
            if (volume != null)
            {
                foreach (var constituent in volume.Bis)
                {
                    layersInfo.Add(constituent.GetImageIdentifier());
                }
            }
            return layersInfo;
        }

        public IList<ImageIdentifier> GetLayersOnCvdsVolume(ISession session, PvdId cvdId, IList<int> biIds)
        {
            // Keeps the requested base images that sit on the Pvd's volume. The subquery projects
            // that Pvd's volume id, and the Volumes alias is an inner join, so base images with no
            // volume never match.
            var query = session.CreateCriteria<BaseImage>()
                .Add(Restrictions.InG(Projections.Id(), biIds))
                .CreateAlias("Volumes", "volume")
                .Add(Subqueries.PropertyIn("volume.id", DetachedCriteria.For<Pvd>()
                    .Add(Restrictions.IdEq(cvdId.Id))
                    .CreateAlias("volume", "cvdVolume")
                    .SetProjection(Projections.Property("cvdVolume.id"))));

            return query.List<BaseImage>().Select(bi => bi.GetImageIdentifier()).ToList();
        }

        public IList<BaseImageWithCvdCount> GetAllAppLayersForCvds(ISession session, IList<PvdId> cvdIds)
        {
            // Ids are split into chunks of 2000 to keep each IN list bounded. The results of all
            // chunks are merged, and Distinct removes layers that appear in more than one chunk.
            return cvdIds.Chunk(2000).Select(x => GetAllAppLayersForCvdsBoundedList(session, x)).SelectMany(x => x).Distinct().ToList();
        }

        /// <summary>
        /// The app layers, actual or pending, of the CVDs the collections hold, each once.
        /// </summary>
        public IList<BaseImage> GetAllAppLayersForCollections(ISession session, IList<CollectionId> collectionIds)
        {
            // Collections that are null or have null Cvds are skipped, and the Pvd ids are
            // de-duplicated before chunking.
            List<long> cvdIds = collectionIds.Select(id => GetCollection(session, id))
                .Where(collection => collection != null && collection.Cvds != null)
                .SelectMany(collection => collection.Cvds)
                .Select(cvd => cvd.PvdId.Id)
                .Distinct()
                .ToList();
            // Queries each chunk of 2000 ids separately, then keeps each relation's Layer once
            // across all chunks.
            return cvdIds.Chunk(2000).SelectMany(ids => GetAppLayersRelationsForCvds(session, ids))
                .Select(relation => relation.Layer)
                .Distinct()
                .ToList();
        }

        private IList<BaseImageWithCvdCount> GetAllAppLayersForCvdsBoundedList(ISession session, IEnumerable<PvdId> cvdIds)
        {
            // The subquery selects the layer_id values that CvdBaseImageRelation links to the
            // given cvd ids, and ListDbAppLayers narrows those to non-obsolete App layers.
            var query = ListDbAppLayers(session)
                .Add(
                    Subqueries.PropertyIn(
                        "id",
                        DetachedCriteria.For<CvdBaseImageRelation>()
                            .SetProjection(Projections.Property("layer_id"))
                            .Add(
                                Restrictions.InG(
                                    "cvd_id",
                                    cvdIds.Select(x => x.Id).ToList()))));
            return query.List<BaseImageWithCvdCount>();
        }

        #endregion
    }
}
