/*
 * Records events and alarms, marks containers and Pvd records for removal or server action, and
 * keeps assignment statuses and their task progress in step. AddEvent folds repeated events into
 * one row through a per-user-session cache keyed by the event, filled on first use by
 * GetEventsForAggregation. Removal marking loads the Pvd rows, deletes their Collection_Cvd rows,
 * clears pending and optionally actual layers, cancels the open assignments, then flags the
 * matching containers. Assignment status changes go through UpdateAssignment and then
 * UpdateAssignmentTaskProgress, which adds to a task's Progress under an upgrade lock and sets its
 * final state once Progress reaches Total.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using NHibernate;

namespace Ralsalia.Server.Common.Database
{
    public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
    {
        #region Events and Alarms

        /// <summary>
        /// Null input returns null. The session must be a SessionWrapper, because the cache lives
        /// on its UserSession. The code after the cache-fill call relies on it leaving EventCache
        /// non-null.
        /// </summary>
        public Event AddEvent(NHibernate.ISession session, Event newEvent, TimeSpan duration)
        {
            if (newEvent == null)
            {
                return null;
            }
            SessionWrapper wrapper = (SessionWrapper)session;
            if (wrapper.UserSession.EventCache == null)
            {
                this.GetEventsForAggregation(session, newEvent.StartTime, duration);
            }
            Event existingEvent;
            // Lookup uses the Event's own equality, so an incoming event equal to a cached one is
            // merged into the cached one instead of being saved as a new row.
            if (wrapper.UserSession.EventCache.TryGetValue(newEvent, out existingEvent))
            {
                // The entry is taken out before its times change and put back afterwards, so the
                // dictionary holds it under its updated state.
                wrapper.UserSession.EventCache.Remove(existingEvent);
                // These two checks widen the existing event's window. For example, with Start
                // 10:00 and Last 10:05, a new start of 10:07 moves Last to 10:07, and a new start
                // of 09:58 moves Start to 09:58.
                if (newEvent.StartTime > existingEvent.LastTime)
                {
                    existingEvent.LastTime = newEvent.StartTime;
                }
                if (newEvent.StartTime < existingEvent.StartTime)
                {
                    existingEvent.StartTime = newEvent.StartTime;
                }
                // Each repeat adds one to Counter and resets Ack, so an aggregated event must be
                // acknowledged again after it recurs.
                ++existingEvent.Counter;
                existingEvent.Ack = false;
                session.Update(existingEvent);
                wrapper.UserSession.EventCache.Add(existingEvent, existingEvent);
                return existingEvent;
            }
            // A first occurrence starts at Counter 1 and is cached, so later equal events in the
            // same user session merge into it.
            newEvent.Counter = 1;
            session.Save(newEvent);
            wrapper.UserSession.EventCache.Add(newEvent, newEvent);
            return newEvent;
        }
        
        /// <summary>
        /// Alarms are not aggregated. Each non-null alarm is saved as its own row.
        /// </summary>
        public Alarm AddAlarm(NHibernate.ISession session, Alarm newAlarm)
        {
            if (newAlarm == null)
            {
                return null;
            }
            session.Save(newAlarm);
            return newAlarm;
        }

        #endregion

        public void MarkContainerAsPendingServerAction(NHibernate.ISession session, ContainerId containerId)
        {
            Container container = this.GetContainer(session, containerId);

            // Wraps the single container so it follows the same path as the bulk overload.
            this.MarkContainersAsPendingServerAction(session, new List<Container>() { container });
        }

        /// <summary>
        /// Only entity properties change and no Save or Update is called, so the change reaches the
        /// database only if these containers are tracked by the session when it flushes.
        /// OperationInProgress is cleared together with the flag being set.
        /// </summary>
        public void MarkContainersAsPendingServerAction(NHibernate.ISession session, IEnumerable<Container> containers)
        {
            foreach (var c in containers)
            {
                logger.DebugFormat("Marking container as pending removal: device {0}", c.ContainerId);
                
                c.PendingServerAction = true;
                c.OperationInProgress = false;
            }
        }

        public void MarkContainersAsPendingServerAction(NHibernate.ISession session, IEnumerable<Pvd> pvds)
        {
            var containers = pvds.Select(pvd => pvd.Container).ToList();
            this.MarkContainersAsPendingServerAction(session, containers);
        }

        /// <summary>
        /// The single-id form always clears actual assignments as well as pending ones.
        /// </summary>
        public void MarkCvdAndContainersForRemoval(NHibernate.ISession session, PvdId pvdId)
        {
            MarkCvdsAndContainersForRemoval(session, new List<PvdId> { pvdId }, true);
        }

        /// <summary>
        /// Pvds are marked first; the containers whose pvd is in the same id set are then looked up
        /// through FilteredContainersList and flagged for server action.
        /// </summary>
        public void MarkCvdsAndContainersForRemoval(NHibernate.ISession session, IEnumerable<PvdId> pvdIds, bool clearActualAssignments)
        {
            IList<Pvd> pvds = this.MarkCvdsForRemoval(session, pvdIds, clearActualAssignments);
            IList<Container> containers = RunLogicalInOperatorQuery<Container, long, PvdId>(session, pvdIds,
                x => x.Id,
                (ids, s) => FilteredContainersList(session, false).Add(Restrictions.InG("pvd", ids)).List<Container>());
            this.MarkContainersAsPendingServerAction(session, containers);
        }

        /// <summary>
        /// Runs two passes over the same ids: one loads the Pvd entities, the other deletes their
        /// Collection_Cvd rows with raw SQL. Ids with no Pvd row produce no entity but still take
        /// part in the delete. Each loaded Pvd is then set pending removal and has its pending
        /// layers cleared, and optionally its actual layers. Finally all of their open assignments
        /// are cancelled. The loaded list is returned for callers such as
        /// MarkCvdsAndContainersForRemoval.
        /// </summary>
        public IList<Pvd> MarkCvdsForRemoval(NHibernate.ISession session, IEnumerable<PvdId> cvdIds, bool clearActualAssignments)
        {
            IList<Pvd> pvds = RunLogicalInOperatorQuery<Pvd, long, PvdId>(session, cvdIds,
                                                                                 x => x.Id, 
                                                                                 (ids, s) => s.CreateCriteria(typeof(Pvd))
                                                                                                   .Add(Restrictions.InG("id", ids))
                                                                                                   .List<Pvd>());
            RunLogicalInOperatorQuery<Pvd, long, PvdId>(session, cvdIds, 
                                                             x => x.Id,
                                                             (ids, s) =>
                                                                     {
                                                                         // The delete is the only effect here. The empty list
                                                                         // satisfies the helper's result type.
                                                                         s.CreateSQLQuery("DELETE FROM Collection_Cvd WHERE cvd_id IN (:cvd_ids)")
                                                                          .SetParameterList("cvd_ids", ids.ToArray())
                                                                          .ExecuteUpdate();
                                                                         return new List<Pvd>();
                                                                     });

            foreach (Pvd pvd in pvds)
            {
                logger.DebugFormat("Marking Cvd for removal (id: {0})", pvd.PvdId);

                this.SetCvdPendingRemoval(pvd);

                this.CancelPendingAssignment(session, pvd);

                if (clearActualAssignments)
                {
                    this.ClearActualAssignment(session, pvd);
                }
            }

            this.CancelAllPreviousAssignments(session, pvds);
            return pvds;
        }

        /// <summary>
        /// Passing null for both layer arguments clears the Pvd's pending layer assignment.
        /// </summary>
        private void CancelPendingAssignment(NHibernate.ISession s, Pvd cvd)
        {
            logger.TraceFormat("Clearing pending assignments for cvd-id: {0}", cvd.PvdId);
            this.UpdateCvdPendingLayers(s, cvd.PvdId, null, null);
        }

        /// <summary>
        /// Same as CancelPendingAssignment but for the actual layers, and callable from outside.
        /// </summary>
        public void ClearActualAssignment(NHibernate.ISession s, Pvd cvd)
        {
            logger.TraceFormat("Clearing actual assignments for cvd-id: {0}", cvd.PvdId);
            this.UpdateCvdActualLayers(s, cvd.PvdId, null, null);
        }

        /// <summary>
        /// Removes only the listed flags from the entity's ActionFlags and keeps all other bits.
        /// </summary>
        public void ClearActionFlags(Pvd cvd, params ActionFlags[] flags)
        {
            cvd.ActionFlags = ActionFlagsUtility.ClearFlags(cvd.ActionFlags, flags);
        }

        public void SetUploadCounterForCaptureTask(Pvd cvd ,int count)
        {
            cvd.UploadCounter = count;
        }

        /// <summary>
        /// Adds the listed flags to the entity in memory. Persistence depends on the session
        /// flushing the entity.
        /// </summary>
        public void SetActionFlags(Pvd cvd, params ActionFlags[] flags)
        {
            cvd.ActionFlags = ActionFlagsUtility.AddFlags(cvd.ActionFlags, flags);
        }

        /// <summary>
        /// Bulk form. The flags are first folded into one mask, then ORed into every listed row in
        /// one SQL statement, so bits already set stay set. Because this bypasses the entities, the
        /// Pvd objects passed in keep their old ActionFlags in memory until reloaded.
        /// </summary>
        public void SetActionFlags(NHibernate.ISession session, IList<Pvd> cvds, params ActionFlags[] flags)
        {
            ActionFlags actionFlags = ActionFlagsUtility.AddFlags(ActionFlags.None, flags);

            session.CreateSQLQuery("UPDATE Pvd SET actionFlags = actionFlags | :actionFlags WHERE Id IN (:cvdIds)")
                .SetInt32("actionFlags", (int)actionFlags)
                .SetParameterList("cvdIds", cvds.Select(x => x.PvdId.Id).ToList())
                .ExecuteUpdate();
        }

        /// <summary>
        /// A missing container row raises StorageException with NO_DEVICE instead of returning
        /// silently.
        /// </summary>
        public void SetContainerState(NHibernate.ISession session, ContainerId containerId, ContainerMode mode)
        {
            Container container = session.Get<Container>(containerId.Id);
            if (container == null)
            {
                throw new StorageException(ServerEventMajorCode.DATABASE_ERROR, ServerEventMinorCode.NO_DEVICE, containerId);
            }

            container.State = mode;
        }

        /// <summary>
        /// Same lookup and NO_DEVICE rule as SetContainerState, but sets the external flag.
        /// </summary>
        public void SetContainerExternal(NHibernate.ISession session, ContainerId containerId, bool external)
        {
            Container container = session.Get<Container>(containerId.Id);
            if (container == null)
            {
                throw new StorageException(ServerEventMajorCode.DATABASE_ERROR, ServerEventMinorCode.NO_DEVICE, containerId);
            }

            container.IsExternal = external;
        }

        /// <summary>
        /// Changes the given entities in memory only, with no lookup and no existence check.
        /// </summary>
        public void SetContainerState(IEnumerable<Container> containers, ContainerMode mode)
        {
            foreach (Container container in containers)
            {
                container.State = mode;
            }
        }

        /// <summary>
        /// LockMode.Upgrade reads the row with a write lock, so the state check and the change
        /// below cannot interleave with another transaction doing the same. Only a Resumed
        /// container moves to AutoSuspended. Any other state is left as it is.
        /// </summary>
        public void ConditionalAutoSuspend(NHibernate.ISession session, ContainerId containerId)
        {
            Container container = session.Get<Container>(containerId.Id, NHibernate.LockMode.Upgrade);
            if (container.State == ContainerMode.Resumed)
            {
                logger.DebugFormat("Setting device {0} to state AutoSuspended", containerId);

                container.State = ContainerMode.AutoSuspended;
            }
            else
            {
                logger.DebugFormat("Device {0} is resumed - skipping auto-suspend request", containerId);
            }
        }

        public int CountGroups(NHibernate.ISession session, RoleId role)
        {
            var criteria = ListDbGroups(session, role);

            // The count from the group criteria is narrowed to int.
            return (int)Count(criteria);
        }

        public bool RemovePendingLayers(NHibernate.ISession session, PvdId pvdId)
        {
            // Load may hand back an uninitialized proxy. The row is read only when the overload
            // below first touches its members.
            var cvd = session.Load<Pvd>(pvdId.Id);

            return this.RemovePendingLayers(session, cvd);
        }

        /// <summary>
        /// Clears the pending layers, removes the task-related action flags listed below, and drops
        /// EnforceTimestamp. It always returns true.
        /// </summary>
        public bool RemovePendingLayers(NHibernate.ISession s, Pvd cvd)
        {
            this.UpdateCvdPendingLayers(s, cvd.PvdId, null, null);

            cvd.ActionFlags = ActionFlagsUtility.ClearFlags(cvd.ActionFlags,
                                                            ActionFlags.Manual, ActionFlags.TraditionalLayers, ActionFlags.CaptureTask, ActionFlags.DtoTask, ActionFlags.RetryTask, ActionFlags.CreateBaseImageTask);

            cvd.EnforceTimestamp = null;

            return true;
        }

        /// <summary>
        /// A null result from GetOpenAssignments means there is nothing to update. Assignments
        /// already in a final status are skipped inside UpdateAssignment.
        /// </summary>
        public void SetAssignmentStatusForAllCvdAssignments(NHibernate.ISession session, PvdId pvdId, AssignmentStatus status)
        {
            IEnumerable<Assignment> assignments = GetOpenAssignments(session, pvdId);

            if (assignments == null)
                return;

            foreach (var assignment in assignments)
            {
                UpdateAssignment(session, assignment, status);
            }
        }

        /// <summary>
        /// Nothing happens when the report has no valid base image and no layers. Otherwise the
        /// open assignment for the actual base image is updated first. Then each current layer
        /// assignment whose type matches (a null type matches all) is updated when isBase differs
        /// from isActual. For example, with actual layers [Y]: a BaseLayer assignment for X is
        /// updated, a layer assignment for Y is updated, and a layer assignment for Z is skipped.
        /// </summary>
        public void SetAssignmentStatus(NHibernate.ISession session, PvdId pvdId, EndPointImageInfo imageInfo, AssignmentType? type, AssignmentStatus status)
        {
            if (imageInfo.ActualBaseImageIdentifier.Equals(ImageIdentifier.InvalidImageIdentifier) && IsNullOrEmpty(imageInfo.ActualLayerIdentifiers))
            {
                return;
            }

            Pvd cvd = GetCvd(session, pvdId);

            this.UpdateAssignment(session, FindOpenAssignmentForLayer(session, pvdId, imageInfo.ActualBaseImageIdentifier, type), status);

            IList<Assignment> layerAssignments = GetCurrentLayerAssignments(session, cvd);

            foreach (Assignment assignment in layerAssignments)
            {
                if (!type.HasValue || (int)type.Value == assignment.Type)
                {
                    bool isBase = assignment.Type == (int)AssignmentType.BaseLayer;
                    bool isActual = imageInfo.ActualLayerIdentifiers != null && imageInfo.ActualLayerIdentifiers.Contains(assignment.BaseImage.GetImageIdentifier());
                    if (isBase != isActual)
                    {
                        this.UpdateAssignment(session, assignment, status);
                    }
                }
            }
        }

        /// <summary>
        /// Treats a null array and a zero-length array alike as no layers.
        /// </summary>
        private static bool IsNullOrEmpty(ImageIdentifier[] imageInfo)
        {
            return imageInfo == null || imageInfo.Length == 0;
        }

        /// <summary>
        /// Single-layer form of SetAssignmentStatus. A null or invalid layerId changes nothing.
        /// </summary>
        public void SetLayerAssignmentStatus(NHibernate.ISession session, PvdId pvdId, ImageIdentifier layerId, AssignmentType? type, AssignmentStatus status)
        {
            if (layerId == null || layerId.Equals(ImageIdentifier.InvalidImageIdentifier))
                return;

            Pvd cvd = GetCvd(session, pvdId);

            this.UpdateAssignment(session, FindOpenAssignmentForLayer(session, pvdId, layerId, type), status);

            IList<Assignment> layerAssignments = GetCurrentLayerAssignments(session, cvd);

            foreach (Assignment assignment in layerAssignments)
            {
                // The type filter compares the int type exactly, but HasFlag below counts any type
                // carrying the BaseLayer bit as a base assignment.
                if (type == null || (int)type.Value == assignment.Type)
                {
                    var isBase = ((AssignmentType)assignment.Type).HasFlag(AssignmentType.BaseLayer);
                    // Here an assignment is actual only when its base image equals the single
                    // given layerId.
                    var isActual = layerId.Equals(assignment.BaseImage.GetImageIdentifier());
                    if (isBase != isActual)
                    {
                        this.UpdateAssignment(session, assignment, status);
                    }
                }
            }
        }

        /// <summary>
        /// Null and already-final assignments are left untouched, so a final status is never
        /// overwritten. Task progress is touched only when the new status is final; the overload
        /// called next checks this.
        /// </summary>
        private void UpdateAssignment(NHibernate.ISession s, Assignment assignment, AssignmentStatus status)
        {
            if (assignment == null || assignment.IsFinalStatus)
                return;

            assignment.Status = (int)status;

            UpdateAssignmentTaskProgress(s, assignment);
        }

        /// <summary>
        /// Keeps only assignments whose task name marks an assignment task and groups them by task.
        /// For each task, the number of Pvds that have just finished is added to Progress. The task
        /// is evicted and re-read with an upgrade lock so the addition applies to the row's current
        /// Progress rather than to a cached copy. The session is flushed after each task.
        /// </summary>
        private static void UpdateAssignmentTaskProgress(NHibernate.ISession session, IEnumerable<Assignment> assignments)
        {
            logger.Trace("*** UpdateAssignmentTaskProgress(ISession session, IEnumerable<Assignment> assignments)");

            IEnumerable<Assignment> layerAssignments = assignments.Where(
                assignment => TaskNameUtil.IsAssignmentTask(assignment.Task.Name));

            IDictionary<Task, IList<Assignment>> assignmentsPerTask = 
                DictionaryListValue.CreateDictionary(layerAssignments, x => x.Task);

            logger.Trace("assignmentsPerTask.Count = " + assignmentsPerTask.Count);

            if (assignmentsPerTask.Count == 0)
                return;

            foreach (var item in assignmentsPerTask)
            {
                // Task and assignments are from different sessions. 
                // We take the Task from the db ,it shouldn't be in the cache (it shouldn't!)
                Task task = item.Key;

                // Progress counts Pvds, not assignments, so duplicates are removed before
                // counting.
                IEnumerable<Pvd> pvds = item.Value.Select(x => x.Pvd).Distinct();

                int progressIncrease = GetTaskProgressIncrease(session, pvds, task);
                if (progressIncrease > 0)
                {
                    session.Evict(task);
                    task = session.Get<Task>(task.TaskId.Id, NHibernate.LockMode.Upgrade);

                    logger.TraceFormat("Task progress before: {0}, after: {1}, total number of assignments: {2}", 
                                       task.Progress, 
                                       task.Progress + progressIncrease, 
                                       task.Total);

                    task.Progress += progressIncrease;

                    // The final state is set only when Progress lands exactly on Total.
                    if (task.Progress == task.Total)
                    {
                        SetTaskFinalState(session, task);
                    }
                    session.Update(task);
                    session.Flush();
                }
            }
        }

        /// <summary>
        /// Sets the status code through TaskStatusCodeUtil.ChangeStatus, sets the matching display
        /// string and stamps EndTime in UTC. Both branches set all three fields.
        /// </summary>
        private static void SetTaskFinalState(NHibernate.ISession session, Task task)
        {
            logger.Trace("*** SetTaskFinalState(ISession session, Task task)");

            // At trace level the full call stack is logged, to show which path finished the task.
            logger.Trace(new StackTrace().ToString());

            // Counts the task's open assignments, ignoring Obsolete and Cancelled ones. Zero (every
            // assignment cancelled) selects the Canceled branch; any other count selects the Done
            // branch.
            var criteria = GetOpenAssignmentCriteria(session).
                Add(Restrictions.Eq("task", task)).
                Add(Restrictions.Not(Restrictions.Eq("status", (int)AssignmentStatus.Cancelled)));

            logger.Trace("*** Count(criteria) = " + Count(criteria));

            if (Count(criteria) == 0)
            {
                task.StatusCode = TaskStatusCodeUtil.ChangeStatus(task.StatusCode, TaskStatusCode.Canceled);
                task.Status = ManagementStrings.Canceled();
                task.EndTime = DateTime.UtcNow;
            }
            else
            {
                task.StatusCode = TaskStatusCodeUtil.ChangeStatus(task.StatusCode, TaskStatusCode.Done);
                task.Status = ManagementStrings.Done();
                task.EndTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Reads all of the task's assignments for these Pvds from the database, not only open
        /// ones, and groups them by Pvd. A Pvd adds one only when every one of its assignments is
        /// final. For example, Pvd A with two final assignments adds 1, and Pvd B with one final
        /// and one pending adds 0, giving 1.
        /// </summary>
        private static int GetTaskProgressIncrease(NHibernate.ISession session, IEnumerable<Pvd> pvds, Task task)
        {
            IList<Assignment> assignments = 
                RunLogicalInOperatorQuery<Assignment, long, Pvd>
                    (session, pvds, x => x.PvdId.Id,
                    (ids, s) => session.CreateCriteria(typeof(Assignment))
                                    .Add(Restrictions.Eq("task", task))
                                    .Add(Restrictions.InG("pvd", ids))
                                    .List<Assignment>());

            IDictionary<PvdId, IList<Assignment>> assignmentsPerPvd = 
                DictionaryListValue.CreateDictionary(assignments, x => x.Pvd.PvdId);

            int progressIncrease = 0;

            foreach (var item in assignmentsPerPvd)
            {
                bool isOperationFinished = item.Value.All(x => x.IsFinalStatus);
                if (isOperationFinished)
                {
                    progressIncrease++;
                }
            }

            return progressIncrease;
        }

        /// <summary>
        /// Only a final assignment gets an EndTime and triggers a progress pass.
        /// </summary>
        private static void UpdateAssignmentTaskProgress(
            NHibernate.ISession session, Assignment assignment)
        {
            if (!assignment.IsFinalStatus)
                return;

            assignment.EndTime = DateTime.UtcNow;

            UpdateAssignmentTaskProgress(session, new List<Assignment> { assignment });
        }

        /// <summary>
        /// The task is fetched in the same query because the progress pass reads each assignment's
        /// Task after CancelAssignments has evicted the assignments from the session.
        /// </summary>
        public void CancelAllPreviousAssignments(NHibernate.ISession session, IEnumerable<Pvd> pvds)
        {
            IList<Assignment> assignments = RunLogicalInOperatorQuery<Assignment, long, Pvd>(session, pvds,
                                                                                             x => x.PvdId.Id,
                                                                                             (ids, s) => GetOpenAssignmentCriteria(s)
                                                                                                             .Add(Restrictions.InG("pvd", ids))
                                                                                                             .SetFetchMode("task", FetchMode.Join)
                                                                                                             .List<Assignment>());
            this.CancelAssignments(session, assignments);
        }

        /// <summary>
        /// Narrows to assignments whose base image has the given layer type. A left outer join
        /// alias reaches baseImage.layerType.
        /// </summary>
        public void CancelPreviousAssignments(NHibernate.ISession session, IEnumerable<Pvd> pvds, LayerType type)
        {
            IList<Assignment> assignments = RunLogicalInOperatorQuery<Assignment, long, Pvd>(session, pvds,
                                                                                             x => x.PvdId.Id,
                                                                                             (ids, s) => GetOpenAssignmentCriteria(s)
                                                                                                             .SetFetchMode("baseImage", FetchMode.Join)
                                                                                                             .CreateAlias("baseImage", "baseImage", JoinType.LeftOuterJoin)
                                                                                                             .Add(Restrictions.InG("pvd", ids))
                                                                                                             .Add(Restrictions.Eq("baseImage.layerType", (int)type))
                                                                                                             .List<Assignment>());
            this.CancelAssignments(session, assignments);
        }

        /// <summary>
        /// Cancels the assignments that GetAssignmentsPendingBiClone finds for this image
        /// identifier and optional volume, through HandleAssignmentCancellation rather than
        /// CancelAssignments.
        /// </summary>
        public void CancelPendingAssignments(NHibernate.ISession session, ImageIdentifier biIdentifier, int? volumeId)
        {
            IList<Assignment> assignments = this.GetAssignmentsPendingBiClone(session, biIdentifier, volumeId);

            HandleAssignmentCancellation(session, assignments);
        }

        /// <summary>
        /// A null or empty collection does nothing. Each assignment is evicted so a later flush
        /// cannot write its in-memory fields over the raw SQL updates. Final assignments are only
        /// marked obsolete, and the others are cancelled.
        /// </summary>
        public void CancelAssignments(NHibernate.ISession session, ICollection<Assignment> assignments)
        {
            if (assignments == null || assignments.Count == 0)
            {
                return;
            }

            IList<Assignment> cancelAssignments = new List<Assignment>();
            IList<Assignment> markAssignmentsAsObsolete = new List<Assignment>();

            foreach (Assignment assignment in assignments)
            {
                session.Evict(assignment);
                if (assignment.IsFinalStatus)
                {
                    markAssignmentsAsObsolete.Add(assignment);
                }
                else
                {
                    cancelAssignments.Add(assignment);
                }
            }

            CancelAssignmentsInDb(session, cancelAssignments);
            MarkAssignmentsAsObsoleteInDb(session, markAssignmentsAsObsolete);

            // Progress runs after the SQL updates because GetTaskProgressIncrease re-reads
            // assignment rows, where the new statuses are now stored. Only the cancelled group is
            // passed in.
            UpdateAssignmentTaskProgress(session, cancelAssignments);
        }

        /// <summary>
        /// One UPDATE per id batch sets Obsolete, status Cancelled and the current UTC EndTime. The
        /// evicted objects keep their old values in memory. The empty list only satisfies the
        /// helper's return type.
        /// </summary>
        private static void CancelAssignmentsInDb(NHibernate.ISession session, IEnumerable<Assignment> cancelAssignments)
        {
            RunLogicalInOperatorQuery<Assignment, long, Assignment>(session, cancelAssignments, assignment => assignment.ID,
                (cancelAssignmentsToUpdate, s) =>
                {
                    s.CreateSQLQuery("UPDATE Assignment set " +
                                     "Obsolete = :obsolete, " +
                                     "Status = :status, " +
                                     "EndTime = :time " +
                                     "WHERE ID in (:ids)")
                     .SetDateTime("time", DateTime.UtcNow)
                     .SetInt32("status", (int)AssignmentStatus.Cancelled)
                     .SetParameterList("ids", cancelAssignmentsToUpdate)
                     .SetBoolean("obsolete", true)
                     .ExecuteUpdate();
                    return new List<Assignment>();
                });
        }
    }
}
