/*
 * Builds NHibernate queries and applies data changes for base images, data transactions, events,
 * alarms, containers, CVDs, a server message queue, user tasks and work-queue tasks. Every method
 * works on an ISession passed in by the caller. Most changes are made by setting properties on
 * entities loaded through that session, so they reach the database only when the caller's session
 * flushes; the caller owns the transaction and the flush. The List* methods return ICriteria that
 * have not been run, so callers can add restrictions, paging or projections before executing them.
 * Lookups by many ids go through RunLogicalInOperatorQuery with a key selector and a per-list
 * query function.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Resources;

namespace Ralsalia.Server.Common.Database
{
    public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
    {
        /// <summary>
        /// Applies no obsolete filter, so obsolete base images are returned along with the rest.
        /// </summary>
        public ICriteria ListDbBisIncludeObsolete(ISession session)
        {
            return session.CreateCriteria(typeof(BaseImage));
        }

        /// <summary>
        /// The other ListDbDataTransaction overloads build on this one, each adding equality
        /// restrictions to the criteria returned by the next simpler overload.
        /// </summary>
        public ICriteria ListDbDataTransaction(ISession session, PvdId pvdId)
        {
            // Compares against the raw Id of the PvdId wrapper, because the mapped "pvdId"
            // property holds the plain value.
            return session.CreateCriteria(typeof(DataTransaction))
                .Add(Restrictions.Eq("pvdId", pvdId.Id));
        }

        public ICriteria ListDbDataTransaction(ISession session, PvdId pvdId, TransactionType type)
        {
            // The enum is cast to int, so the stored trnType column must hold the enum's numeric
            // value.
            return ListDbDataTransaction(session, pvdId).Add(Restrictions.Eq("trnType", (int)type));
        }

        public ICriteria ListDbDataTransaction(ISession session, PvdId pvdId, TransactionType type, string pvdName, 
            BaseImage baseImage)
        {
            ICriteria criteria = ListDbDataTransaction(session, pvdId, type);

            // A null pvdName becomes an IS NULL test because an equality test against null would
            // match no rows; this way a null argument finds transactions with no name.
            criteria.Add(pvdName == null
                ? Restrictions.IsNull("pvdName") 
                : Restrictions.Eq("pvdName", pvdName));

            // Same null handling for the base image: null finds transactions with no base image,
            // otherwise the match is on the image's ID.
            criteria.Add(baseImage == null
                ? Restrictions.IsNull("baseImage")
                : Restrictions.Eq("baseImageId", baseImage.ID));

            return criteria;
        }

        public ICriteria ListDbDataTransaction(ISession session, PvdId pvdId, TransactionType type, string pvdName, 
            BaseImage baseImage, int majorVersion, int minorVersion)
        {
            // Version numbers are matched exactly; there is no range check, so major 2 minor 0
            // finds only version 2.0 rows.
            return ListDbDataTransaction(session, pvdId, type, pvdName, baseImage)
                .Add(Restrictions.Eq("majorVersion", majorVersion))
                .Add(Restrictions.Eq("minorVersion", minorVersion));
        }

		public ICriteria ListDbEvents(ISession session)
		{
            // Left outer joins keep events that have no short or long description, and the aliases
            // let callers filter or sort on description fields. ImageScanned events are always
            // excluded.
            return session.CreateCriteria(typeof(Event))
                .CreateAlias("shortDescription", "shortDescription", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .CreateAlias("longDescription", "longDescription", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .Add(Restrictions.Not(Restrictions.Eq("eventType", (byte)EventType.ImageScanned)));
		}

        public ICriteria ListOpenAlarms(ISession session)
        {
            // An alarm counts as open while closeTime is null; CloseAlarms sets it.
            return session.CreateCriteria(typeof(Alarm)).Add(Restrictions.IsNull("closeTime"));
        }

        public ICriteria ListDbAlarms(ISession session)
        {
            return session.CreateCriteria(typeof(Alarm));
        }


        public ICriteria ListDbContainers(ISession session, ContainerType containerType)
        {
            // Every branch starts from FilteredContainersList with false and adds its own
            // restrictions.
            ICriteria criteria = FilteredContainersList(session, false);

            switch (containerType)
            {
                // Valid excludes both pending states and rejected containers; other pending states
                // are still included.
                case ContainerType.Valid:
                    return criteria
                        .Add(Restrictions.Not(Restrictions.Or(
                                 Restrictions.Eq("pendingState", PendingState.PendingActivation), 
                                 Restrictions.Eq("pendingState", PendingState.PendingResolution))))
					    .Add(Restrictions.Eq("rejected", false));

                // Assigned means a pvd is set and the container is not rejected.
                case ContainerType.Assigned:                	
                    return criteria
                        .Add(Restrictions.IsNotNull("pvd"))
					    .Add(Restrictions.Eq("rejected", false));

                // Pending excludes only PendingResolution, so containers in PendingActivation or
                // with no pending state still match.
                case ContainerType.Pending:                	
                    return criteria
                        .Add(Restrictions.Not(Restrictions.Eq("pendingState", PendingState.PendingResolution)))
					    .Add(Restrictions.Eq("rejected", false));

                // Rejected applies no pending-state or pvd filter.
                case ContainerType.Rejected:
                    return criteria
					    .Add(Restrictions.Eq("rejected", true));

                // Any other enum value logs an error and returns null, so callers must check for
                // null before using the criteria.
                default:
                    logger.ErrorFormat("Invalid Container type.", "containerType");
                    return null;
            }            
        }

        /// <summary>
        /// Soft-deletes a container: the row stays but is flagged obsolete, detached from its pvd,
        /// and cleared of in-progress and pending-action flags. Its subnet info rows, by contrast,
        /// are deleted outright.
        /// </summary>
        private void MarkDeviceAsObsolete(ISession session, Container device)
        {
            device.Obsolete = true;
            device.OperationInProgress = false;
	        device.Pvd = null;
            device.PendingServerAction = false;

            // The AD group update is keyed by container id with an empty string as the value.
            UpdateAdGroups(session, device.ContainerId, String.Empty);

            foreach (var subnetInfo in device.SubnetInfos)
            {
                session.Delete(subnetInfo);
            }
        }

        /// <summary>
        /// A missing container is ignored silently; RemoveCvd, by contrast, throws.
        /// </summary>
        public void RemoveDevice(ISession session, ContainerId containerId)
        {            
            var container = GetContainer(session, containerId);
            if (container == null) return;
            
            MarkDeviceAsObsolete(session, container);
        }


        public void RemoveDevices(ISession session, PvdId cvdId)
        {
            foreach (var container in ListContainers(session, cvdId, true))
            {
                MarkDeviceAsObsolete(session, container);
            }
        }

        /// <summary>
        /// Saves a single Message entity through the session and returns the ID that Save assigns.
        /// Use EnqueueMessages when many rows are needed, which inserts them in one statement
        /// instead.
        /// </summary>
        public long EnqueueMessage(ISession session, MessageQueue.MessageType messageType, int destinationServerId, string data)
        {
            var message = new MessageQueue.Message
                              {
                                  Destination = destinationServerId,
                                  MessageType = messageType,
                                  SerializedData = data
                              };

            session.Save(message);
            return message.ID;
        }

        public long EnqueueMessage(ISession session, Message msg)
        {
            // Only the type, destination and serialized data are copied into a new entity; the
            // passed message object itself is not saved.
            return EnqueueMessage(session, msg.MessageType, msg.Destination, msg.SerializedData);
        }

        public void EnqueueMessages(ISession session, IList<Message> messages)
        {
            Func<IList<Message>, ISession, IList<AuditEvent>> bundle = (subset, s) => InnerEnqueueMessages(s, subset);
            Func<Message, Message> select = x => x;
            // Messages are passed through unchanged as their own keys, and each list handed over
            // is inserted by InnerEnqueueMessages.
            RunLogicalInOperatorQuery<AuditEvent, Message, Message>(session, messages, select, bundle, 200); 
        }

        /// <summary>
        /// Resets the CVD's version to ImageVersion.DefaultVersion, zeroes byte and file counts,
        /// clears upload and scan times and empties the action flags. The changed entity is
        /// returned and is written on the next flush.
        /// </summary>
        public Pvd ResetReferenceCvd(ISession session, PvdId cvdId)
        {
            Pvd cvd = GetCvd(session, cvdId);

            // cvd details
            cvd.MachineVersionMajor = ImageVersion.DefaultVersion.Major;
            cvd.MachineVersionMinor = ImageVersion.DefaultVersion.Minor;
            cvd.PvdByteCount = 0;
            cvd.PvdEfsByteCount = 0;
            cvd.PvdEfsFileCount = 0;
            cvd.PvdFileCount = 0;
            cvd.LastUploadTime = null;
            cvd.LastScanTime = null;
            cvd.LastScanTryTime = null;
            cvd.ActionFlags = ActionFlags.Empty;
            
            return cvd;
        }
        
        /// <summary>
        /// Copies size, drive letters, security products and volume from a CVD onto a base image
        /// layer, and adds machine details when the CVD's container can be loaded.
        /// </summary>
        public void CopyReferenceCvdDetailsToLayer(ISession session, PvdId cvdId, ImageIdentifier biIdentifier, bool obsolete)
        {
            // cvd and container details
            Pvd cvd = GetCvdWithContainer(session, cvdId, true);
            BaseImage layer = GetBaseImageByBiIdentifier(session, biIdentifier, true);

            // If either the CVD or the layer is not found, nothing changes and no error is raised.
            if (cvd == null || layer == null) return;

            layer.ByteCount = cvd.PvdByteCount;
            layer.FileCount = cvd.PvdFileCount;
            layer.BiDriveLetters = cvd.PvdDriveLetters;

            // The container is reloaded with its objects so that Characteristics and its
            // validation data are available below.
            Container container = GetContainerWithObjects(session, cvd.Container.ContainerId);

            if (container != null)
            {
                layer.Vendor = container.MachineVendorName;
                layer.OsVersion = container.OSVersion;
                layer.OSLicenseType = container.OSLicenseType;
                layer.Laptop = container.Laptop;

                // BcdReady is written only when both validation data and the migration status
                // exist; otherwise the layer keeps its earlier value.
                if (container.Characteristics.ValidationData != null &&
                    container.Characteristics.ValidationData.ReadyForMigrationStatus != null)
                {
                    layer.BcdReady = container.Characteristics.ValidationData.ReadyForMigrationStatus.BcdReady
                                         ? (int)BcdReady.Ready
                                         : (int)BcdReady.NotReady;
                }
            }

            layer.SecurityProducts = cvd.SecurityProducts;
            // The CVD's volume is added to the layer's existing volumes, not substituted for them,
            // so repeated calls add it again.
            layer.Volumes.Add(cvd.Volume);
            layer.Obsolete = obsolete;
        }

        /// <summary>
        /// Writes many messages with one SQL INSERT that has one VALUES tuple per message. This
        /// skips the NHibernate entity layer, so no Message entities are created in the session and
        /// no IDs come back.
        /// </summary>
        private static IList<AuditEvent> InnerEnqueueMessages(ISession session, IList<Message> messages)
        {
            string[] list = new string[messages.Count];

            // Parameter names get the row index as a suffix so they stay unique; for two messages
            // this gives
            // (:messageType0,:destination0,:serializedData0),(:messageType1,:destination1,:serializedData1).
            for (int f = 0; f < messages.Count; f++)
            {
                var columnValuesBilder = new StringBuilder();

                columnValuesBilder.Append("(")
                                  .Append(":messageType").Append(f).Append(",")
                                  .Append(":destination").Append(f).Append(",")
                                  .Append(":serializedData").Append(f)
                                  .Append(")");
     
                list[f] = columnValuesBilder.ToString();
            }

            ISQLQuery query = session.CreateSQLQuery("INSERT INTO MessageQueue (messageType, destination, serializedData) " +
                                                     "VALUES " + string.Join(",", list));

            // Values are bound using the same index suffixes as the placeholders built above, so
            // the two loops must number rows the same way.
            for (int i = 0; i < messages.Count; i++)
            {
                query.SetInt32("messageType" + i, (int) messages[i].MessageType);
                query.SetInt32("destination" + i, messages[i].Destination);
                query.SetString("serializedData" + i, messages[i].SerializedData);
            }

            query.ExecuteUpdate();
            // The returned list is always empty; it only fits the result type that
            // RunLogicalInOperatorQuery expects.
            return new List<AuditEvent>();
        }


        public void DeleteMessage(ISession session, long id)
        {
            var msg = session.Get<MessageQueue.Message>(id);
            session.Delete(msg);
        }

        /// <summary>
        /// An empty exclusion list means messages of every type are candidates.
        /// </summary>
        public MessageQueue.Message GetMessage(ISession session, int destinationServerId)
        {
            return GetMessage(session, destinationServerId, new List<MessageQueue.MessageType>());
        }


        public MessageQueue.Message GetMessage(ISession session, int destinationServerId, IEnumerable<MessageQueue.MessageType> notOfType)
        {
            // SetMaxResults(1) keeps UniqueResult from failing when several messages match. No
            // ordering is set, so which one comes back is up to the database, and null is returned
            // when none match.
            var c = session.CreateCriteria(typeof(MessageQueue.Message))
                .Add(Restrictions.Eq("destination", destinationServerId))
                .Add(Restrictions.Not(Restrictions.InG("messageType", notOfType.Select(x => (byte)x).ToList())))
                .SetMaxResults(1);

            return c.UniqueResult<MessageQueue.Message>();
        }

        public bool BaseImageExists(ISession session, ImageIdentifier biIdentifier)
        {
            // The false flag is passed where CopyReferenceCvdDetailsToLayer passes true, so the
            // two lookups can differ in which layers they find.
            BaseImage layer = GetBaseImageByBiIdentifier(session, biIdentifier, false);
            return layer != null;
        }

        public void RemoveCvdFromCollections(ISession session, Pvd pvd)
        {
            // Loads every Collection to unlink one CVD, so the cost grows with the total number of
            // collections.
            var collections = session.CreateCriteria(typeof (Collection)).List<Collection>();
            foreach (var collection in collections)
            {
                collection.Cvds.Remove(pvd);
            }
        }

        /// <summary>
        /// Unlinks a CVD from containers, collections, users, its volume and its assignments; the
        /// pvd row itself is not deleted here.
        /// </summary>
        public void RemoveCvd(ISession session, PvdId pvdId)
        {
            var pvd = GetCvd(session, pvdId, true);

            // Unlike RemoveDevice, a missing CVD is an error.
            if (pvd == null)
                throw new StorageException(ServerEventMajorCode.DATABASE_ERROR,
                                           ServerEventMinorCode.NO_CVD,
                                           pvdId);
            
            var criteria = session.CreateCriteria(typeof(Container)).Add(Restrictions.Eq("pvd",pvd));
            foreach (Container container in criteria.List())
            {
                // Each detached container gets a fresh UTC operation time and is explicitly passed
                // to Update.
                container.OperationTime = DateTime.UtcNow;
                container.Pvd = null;
                session.Update(container);
            }

            RemoveCvdFromCollections(session, pvd);
            ClearCvdUsers(session, pvd);
            pvd.Volume = null;
            HandleAssignmentsOnRemoveCvd(session, pvd);
        }

        /// <summary>
        /// Assignments not yet in a final status are cancelled and their task progress is
        /// recalculated; after that, every assignment is flagged obsolete, final or not.
        /// </summary>
        private static void HandleAssignmentsOnRemoveCvd(ISession session, Pvd pvd)
        {
            if (pvd.Assignments == null) return;

            foreach (Assignment assignment in pvd.Assignments)
            {
                if (!assignment.IsFinalStatus)
                {
                    assignment.Status = (int)AssignmentStatus.Cancelled;
                    UpdateAssignmentTaskProgress(session, assignment);
                }

                if (!assignment.Obsolete)
                {
                    assignment.Obsolete = true;
                }
            }
        }
       
        /// <summary>
        /// Soft-deletes a base image by flagging it obsolete and appending the removed-name
        /// postfix. A missing image throws, and calling this twice appends the postfix twice.
        /// </summary>
        public void RemoveBaseImageFromMissingVolume(ISession session, int biId)
        {
            BaseImage baseImage = GetBaseImage(session, biId);
         
            if (baseImage == null)
            {
                throw new StorageException(ServerEventMajorCode.DATABASE_ERROR,
                                           ServerEventMinorCode.NO_CVD,
                                           biId);
            }
  
            baseImage.Obsolete = true;
            baseImage.Name += ManagementStrings.GetRemovedNamePostfix();
        }

        public BiRulesDetails GetBiRulesDetails(ISession session,  BIRulesId biRulesId, bool includeObsolete)
        {
            // Reads a list and takes the first entry rather than calling UniqueResult, so this
            // returns null when nothing matches, including when the only match is obsolete and
            // includeObsolete is false.
            ICriteria criteria = session.CreateCriteria(typeof(BiRulesDetails))
                .Add(Restrictions.Eq("id", biRulesId.Id));

            if (!includeObsolete)
            {
                criteria.Add(Restrictions.Eq("obsolete", false));
            }
            var result = criteria.List<BiRulesDetails>();
            return result.Count == 0 ? null : result[0];
        }

        public IList<BiRulesDetails> GetBiRulesDetails(ISession session, IEnumerable<BIRulesId> biRulesIds, bool includeObsolete)
        {
            Func<BIRulesId, int> selector = x => (x).Id;
            // The obsolete filter is added inside the per-list function, so it applies to every id
            // list that RunLogicalInOperatorQuery passes in.
            Func<IList<int>, ISession, IList<BiRulesDetails>> finalFunc = (ids, s) =>
            {
                ICriteria criteria = s.CreateCriteria(typeof(BiRulesDetails));

                if (!includeObsolete)
                {
                    criteria.Add(Restrictions.Eq("obsolete", false));
                }

                return criteria
                    .Add(Restrictions.InG("id", ids))
                    .List<BiRulesDetails>();
            };

            return RunLogicalInOperatorQuery(session, biRulesIds, selector, finalFunc);
        }

        public DomainGroup GetGroup(ISession session, GroupId groupId)
        {
            return session.Get<DomainGroup>(groupId.Id);
        }

        public Ralsalia.Common.SerializedObjects.Task GetUserTask(ISession session, TaskId taskId)
        {
            return session.Get<Ralsalia.Common.SerializedObjects.Task>(taskId.Id);
        }

		public IList<Ralsalia.Common.SerializedObjects.Task> GetUserTasks(ISession session, IEnumerable<TaskId> taskIds, bool includeObsolete)
		{
			Func<TaskId, int> selector = x => x.Id;
			// Same pattern as the batched GetBiRulesDetails, applied to user tasks keyed by
			// TaskId.Id.
			Func<IList<int>, ISession, IList<Ralsalia.Common.SerializedObjects.Task>> finalFunc = (ids, s) =>
			{
			    ICriteria criteria = s.CreateCriteria(typeof(Ralsalia.Common.SerializedObjects.Task));

                if (!includeObsolete)
                {
                    criteria.Add(Restrictions.Eq("obsolete", false));
                }

                return criteria
                    .Add(Restrictions.InG("id", ids))
                    .List<Ralsalia.Common.SerializedObjects.Task>();
			};
			
			return RunLogicalInOperatorQuery(session, taskIds, selector, finalFunc);
		}

        /// <summary>
        /// Returns only the id column of every work-queue row, with no type or state filter.
        /// </summary>
        public IList<long> GetActiveWorkTasks(ISession session)
        {
            var c = session.CreateCriteria(typeof(WorkQueueEntity));
            c.SetProjection(Projections.Property("id"));
            return c.List<long>();
        }

        private static IList<WorkQueueEntity> GetTasks(ISession session, ICollection<short> taskTypes, ICollection<long> ids)
        {
            // Finds work-queue entries whose type is in taskTypes and that are linked, through the
            // Pvds collection, to one of the given pvd ids.
            var c = session.CreateCriteria(typeof(WorkQueueEntity))
                .Add(Restrictions.InG("type", taskTypes))
                .CreateCriteria("Pvds", "Pvds", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .Add(Restrictions.InG("Pvds.id", ids));

            return c.List<WorkQueueEntity>();
        }

        /// <summary>
        /// Wraps the single id in an array and uses the PvdId overload.
        /// </summary>
        public IList<WorkQueueEntity> GetTasksForCvd(ISession session, PvdId pvdId, params WorkTasks[] types)
        {
            return GetTasksForCvds(session, new[] { pvdId }, types);
        }

        /// <summary>
        /// Key each entity by its PvdId value so the id lists match the Pvds.id restriction in
        /// GetTasks.
        /// </summary>
        public IList<WorkQueueEntity> GetTasksForCvds(ISession session, IEnumerable<Pvd> pvds, params WorkTasks[] types)
        {
            // Calc the enum->int only once.
            var taskTypes = new short[types.Length];
            for (int i = 0; i < types.Length; i++)
                taskTypes[i] = (short) types[i];

            Func<Pvd, long> selector = x => x.PvdId.Id;
            Func<IList<long>, ISession, IList<WorkQueueEntity>> finalFunc = (ids, s) => GetTasks(session, taskTypes, ids);

            return RunLogicalInOperatorQuery(session, pvds, selector, finalFunc);
        }

        public IList<WorkQueueEntity> GetTasksForCvds(ISession session, IEnumerable<PvdId> pvdIds, params WorkTasks[] types)
        {
            // Calc the enum->int only once.
            var taskTypes = new short[types.Length];
            for (int i = 0; i < types.Length; i++)
                taskTypes[i] = (short)types[i];
            
            Func<PvdId, long> selector = x => x.Id;
            Func<IList<long>, ISession, IList<WorkQueueEntity>> finalFunc = (ids, s) => GetTasks(session, taskTypes, ids);
            
            return RunLogicalInOperatorQuery(session, pvdIds, selector, finalFunc);
        }

        /// <summary>
        /// A null task id or an unknown task is ignored. Passing null clears the link to the work
        /// queue.
        /// </summary>
        public void UpdateTaskWorkQueueId(ISession session, TaskId taskId, long? workQueueId)
        {
            if (taskId == null) return;
            var task = GetUserTask(session, taskId);
            if (task == null) return;
            task.WorkQueueId = workQueueId;
        }

        /// <summary>
        /// Stamps the end time in UTC and also clears the work-queue link, so an ended task no
        /// longer points at a queue entry.
        /// </summary>
        public void UpdateTaskEndTime(ISession session, TaskId taskId)
        {
            if (taskId == null) return;
            var task = GetUserTask(session, taskId);
            if (task == null) return;
			logger.TraceFormat("Task before end time update {0}", task);
            task.EndTime = DateTime.UtcNow;
            task.WorkQueueId = null;
        }

        /// <summary>
        /// A Running update is always applied. Any other status is applied only while the task is
        /// not Paused. So a Paused task cannot be moved to, say, Completed until it is first set
        /// back to Running.
        /// </summary>
        public void UpdateTaskStatus(ISession session, TaskId taskId, TaskStatusCode statusCode, string status, int progress)
        {
            // The arguments and a full stack trace are logged at trace level on every call, before
            // the null checks.
            logger.Trace(string.Format("*** UpdateTaskStatus(session = {0}, taskId = {1}, statusCode = {2}, status = {3}, progress = {4})",
                    session, taskId, statusCode, status, progress));
            logger.Trace(new StackTrace().ToString());

            if (taskId == null) return;
            var task = GetUserTask(session, taskId);
            if (task == null) return;

            if ((statusCode == TaskStatusCode.Running) ||
                task.StatusCode != TaskStatusCode.Paused)
            {
                // The new code is the result of ChangeStatus called on the current code, not
                // statusCode itself. Text and progress are replaced together with it.
                task.StatusCode = task.StatusCode.ChangeStatus(statusCode);
                task.Status = status;
                task.Progress = progress;
            }
        }

        /// <summary>
        /// Only the status code and its localized text change; progress keeps its last value. After
        /// this, UpdateTaskStatus ignores every update except Running.
        /// </summary>
        public void PauseTask(ISession session, TaskId taskId)
        {
            if (taskId == null) return;
            var task = GetUserTask(session, taskId);
            if (task == null) return;
            
            task.StatusCode = task.StatusCode.ChangeStatus(TaskStatusCode.Paused);
            task.Status = ManagementStrings.Paused();
        }

        /// <summary>
        /// Sets the same flag on every CVD found, so it can raise or clear alarms in bulk.
        /// </summary>
        public void TriggerAlarmOnCvds(ISession session, IEnumerable<PvdId> pvdIds, bool alarmTriggered)
        {
            var cvds = GetCvds(session, pvdIds);
            foreach (var cvd in cvds)
            {
                cvd.AlarmTriggered = alarmTriggered;
            }
        }

        /// <summary>
        /// Only raises flags. CVDs without an open alarm are not cleared here, and a CVD with
        /// several open alarms simply appears more than once in the id list.
        /// </summary>
        public void TurnOnCvdAlarmForOpenAlarms(ISession session)
        {
            var alarms = ListOpenAlarms(session).List<Alarm>();
            var pvdIds = alarms.Select(alarm => alarm.PvdId).ToList();

            var cvds = GetCvds(session, pvdIds);

            foreach (var cvd in cvds)
            {
                cvd.AlarmTriggered = true;
            }
        }

        private IList<Alarm> GetAlarms(ISession session, IEnumerable<AlarmId> alarmIds)
        {
            // All ids go into a single IN restriction, with no batching through
            // RunLogicalInOperatorQuery.
            List<long> idsArray = alarmIds.Select(alarmId => alarmId.Id).ToList();
            return session.CreateCriteria(typeof(Alarm))
                .Add(Restrictions.In("id", idsArray)).List<Alarm>();
        }

        public void CloseAlarms(ISession session, List<AlarmId> alarmIds)
        {
            // One timestamp is taken before the loop, so every alarm closed by a single call gets
            // the same close time.
            DateTime closeTime = DateTime.UtcNow;
            IList<Alarm> alarms = GetAlarms(session, alarmIds);

            foreach (var alarm in alarms)
            {
                alarm.CloseTime = closeTime;
            }
        }
    }
}
