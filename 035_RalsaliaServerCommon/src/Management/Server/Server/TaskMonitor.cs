/*
 * Records user-visible management tasks in storage and steers the queued work behind them. The
 * creation methods build a readable entity string from pvds, images, layers, volumes or containers
 * with ElementNameUtil, then pass through one private CreateTask that picks the initial status
 * text and writes a Running task inside IStorage.RunUpdate. The UpdateAssignBiTask methods rewrite
 * that entity later and clear the obsolete flag. VerifyNoTasksInProgress queries the queued work
 * for a pvd and throws a fault when a guarded task type is found.
 * RecalculateTaskProgressWithoutBlocked derives progress from assignments, and cancel, pause and
 * resume validate in one update before setting each task's queue action in its own update.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// Every collaborator is taken from the environment once in the constructor, and the
    /// authenticator is created there once for this instance.
    /// </summary>
    public class TaskMonitor : ITaskMonitor
    {
        private readonly IServerCommonEnvironment serverCommonEnvironment;
        private readonly IManagementStorageOperations managementStorageOperations;
        private readonly ICommonStorageOperations commonStorageOperations;
        private readonly ISimpleValidations simpleValidations;
        private readonly IAuthenticator authenticator;
        private readonly IStorage storage;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (TaskMonitor));

        /// <summary>
        /// Maps each guarded work task type to the minor code reported when that type blocks an
        /// operation. Its keys are also the default set that the two-argument
        /// VerifyNoTasksInProgress checks, so adding an entry both widens that check and sets the
        /// code it reports. Some types share a code: CreateBIJournal and AutoCreateBIJournal both
        /// give CreateBiJournalCvdFailed, and DetachBI and ForceDetachBI both give
        /// DetachBiCvdFailed.
        /// </summary>
        public static readonly Dictionary<WorkTasks, ServerEventMinorCode> errorCodes = new Dictionary<WorkTasks, ServerEventMinorCode>
                                  {
                                      { WorkTasks.AssignBiTask, ServerEventMinorCode.AssignBiCvdFailed },
                                      { WorkTasks.CreateBIJournal, ServerEventMinorCode.CreateBiJournalCvdFailed },
                                      { WorkTasks.AutoCreateBIJournal, ServerEventMinorCode.CreateBiJournalCvdFailed },
                                      { WorkTasks.JournalLoad, ServerEventMinorCode.JournalLoadFailed },
                                      { WorkTasks.JournalInject, ServerEventMinorCode.JournalInjectFailed },
                                      { WorkTasks.JournalMerge, ServerEventMinorCode.MergeToBiFailed },
                                      { WorkTasks.ApplyUpdate, ServerEventMinorCode.ApplyUpdateCvdFailed },
                                      { WorkTasks.DetachBI, ServerEventMinorCode.DetachBiCvdFailed },
                                      { WorkTasks.ForceDetachBI, ServerEventMinorCode.DetachBiCvdFailed },
                                      { WorkTasks.RegisterPVDStart, ServerEventMinorCode.RegisterCvdFailed },
                                      { WorkTasks.ForceCleanBI, ServerEventMinorCode.EnforceBi }
                                  };

        public TaskMonitor(IServerCommonEnvironment serverCommonEnvironment)
        {
            this.serverCommonEnvironment = serverCommonEnvironment;
            this.managementStorageOperations = serverCommonEnvironment.ManagementStorageOperations;
            this.commonStorageOperations = serverCommonEnvironment.CommonStorageOperations;
            this.storage = serverCommonEnvironment.Storage;
            this.simpleValidations = serverCommonEnvironment.SimpleValidations;
            this.authenticator = serverCommonEnvironment.AuthenticatorCreator.CreateAuthenticator();
        }

        public void VerifyNoTasksInProgress(PvdId pvdId, ServerEventMajorCode majorCode)
        {
            // Copies every key of errorCodes into an array, so all eleven mapped types are
            // checked.
            var workTasks = new WorkTasks[errorCodes.Count];
            errorCodes.Keys.CopyTo(workTasks, 0);
            this.VerifyNoTasksInProgress(pvdId, majorCode, workTasks);
        }


        public void VerifyNoTasksInProgress(PvdId pvdId, ServerEventMajorCode majorCode, params WorkTasks[] workTasks)
        {
            // The requested types go to GetTasksForCvd inside a read session from
            // storage.RunQuery.
            IList<WorkQueueEntity> tasksForCVD = storage.RunQuery(session =>
                commonStorageOperations.GetTasksForCvd(session, pvdId, workTasks));

            // A null or empty result means nothing blocks the operation, and the method returns
            // without error.
            if (tasksForCVD == null || tasksForCVD.Count == 0)
                return;

            ServerEventMinorCode minorCode;

            // Only the first returned entry decides. If the caller passed a type that is not in
            // errorCodes and it comes back first, no fault is raised. The fault carries the pvd id
            // as its only message argument.
            if(errorCodes.TryGetValue(tasksForCVD[0].Type, out minorCode))
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, majorCode, minorCode, new []{ pvdId.Id.ToString() }));
        }


        /// <summary>
        /// Normal tasks start with a total of 100 and are not obsolete.
        /// </summary>
        public Task CreateTask(string entity, TaskName name)
        {
            return CreateTask(entity, name, false, 100);
        }

        /// <summary>
        /// Obsolete tasks start with a total of 0. UpdateTaskEntity clears the flag once the real
        /// entity text is written.
        /// </summary>
        public Task CreateObsoleteTask(string entity, TaskName name)
        {
            return CreateTask(entity, name, true, 0);
        }

        private Task CreateTask(string entity, TaskName name, bool obsolete, int total)
        {
            // Reads the identity of the WCF call in progress. Creators that are not tied to a
            // caller pass a fixed user name to the five-argument overload instead.
            var userName = this.authenticator.GetWinIdentityName(ServiceSecurityContext.Current);

            return CreateTask(entity, name, obsolete, total, userName);
        }

        private Task CreateTask(string entity, TaskName name, bool obsolete, int total, string userName)
        {
            // A null entity becomes an empty string, so the stored entity is never null.
            entity = string.IsNullOrEmpty(entity)
                         ? ""
                         : entity;

            // Assignment tasks start with the in-progress text and all others with the starting
            // text. The status code is Running in both cases.
            var status = name.IsAssignmentTask()
                             ? ManagementStrings.InProgress()
                             : ManagementStrings.Starting();

            return
                storage.RunUpdate(
                    s =>
                    managementStorageOperations.CreateTask(s, entity, name, TaskStatusCode.Running, status, userName,
                                                           obsolete,
                                                           total));
        }

        /// <summary>
        /// Completes a placeholder made by CreateObsoleteTask or CreateAssignBiTask(TaskName): once
        /// the pvds and images are known, the task loaded by id inside an update gets its entity
        /// text here and Obsolete is cleared.
        /// </summary>
        private void UpdateTaskEntity(string details, TaskId taskId)
        {
            storage.RunUpdate(
                    s =>
                    {
                        var dbTask = this.commonStorageOperations.GetUserTask(s, taskId);
                        dbTask.Entity = details;
                        dbTask.Obsolete = false;
                    });
        }

        /// <summary>
        /// Progress counts the distinct pvds that have only blocked assignments. For example, pvd A
        /// has only blocked entries, B has one blocked and one not, and C has none blocked: total
        /// is 3, non-blocked is 2 (B and C), progress is 1, and the task stays open. When progress
        /// reaches total, the task is set Done and its end time is written in the same update.
        /// </summary>
        public void RecalculateTaskProgressWithoutBlocked(TaskId taskId)
        {
            logger.Trace("*** public void RecalculateTaskProgressWithoutBlocked(TaskId taskId = " + taskId + ")");

            // Logs the full call stack at trace level, showing which caller triggered the
            // recalculation.
            logger.Trace(new StackTrace().ToString());

            storage.RunUpdate(
                s =>
                {
                    var task = commonStorageOperations.GetUserTask(s, taskId);

                    // An unknown task id leaves everything unchanged.
                    if (task == null) return;

                    var assignments = this.managementStorageOperations.GetTaskAssignments(s, task.TaskId);

                    // Distinct pvd ids, so a pvd with several assignments counts once.
                    int totalPVDsCount = assignments.Select(x => x.Pvd.PvdId).Distinct().Count();

                    // Total is overwritten with the pvd count, replacing the value set at
                    // creation, such as 100.
                    task.Total = totalPVDsCount;
                    task.Progress = 0;
                    
                    var nonBlockedAssignments = assignments.Where(x => x.Status != (int)AssignmentStatus.Blocked);

                    int nonBlockedPVDsCount = nonBlockedAssignments.Select(x => x.Pvd.PvdId).Distinct().Count();

                    // With no assignments at all both counts are 0, so progress equals total and
                    // the task is marked done.
                    task.Progress = totalPVDsCount - nonBlockedPVDsCount;

                    logger.Trace("*** task.Progress=" + task.Progress + " != task.Total=" + task.Total + "  is:" + (task.Progress != task.Total));

                    if (task.Progress != task.Total)
                        return;

                    logger.Trace("*** commonStorageOperations.UpdateTaskStatus(s, taskId, TaskStatusCode.Done, ManagementStrings.Done(), total);");

                    // The Done status, the total and the end time are written in the same
                    // transaction as Total and Progress above.
                    commonStorageOperations.UpdateTaskStatus(s, taskId, TaskStatusCode.Done, ManagementStrings.Done(), totalPVDsCount);
                    commonStorageOperations.UpdateTaskEndTime(s, taskId);
                });
        }

        /// <summary>
        /// Picks normal creation (total 100) or obsolete creation (total 0) for the details that
        /// are already built.
        /// </summary>
        private Task CreateAssignBITask(bool obsolete, string details, TaskName taskName)
        {
            return !obsolete
                       ? CreateTask(details, taskName)
                       : CreateObsoleteTask(details, taskName);
        }

        public Task CreateAssignBiTask(bool obsolete, IList<Pvd> pvds, BaseImage baseImage, TaskName taskName)
        {
            var details = GetEntity(pvds, baseImage);

            return CreateAssignBITask(obsolete, details, taskName);
        }

        /// <summary>
        /// Creates an obsolete placeholder with an empty entity and a total of 100, for an
        /// UpdateAssignBiTask overload to fill in later.
        /// </summary>
        public Task CreateAssignBiTask(TaskName name)
        {
            return CreateTask("", name, true, 100);
        }

        /// <summary>
        /// The UpdateAssignBiTask overloads differ only in which parts of the description they
        /// include. Each builds the text with GetEntity and stores it with UpdateTaskEntity.
        /// </summary>
        public void UpdateAssignBiTask(IList<Pvd> pvds, BaseImage baseImage, TaskId taskId)
        {
            string details = GetEntity(pvds, baseImage);

            this.UpdateTaskEntity(details, taskId);
        }

        public void UpdateAssignBiTask(IList<Pvd> pvds, IList<BaseImage> addedLayers, IList<BaseImage> removedLayers, TaskId taskId)
        {
            string details = GetEntity(pvds, addedLayers, removedLayers);

            this.UpdateTaskEntity(details, taskId);
        }

        public void UpdateAssignBiTask(IList<Pvd> pvds, BaseImage baseImage, IList<BaseImage> addedLayers, IList<BaseImage> removedLayers, TaskId taskId)
        {
            string details = GetEntity(pvds, baseImage, addedLayers, removedLayers);

            this.UpdateTaskEntity(details, taskId);
        }

        public void UpdateAssignBiTask(IList<Pvd> pvds, LayerGroup layerGroup, BaseImage baseImage, IList<BaseImage> addedLayers, IList<BaseImage> removedLayers, TaskId taskId)
        {
            string details = GetEntity(pvds, layerGroup, baseImage, addedLayers, removedLayers);

            this.UpdateTaskEntity(details, taskId);
        }
               
        /// <summary>
        /// The shorter GetEntity overloads chain to the five-argument one, passing empty layer
        /// lists or null for the parts they lack.
        /// </summary>
        private string GetEntity(IList<Pvd> pvds, BaseImage baseImage)
        {
            return GetEntity(pvds, baseImage, new List<BaseImage>(), new List<BaseImage>());
        }

        private string GetEntity(IList<Pvd> pvds, IEnumerable<BaseImage> addedLayers, IEnumerable<BaseImage> removedLayers)
        {
            return GetEntity(pvds, null, addedLayers, removedLayers);
        }

        private string GetEntity(IList<Pvd> pvds, BaseImage baseImage, IEnumerable<BaseImage> addedLayers, IEnumerable<BaseImage> removedLayers)
        {
            return GetEntity(pvds, null, baseImage, addedLayers, removedLayers);
        }

        /// <summary>
        /// Builds the text in the order layer group, base image, modified layers, pvd list, joined
        /// with ", " and skipping the parts that are empty. For example, a base image, no layer
        /// group, no layer changes and two pvds give the base image details, ", ", then the pvd
        /// list details. With an empty pvd list, the text ends in ", " after the last present part.
        /// </summary>
        private string GetEntity(IList<Pvd> pvds, LayerGroup layerGroup, BaseImage baseImage, IEnumerable<BaseImage> addedLayers, IEnumerable<BaseImage> removedLayers)
        {
            var util = new ElementNameUtil(this.serverCommonEnvironment);

            // An empty pvd list gives an empty tail, and CvdListDetails is not called.
            var cvdListDetails = pvds.Count == 0 ? "" : util.CvdListDetails(pvds);

            // layerGroup is null when a shorter overload was used. It is passed to
            // LayerGroupDetail unchanged, and an empty result is skipped below.
            var layerGroupDetails = util.LayerGroupDetail(layerGroup);

            var baseImageDetails = baseImage == null ? "" : util.BiDetails(baseImage.GetImageIdentifier(), baseImage);

            // Both layer lists are enumerated, so they must be non-null. The shorter overloads
            // pass empty lists.
            var modifiedLayerDetails = util.ModifiedLayerDetails(addedLayers.Select(added => added.GetImageIdentifier()).ToList(),
                                                                  removedLayers.Select(removed => removed.GetImageIdentifier()).ToList());

            var details = new StringBuilder();

            if (!String.IsNullOrEmpty(layerGroupDetails))
                details.Append(layerGroupDetails).Append(", ");
            // Checks the image object, not its text, so a present base image always adds its
            // segment.
            if (baseImage != null)
                details.Append(baseImageDetails).Append(", ");
            if(!String.IsNullOrEmpty(modifiedLayerDetails))
                details.Append(modifiedLayerDetails).Append(", ");
            details.Append(cvdListDetails);

            return details.ToString();
        }

        public Task CreateObsoleteAssignBiTask(BaseImage baseImage, TaskName name)
        {
            var details = new ElementNameUtil(this.serverCommonEnvironment).BiDetails(baseImage.GetImageIdentifier(), baseImage);

            return CreateObsoleteTask(details, name);
        }

        public Task CreateObsoleteAssignLayersTask(IList<BaseImage> layers, TaskName name)
        {
            var details = new ElementNameUtil(this.serverCommonEnvironment).BiListDetails(layers);

            return CreateObsoleteTask(details, name);
        }

        public Task CreateEnforceBiTask(IList<PvdId> pvdIds)
        {
            string details = new ElementNameUtil(this.serverCommonEnvironment).CvdListDetails(pvdIds);
            return CreateTask(details, TaskName.Enforce);
        }

        public Task CreateRemoveAppTask(IList<PvdId> pvdIds)
        {
            string details = new ElementNameUtil(this.serverCommonEnvironment).CvdListDetails(pvdIds);
            return CreateTask(details, TaskName.RemoveApp);
        }

        public Task CreateMoveCvdTask(IList<PvdId> pvdIds, Volume volume)
        {
            var util = new ElementNameUtil(this.serverCommonEnvironment);
            var cvdDetails = util.CvdListDetails(pvdIds);
            // A null volume is shown as an automatically selected volume, using a fixed resource
            // text.
            var volumeDetails = volume == null ? ManagementStrings.AutomaticallySelected() : util.VolumeDetails(volume.Id, volume);
            string details = cvdDetails + ", " + volumeDetails;

            return CreateTask(details, TaskName.MoveCvd);
        }

        public Task CreateReferenceCvdFromBiTask(BaseImage baseImage)
        {
            string details = new ElementNameUtil(this.serverCommonEnvironment).BiDetails(baseImage.GetImageIdentifier(), baseImage);
            return CreateTask(details, TaskName.CreateReferenceCvdFromBi);
        }

        public Task CreateForceRemoveVolumeTask(Volume volume)
        {
            string details = new ElementNameUtil(this.serverCommonEnvironment).VolumeDetails(volume.Id, volume);
            return CreateTask(details, TaskName.ForceRemoveVolume);
        }

        public Task CreateCloneBaseImageTask(IList<ImageIdentifier> bis, int volumeId)
        {
            var util = new ElementNameUtil(this.serverCommonEnvironment);

            // The volume is loaded in its own query before the task is created, and VolumeDetails
            // receives both the id and the loaded object.
            var volume = this.storage.RunQuery(s => this.commonStorageOperations.GetVolume(s, volumeId));

            string volumeDetails = util.VolumeDetails(volumeId, volume);
            string bisDetails = util.BiListDetails(bis);
            string details = string.Format("{0}, {1}", volumeDetails, bisDetails);
            // Records the system user as the owner instead of reading the caller's WCF identity.
            return CreateTask(details, TaskName.PrepareBi, false, 100, ManagementStrings.System());
        }

        public Task CreateExportSystemSettingsTask(string exportToolIp, int exportToolPort)
        {
            // The entity stays empty, and the user name is a fixed resource string rather than the
            // caller's identity.
            return CreateTask("", TaskName.ExportSystemSettings, false, 100,  ManagementStrings.UserName());
        }

        public Task CreateImportSystemSettingsTask(string exportToolIp, int exportToolPort)
        {
            return CreateTask("", TaskName.ImportSystemSettings, false, 100, ManagementStrings.UserName());
        }

        public Task CreateCollectDeviceSysReportsTask(IList<ContainerId> containerIds, SysreportType sysReportType)
        {
            string details = ManagementStrings.Type() + ": " + sysReportType + ", " + new ElementNameUtil(this.serverCommonEnvironment).ContainerListDetails(containerIds);
            return CreateTask(details, TaskName.CollectSysreports);
        }

        public Task CreateCollectServerSysReportTask(int serverId, SysreportType sysReportType)
        {
            string details = ManagementStrings.Type() + ": " + sysReportType + ", " + new ElementNameUtil(this.serverCommonEnvironment).ServerDetails(serverId);
            return CreateTask(details, TaskName.CollectSysreports);
        }

        public Task CreateRunReport(ReportType reportType)
        {
            string details = ManagementStrings.ReportType() + ": " + reportType;
            return CreateTask(details, TaskName.RunReport);
        }

        /// <summary>
        /// Cancel, pause and resume share SetWorkQueueAction and differ only in the major code
        /// reported on failure and the action applied.
        /// </summary>
        public void CancelTasks(IList<TaskId> taskIds)
        {
            this.SetWorkQueueAction(taskIds, ServerEventMajorCode.CANCEL_TASK_FAILED, WorkQueueEntityAction.Cancel);
        }

        public void PauseTasks(IList<TaskId> taskIds)
        {
            this.SetWorkQueueAction(taskIds, ServerEventMajorCode.PAUSE_TASK_FAILED, WorkQueueEntityAction.Pause);
        }

        /// <summary>
        /// The queued entry takes the Resume action, which sets the task running again.
        /// </summary>
        public void ResumeTasks(IList<TaskId> taskIds)
        {
            this.SetWorkQueueAction(taskIds, ServerEventMajorCode.RESUME_TASK_FAILED, WorkQueueEntityAction.Resume);
        }

        public Task CreateMoveServiceFilesTask(Volume volume)
        {
            string details = new ElementNameUtil(this.serverCommonEnvironment).VolumeDetails(volume.Id, volume);
            return CreateTask(details, TaskName.MoveServiceFiles);
        }

        private void SetWorkQueueAction(IList<TaskId> taskIds, ServerEventMajorCode majorCode, WorkQueueEntityAction action)
        {
            IList<Task> tasks = new List<Task>();

            this.storage.RunUpdate(s =>
                                {
                                    // The tasks are loaded and validated in one update. Their
                                    // action is set afterwards, outside that transaction.
                                    tasks = this.commonStorageOperations.GetUserTasks(s, taskIds, false);
                                    // Checks that every requested id matched a stored task,
                                    // reporting failure with the given major code.
                                    this.simpleValidations.TasksExists(taskIds, tasks, majorCode);

                                    // Cancel uses the cancelable check, while both pause and
                                    // resume use the pauseable check. The returned list replaces
                                    // tasks, so only the tasks kept by validation reach the loop
                                    // below.
                                    tasks = action == WorkQueueEntityAction.Cancel ? this.simpleValidations.ValidateTaskIsCancelable(tasks, taskIds.Count, majorCode) : this.simpleValidations.ValidateTaskIsPauseable(tasks, taskIds.Count, majorCode);
                                });

            // Each task gets its own ReadCommitted update, so a failure on one task does not undo
            // the actions already set on the others.
            foreach (Task task in tasks)
            {
                try
                {
                    // Local copy captured by the lambda.
                    var task1 = task;

                    this.storage.RunUpdate(
                        s => this.managementStorageOperations.SetTaskWorkQueueEntityAction(s,                             task1, action),
                        IsolationLevel.ReadCommitted);
                }
                catch (StaleStateException)
                {
                    // NHibernate raises StaleStateException when an update finds the row changed
                    // or gone since it was loaded. Here it is logged and the loop moves on to the
                    // remaining tasks.
                    logger.Info("User tried to cancel/pause work queue task that was already done - no harm is done");
                }
            }
        }
    }
}
