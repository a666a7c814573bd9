/*
 * Holds session-based management operations: forcing container uploads, listing groups and newest
 * base image layers, managing tasks, deleting events, changing collection membership,
 * bulk-inserting audit events and loading CVDs with related data. Every public method works inside
 * the caller's ISession. Changes to loaded entities, such as upload counters, flags and obsolete
 * markers, are written when that session flushes, while the raw SQL paths run immediately.
 * Collection membership and audit events skip the ORM and send hand-built multi-row statements in
 * batches. Audit events reach InnerAddAuditEvents through RunLogicalInOperatorQuery in chunks of
 * 200.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Filter;
using NHibernate.Type;
using NHibernate.Transform;

namespace Ralsalia.Server.Common.Database
{
    public partial class ManagementStorageOperations : BaseStorageOperations, IManagementStorageOperations
    {
        /// <summary>
        /// Forces a container to upload its files
        /// from the Operative state
        /// </summary>
        public Container ForceUpload(ISession session, ContainerId containerId)
        {
            // If no container has this id, Get returns null and the dereference of container.Pvd
            // on the next line throws.
            var container = session.Get<Container>(containerId.Id);

            // The Pvd's earlier assignments are cancelled and its pending base image cleared
            // before the container's progress is reset, so the forced upload starts from a state
            // with nothing queued.
            commonStorageOperations.CancelAllPreviousAssignments(session, new List<Pvd> { container.Pvd });
            ClearPendingBaseImage(session, container.Pvd);
            
            // All upload counters and the overall progress go back to zero. OperationTime is
            // stamped in UTC so it is comparable with StartTime values set elsewhere in this
            // class.
            container.PendingState = PendingState.NotPending;
            container.OperationTime = DateTime.UtcNow;
            container.UploadTotalByteCount = 0;
            container.UploadTotalByteDone = 0;
            container.UploadTotalCount = 0;
            container.UploadTotalDone = 0;
            container.OperationProgress = 0;

            // The flag is OR-ed in, so any action flags already set on the Pvd are kept.
            container.Pvd.ActionFlags |= ActionFlags.FORCE_PVD_UPDATE;
            // The pending restore token is promoted to confirmed before it is cleared. Swapping
            // these two lines would copy null into ConfirmedRestoreToken.
            container.Pvd.ConfirmedRestoreToken = container.Pvd.PendingRestoreToken;
            container.Pvd.PendingRestoreToken = null;

            return container;
        }

        /// <summary>
        /// Forces a container to upload its files
        /// from the Assigned state by referencing its cvdId
        /// </summary>
        public Container ForceUploadPendingAssignment(ISession session, PvdId cvdId, ContainerId containerId)
        {
            // Unlike ForceUpload, the Pvd comes from its own id rather than from container.Pvd.
            // The container's PendingState and the restore tokens are left unchanged.
            var cvd = session.Get<Pvd>(cvdId.Id);
            var container = session.Get<Container>(containerId.Id);

            commonStorageOperations.CancelAllPreviousAssignments(session, new List<Pvd> { cvd });
            ClearPendingBaseImage(session, cvd);

            container.OperationTime = DateTime.UtcNow;
            container.UploadTotalByteCount = 0;
            container.UploadTotalByteDone = 0;
            container.UploadTotalCount = 0;
            container.UploadTotalDone = 0;
            container.OperationProgress = 0;

            cvd.ActionFlags |= ActionFlags.FORCE_PVD_UPDATE;

            return container;
        }

        public IQueryResult<DomainGroup> ListAllGroups(ISession session)
        {
            // Every DomainGroup row is loaded into memory, and AsQueryable wraps that list. Any
            // further querying on the result runs in memory, not in SQL.
            var criteria = session.CreateCriteria(typeof(DomainGroup));
            return new SimpleQueryResult<DomainGroup>(criteria.List<DomainGroup>().AsQueryable());
        }

        /// <summary>
        /// Return a list containing the highest version layers per each biid 
        /// Filters out previous versions that are out-dated
        /// </summary>
        public IList<BaseImage> ListHighestVersionLayersPerBiid(ISession session)
        {
            // The subquery collects the biid of every non-obsolete row. The outer query returns
            // all BaseImage rows, obsolete or not, whose biid has at least one non-obsolete row,
            // ordered by name.
            var allLayers = session
                .CreateCriteria(typeof(BaseImage))
                .Add(Subqueries.PropertyIn("biid",
                    DetachedCriteria.For<BaseImage>()
                        .SetProjection(Projections.GroupProperty("biid"))
                        .Add(Restrictions.Eq("obsolete", false))))
                .AddOrder(Order.Asc("name"))
                .List<BaseImage>();

            // Maps each BIID to the highest version seen. Example: rows for BIID 5 with versions
            // 1.0, 1.2 and 1.1 leave 1.2 in the map, because the < comparison replaces only
            // smaller values.
            IDictionary<int, ImageVersion> biIds = new Dictionary<int, ImageVersion>();
            foreach (var layer in allLayers)
            {
                if (biIds.Keys.Contains(layer.BIID) == false)
                {
                    biIds.Add(layer.BIID, layer.GetVersion());
                }
                else if (biIds[layer.BIID] < layer.GetVersion())
                {
                    // update highest version if needed
                    biIds[layer.BIID] = layer.GetVersion();
                }
            }

            // Keeps each layer whose version equals its BIID's maximum, in the name order of the
            // query. Two rows sharing that maximum are both returned. The obsolete flag is not
            // checked at this step.
            var highestVersionLayers = allLayers.Where(bi => biIds[bi.BIID] == bi.GetVersion()).ToList();
            return highestVersionLayers;
        }

        public Task CreateTask(ISession session, String entity, TaskName name, TaskStatusCode statusCode, String status, String user, Boolean obsolete, Int32 total)
        {
            // A new task always starts with Progress 0 and a UTC StartTime. The caller supplies
            // the status, the Total and whether the task begins obsolete.
            var task = new Task
                           {
                               Entity = entity,
                               Name = name,
                               StartTime = DateTime.UtcNow,
                               StatusCode = statusCode,
                               Status = status,
                               User = user,
                               Progress = 0,
                               Obsolete = obsolete,
                               Total = total,
                           };

            // Save makes the task persistent in the session, and the same instance is returned to
            // the caller.
            session.Save(task);

            return task;
        }

        public Boolean RemoveTask(ISession session, TaskId taskId)
        {
            // Conventional: Throw an exception when the task was not found.
            Task task = session.Get<Task>(taskId.Id);

            if (task == null)
            {
                throw new StorageException(ServerEventMajorCode.DATABASE_ERROR, ServerEventMinorCode.NO_TASK, taskId);
            }

            // Removal is a soft delete: the row stays and is only marked obsolete. The method
            // returns true whenever it does not throw.
            task.Obsolete = true;
            return true;
        }

        public void RemoveEvents(ISession session, IList<EventId> eventIds) {
            // The wrapper ids are unwrapped to raw longs and deleted in a single statement. The
            // list is not split, so every id goes into one IN list.
            RemoveEventsFromTable(session, eventIds.Select(idObj => idObj.Id).ToList());
        }

        public void RemoveEvents(ISession session, FilterExpression filters)
        {
            // An empty filter means every event is deleted, so the whole table is truncated
            // instead of rows being deleted one batch at a time.
            if (filters.IsEmpty())
            {
                session.CreateSQLQuery("TRUNCATE TABLE Event").ExecuteUpdate();
            }
            else
            {
                // The event criteria get the caller's filters applied through the query filter
                // manager, then are capped at 2000 rows per fetch.
                var criteria = commonStorageOperations.ListDbEvents(session);
                var queryFilterManager = filterObjectsCreator.CreateQueryFilterManager();

                queryFilterManager.ApplyFilters(session, criteria, filters);

                criteria.SetMaxResults(2000);
                var resultEvents = criteria.List();
                // Each pass deletes the rows just fetched and then runs the same criteria again.
                // Because the deleted rows no longer match, the next fetch returns the next ones.
                // Example: 4500 matching events are removed as 2000, 2000 and 500, and the fourth
                // fetch returns nothing, which ends the loop.
                while (resultEvents.Count > 0)
                {
                    List<long> eventIds = new List<long>();
                    foreach (var foundEvent in resultEvents)
                    {
                        eventIds.Add(((Entities.Event)foundEvent).EventId.Id);
                    }
                    RemoveEventsFromTable(session, eventIds);
                    resultEvents = criteria.List();
                }
            }
        }

        private static void RemoveEventsFromTable(ISession session, List<long> eventIds)
        {
            // SetParameterList expands :eventIds into one bound parameter per id.
            session
                .CreateSQLQuery("DELETE FROM Event WHERE id IN (:eventIds)")
                .SetParameterList("eventIds", eventIds)
                .ExecuteUpdate();
        }

        public void RemoveBaseImageVersion(BaseImage baseImage)
        {
            // The identifier is read before the rename. The image is renamed with the removed
            // postfix, keeps its description, and is then marked obsolete instead of being
            // deleted.
            var identifier = baseImage.GetImageIdentifier();
            UpdateBaseImageInfo(identifier, baseImage, baseImage.Name + ManagementStrings.GetRemovedNamePostfix(), baseImage.Description);
            baseImage.Obsolete = true;
        }

        public void AddTaskBiExtension(ISession session, BaseImage baseImage, Int32 taskId)
        {
            // Records a snapshot of the base image's BIID, version and name against the task, with
            // Status set to true.
            TaskBiExtension taskBiExtension = new TaskBiExtension()
            {
                TaskId = new TaskId(taskId),
                BIID = baseImage.BIID,
                MajorVersion = baseImage.MajorVersion,
                MinorVersion = baseImage.MinorVersion,
                Status = true,
                Name = baseImage.Name
            };

            session.Save(taskBiExtension);
        }

        #region Collection Methods

        public CollectionId AddCollection(ISession session,
			string name, 
			string description,
			FilterExpression expression)
        {
            // The filter expression is stored as a serialized string, not as an object graph.
            var collection = new Collection()
            {
                Name = name,
                Description = description,
                Filter = FilterExpressionSerializer.Serialize(expression)
            };

            session.Save(collection);
            // The id is read after Save, once NHibernate has assigned the identifier to the
            // entity.
            return collection.CollectionId;
        }
        
		public IList<Collection> ListCollectionsSortedByName(ISession session)
        {
			return session.CreateCriteria(typeof(Collection))
				.AddOrder(Order.Asc("name"))
				.List<Collection>();
		}

		public IList<CollectionWithCount> GetCollectionsWithCount(ISession session, IList<CollectionId> collectionIds)
        {
			// RunLogicalInOperatorQuery receives the typed ids and a selector that unwraps the
			// Int32 values. The lambda builds the IN restriction for whichever id group it is
			// handed. Name ordering applies within each query that the lambda runs.
			return RunLogicalInOperatorQuery<CollectionWithCount, Int32, CollectionId>(session, collectionIds, x => x.Id, (ids, s) =>
				session.CreateCriteria(typeof (CollectionWithCount))
					.Add(Restrictions.InG("id", ids))
					.AddOrder(Order.Asc("name"))
					.List<CollectionWithCount>()
				);
		}

		public IList<CollectionWithCvdCount> GetCollectionsWithCvdCount(ISession session, IList<CollectionId> collectionIds)
        {
			return RunLogicalInOperatorQuery<CollectionWithCvdCount, Int32, CollectionId>(session, collectionIds, x => x.Id, (ids, s) =>
				session.CreateCriteria(typeof(CollectionWithCvdCount))
					.Add(Restrictions.InG("id", ids))
					.AddOrder(Order.Asc("name"))
					.List<CollectionWithCvdCount>()
				);
		}

		/// <summary>
		/// Same pattern as GetCollectionsWithCount, but it loads plain Collection entities with no
		/// name ordering.
		/// </summary>
		public IList<Collection> GetCollections(ISession session, IList<CollectionId> collectionIds)
        {
			return RunLogicalInOperatorQuery<Collection, Int32, CollectionId>(session, collectionIds, x => x.Id, (ids, s) =>
				session.CreateCriteria(typeof(Collection))
					.Add(Restrictions.InG("id", ids))
					.List<Collection>()
				);
		}

		private static void AddCvdsToCollectionDirectSqlQuery(ISession session, Collection collection, IEnumerable<Pvd> pvds)
		{
			// Reads the collection's current members so that only ids not yet linked are inserted.
			IList<Int64> cvdsAlreadyInCollection = session.
				CreateSQLQuery(string.Format("SELECT [cvd_id] FROM [Collection_Cvd] WHERE [collection_id]={0}", collection.CollectionId.Id)).
				List<Int64>();

			Queue<Int64> cvdsToAdd = new Queue<long>(
				from cvd in pvds
				let cvdId = cvd.PvdId.Id
				where !cvdsAlreadyInCollection.Contains(cvdId)
				select cvdId);

			// The row cap per INSERT statement comes from configuration and defaults to 1000.
			Int32 SQLLimitNumberInsertRows =
				ConfigEnvironment.GetConfigNumericInt("sqlLimitNumberInsertRows", 1000);
		
			// An empty queue means no INSERT is issued at all. Each outer pass builds and runs one
			// multi-row INSERT.
			while (cvdsToAdd.Any()) {
				int counter = 0;
				string query = "INSERT INTO [Collection_Cvd] ([collection_id], [cvd_id]) VALUES ";
				bool firstFlag = false;
				// Because counter is pre-incremented, each statement holds at most one fewer row
				// than the limit. Example: with the default 1000, 2500 new ids are inserted as
				// 999, 999 and 502 rows. firstFlag puts a comma before every row except the first.
				while (cvdsToAdd.Any() && ++counter < SQLLimitNumberInsertRows) {
					if (firstFlag == true) {
						query += ", ";
					}

					Int64 cvdId = cvdsToAdd.Dequeue();

					// The collection id and the CVD id are numeric values written straight into
					// the SQL text.
					query += "(" + collection.CollectionId.Id + ", " + cvdId + ")";

					firstFlag = true;
				}

				session.CreateSQLQuery(query).ExecuteUpdate();
			}

		}

        public void AddCvdsToCollection(ISession session, Collection collection, IList<Pvd> pvds)
        {
            // Locking with LockMode.None reattaches a possibly detached collection to this session
            // without taking a database lock.
            session.Lock(collection, LockMode.None);
            AddCvdsToCollectionDirectSqlQuery(session, collection, pvds);
        }

		private static IList<PvdId> RemoveCvdFromCollectionDirectSqlQuery(ISession session, Collection collection, IList<Pvd> pvds, out IList<Pvd> missingPvds)
		{
			Int32 SQLLimitNumberInValues =
				ConfigEnvironment.GetConfigNumericInt("sqlLimitNumberInValues", 2000);

			// Current members are read first, so the method can report which requested CVDs were
			// never in the collection.
			IList<Int64> cvdsAlreadyInCollection = session.
				CreateSQLQuery(string.Format("SELECT [cvd_id] FROM [Collection_Cvd] WHERE [collection_id]={0}", collection.CollectionId.Id)).
				List<Int64>();

			// Every requested id is queued for deletion, including non-members, which simply match
			// no rows.
			Queue<Int64> cvdsToRemove = new Queue<Int64>(pvds.Select(cvd => cvd.PvdId.Id).ToList());
			missingPvds = pvds.Where(cvd => !cvdsAlreadyInCollection.Contains(cvd.PvdId.Id)).ToList();
			IList<Int64> cvdsFailedToBeRemoved = missingPvds.Select(cvd => cvd.PvdId.Id).ToList();

			// Builds DELETE statements limited to this collection. Because of the same
			// pre-increment as the insert path, each IN list holds at most one fewer id than the
			// limit, which is 1999 with the default of 2000.
			while (cvdsToRemove.Any()) {
				int	 counter = 0;
				string query = @"DELETE FROM [Collection_Cvd] WHERE ([collection_id] = " + collection.CollectionId.Id + @") AND ([cvd_id] in (";
				bool firstFlag = false;
				while (cvdsToRemove.Any() && ++counter < SQLLimitNumberInValues) {
					if (firstFlag == true) {
						query += ", ";
					}

					Int64 cvdId = cvdsToRemove.Dequeue();
					query += cvdId;

					firstFlag = true;
				}
				query += "))";
				session.CreateSQLQuery(query).ExecuteUpdate();
			}

			// Returns the ids of the requested CVDs that were members. Example: for A, B and C
			// where only A and C belong, missingPvds is [B] and the result is [A, C].
			return pvds.Where(cvd => !cvdsFailedToBeRemoved.Contains(cvd.PvdId.Id)).Select(cvd => cvd.PvdId).ToList();
		}
		
		/// <summary>
        /// Remove CVDs from the PVD -> Collection mapping in DB.
        /// </summary>
		public IList<PvdId> RemoveCvdFromCollection(ISession session, Collection collection, IList<Pvd> pvds, out IList<Pvd> missingPvds)
		{
			// Reattaches the collection without a database lock before the raw SQL runs, as
			// AddCvdsToCollection does.
			session.Lock(collection, LockMode.None);
			return RemoveCvdFromCollectionDirectSqlQuery(session, collection, pvds, out missingPvds);
		}

        public void RemoveCollection(ISession session, Collection collection)
        {
			session.Delete(collection);
        }

        public IList<CollectionWithCvdCount> ListCollections(ISession session, PvdId pvdId)
        {
            // Returns null when the Pvd does not exist, which is distinct from an empty list when
            // it belongs to no collection.
            IList<CollectionWithCvdCount> result = new List<CollectionWithCvdCount>();

            Pvd pvd = session.Get<Pvd>(pvdId.Id);
            
            if (pvd == null)
            {
                return null;
            }
                           
            // Loads every collection and checks membership in memory through each one's Cvds set.
            // CvdCount is the full member count of each matching collection.
            var collections = session.CreateCriteria(typeof(Collection)).List<Collection>();
            foreach (Collection collection in collections)
            {
                if (collection.Cvds.Contains(pvd))
                {
                    CollectionWithCvdCount newCollectionResult = new CollectionWithCvdCount()
                    {
                        CollectionId = collection.CollectionId,
                        Name = collection.Name,
                        Description = collection.Description,
                        CvdCount = collection.Cvds.Count
                    };

                    result.Add(newCollectionResult);
                }
            }
            return result;
        }

        #endregion

        #region AuditEvents


        public void AddAuditEvents(ISession session, IList<AuditEvent> events) {
            // Events go to InnerAddAuditEvents in chunks of 200. The identity selector passes the
            // events through unchanged, and the lambda swaps the argument order to match
            // InnerAddAuditEvents(session, events).
            RunLogicalInOperatorQuery<AuditEvent, AuditEvent, AuditEvent>(session, events, x => x, (y, x) => InnerAddAuditEvents(x, y), 200);
        }

        /// <summary>
        /// Despite its name, it marks the optional id columns that are needed: a column is needed
        /// when any event in the batch has a value for it. The time, userName, operation and
        /// details columns are always included.
        /// </summary>
        private static AuditEventRequiredColumns DetectUnneededColumns(IEnumerable<AuditEvent> events) {
            AuditEventRequiredColumns result = new AuditEventRequiredColumns();
            foreach (AuditEvent auditEvent in events) {
                result.ContainerIdNeeded |= auditEvent.ContainerId != null;
                result.BaseImageIdNeeded |= auditEvent.BaseImageId != null;
                result.CvdIdNeeded |= auditEvent.CvdId != null;
                result.PolicyIdNeeded |= auditEvent.PolicyId != null;
                result.BiRulesIdNeeded |= auditEvent.BiRulesId != null;
                result.TaskIdNeeded |= auditEvent.TaskId != null;
            }
            return result;

        }

        /// <summary>
        /// One routine builds both the column list and each placeholder row, so both use the same
        /// column order and stay aligned. Example: with only CvdId needed, and prepend ":" and
        /// append "3", it yields "(:cvdId3, :time3, :userName3, :operation3, :details3)".
        /// </summary>
        private static string BuildAuditEventSqlRow(AuditEventRequiredColumns requiredColumns, string header, string footer, string prepend, string append) {
            StringBuilder result = new StringBuilder();
            result.Append(header);
            result.Append("(");
            if (requiredColumns.ContainerIdNeeded) {
                result.Append(prepend).Append("containerId").Append(append).Append(", ");
            }
            if (requiredColumns.BaseImageIdNeeded) {
                result.Append(prepend).Append("baseImageId").Append(append).Append(", ");
            }
            if (requiredColumns.CvdIdNeeded) {
                result.Append(prepend).Append("cvdId").Append(append).Append(", ");
            }
            if (requiredColumns.PolicyIdNeeded) {
                result.Append(prepend).Append("policyId").Append(append).Append(", ");
            }
            if (requiredColumns.BiRulesIdNeeded) {
                result.Append(prepend).Append("biRulesId").Append(append).Append(", ");
            }
            result.Append(prepend).Append("time").Append(append).Append(", ");
            result.Append(prepend).Append("userName").Append(append).Append(", ");
            result.Append(prepend).Append("operation").Append(append).Append(", ");
            if (requiredColumns.TaskIdNeeded) {
                result.Append(prepend).Append("taskId").Append(append).Append(", ");
            }
            result.Append(prepend).Append("details").Append(append);
            result.Append(")");
            result.Append(footer);
            return result.ToString();
        }

        private static string BuildVariablesRow(AuditEventRequiredColumns requiredColumns, int i) {
            return BuildAuditEventSqlRow(requiredColumns, string.Empty, string.Empty, ":", i.ToString() );
        }
        private static string BuildSqlInsertQuery(AuditEventRequiredColumns requiredColumns)
        {
            // With empty prepend and append, the header becomes "INSERT INTO AuditEvent
            // (…columns…) VALUES ", and the placeholder rows are appended after it.
            return BuildAuditEventSqlRow(requiredColumns, "INSERT INTO AuditEvent ", " VALUES ", string.Empty, string.Empty );
        }

		private static IList<AuditEvent> InnerAddAuditEvents(ISession session, ICollection<AuditEvent> events)
        {
            AuditEventRequiredColumns requiredColumns = DetectUnneededColumns(events);
            // Each event gets its own placeholder row. The row index is appended to every
            // parameter name so that events in the same statement do not collide.
            string[] auditRows = new string[events.Count];
            int i = 0;
            for (; i < events.Count; i++) {                
                auditRows[i] = BuildVariablesRow(requiredColumns, i);
            }
            

			// Example: two events give "INSERT INTO AuditEvent (time, userName, operation,
			// details) VALUES (:time0, :userName0, :operation0, :details0),(:time1, :userName1,
			// :operation1, :details1)".
			string query = BuildSqlInsertQuery(requiredColumns) + string.Join(",", auditRows);

			ISQLQuery criteria = session.CreateSQLQuery(query);

            // The index is reset so that the i-th enumerated event is bound to the placeholders of
            // row i.
            i = 0;
            foreach (AuditEvent auditEvent in events) {
                // When the column is in the statement but this event has no value, a typed null is
                // bound, because every placeholder in the query must be bound. When the column is
                // absent, no placeholder exists and nothing is bound.
                if (auditEvent.ContainerId.HasValue) {
                    criteria.SetInt64("containerId" + i, auditEvent.ContainerId.Value);
                } else if (requiredColumns.ContainerIdNeeded) {
                    criteria.SetParameter("containerId" + i, null, NHibernateUtil.Int64);
                }

                if (auditEvent.BaseImageId.HasValue) {
                    criteria.SetInt32("baseImageId" + i, auditEvent.BaseImageId.Value);
                } else if (requiredColumns.BaseImageIdNeeded) {
                    criteria.SetParameter("baseImageId" + i, null, NHibernateUtil.Int32);
                }

                if (auditEvent.CvdId.HasValue) {
                    criteria.SetInt64("cvdId" + i, auditEvent.CvdId.Value);
                } else if (requiredColumns.CvdIdNeeded) {
                    criteria.SetParameter("cvdId" + i, null, NHibernateUtil.Int64);
                }

                if (auditEvent.PolicyId.HasValue) {
                    criteria.SetInt32("policyId" + i, auditEvent.PolicyId.Value);
                } else if (requiredColumns.PolicyIdNeeded) {
                    criteria.SetParameter("policyId" + i, null, NHibernateUtil.Int32);
                }

                if (auditEvent.BiRulesId.HasValue) {
                    criteria.SetInt32("biRulesId" + i, auditEvent.BiRulesId.Value);
                } else if (requiredColumns.BiRulesIdNeeded) {
                    criteria.SetParameter("biRulesId" + i, null, NHibernateUtil.Int32);
                }

                if (auditEvent.TaskId.HasValue) {
                    criteria.SetInt32("taskId" + i, auditEvent.TaskId.Value);
                } else if (requiredColumns.TaskIdNeeded) {
                    criteria.SetParameter("taskId" + i, null, NHibernateUtil.Int32);
                }

                criteria.SetDateTime("time" + i, auditEvent.Time);
                criteria.SetString("userName" + i, auditEvent.Username);
                criteria.SetInt64("operation" + i, auditEvent.Operation.Id);
                // Details is bound as a StringClob so that long text is not limited to a short
                // string parameter.
                criteria.SetParameter("details" + i, auditEvent.Details, NHibernateUtil.StringClob);

                i++;
            }

            // One statement inserts the whole chunk of events.
            criteria.ExecuteUpdate();
            //Return an empty list to make it compatible with RunLogicalInOperatorQuery

            return new List<AuditEvent>();
        }
        #endregion

        public String GetEventException(ISession session, EventId eventId)
        {
            // Returns null when no event has this id, and the stored exception description
            // otherwise.
            var eventRow = session.Get<Entities.Event>(eventId.Id);
            if (eventRow == null)
            {
                return null;
            }
            return eventRow.ExceptionDescription; 
        }

        #region Cvd Methods

        /// <summary>
        /// Get the cvd objects for the given ids and include
        /// their containers and volumes.
        /// </summary>
        public IList<Pvd> GetCvdsWithContainersAndVolumes(ISession session, IList<PvdId> pvdIds)
        {
            // Requests containers and volumes only. The other include options keep their defaults
            // in CvdsQueryParams.
            var getCvdsParams = new CvdsQueryParams(session, pvdIds)
                                    {
                                        IncludeCvdContainers = true,
                                        IncludeVolume = true
                                    };

            return GetCvds(getCvdsParams);
        }



        /// <summary>
        /// Get the cvd objects for the given ids and include their containers,
        /// volumes, container objects and policy.
        /// </summary>
        public IList<Pvd> GetCvdsWithContainersAndVolumesAndObjects(ISession session, IList<PvdId> pvdIds)
        {
            // Also requests container objects and the policy, which gives a larger load than
            // GetCvdsWithContainersAndVolumes.
            var getCvdsParams = new CvdsQueryParams(session, pvdIds)
            {
                IncludeCvdContainers = true,
                IncludeVolume = true,
                IncludeContainerObjects = true,
                IncludePolicy = true
            };

            return GetCvds(getCvdsParams);
        }

        #endregion

    }
}
