/*
 * Shows server tasks as rows of a paged list, with one column type for each shown field, and
 * offers task commands in the context menu and toolbar. OnInitialize builds a paging model over
 * the tasks query for the current server and hands it, with this view, to a TasksListPresenter. It
 * adds only the commands the user's permissions allow. Each command raises a public event carrying
 * the selected tasks. Whenever the selection changes, OnSelectionChanged enables a command only if
 * every selected task qualifies for it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common.DisplayEnum;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class TasksListView : StandardListView<TaskInfo>, ITasksListView
    {
        /// <summary>
        /// Raised with the whole current selection, not only its first item; OnRemoveAction raises
        /// it only when a handler is attached.
        /// </summary>
        public event Action<IList<TaskInfo>> RemoveAction;

        public event Action<IList<TaskInfo>> CancelAction;

        public event Action<IList<TaskInfo>> PauseAction;

        public event Action<IList<TaskInfo>> ResumeAction;

        /// <summary>
        /// Unlike the list-based events, this one gets only the first selected task, so a handler
        /// never sees the rest of a multiple selection.
        /// </summary>
        public event Action<TaskInfo> ViewAssignmentsAction;

        public event Action<TaskInfo> FinalizeAppLayerCaptureAction;

        public event Action<IList<TaskInfo>> ApplyMigrationAction;

        /// <summary>
        /// Each of these stays null when the user lacks the permission that adds it, so every later
        /// use in OnSelectionChanged checks for null first.
        /// </summary>
        private IClientAction removeAction;
        private IClientAction cancelAction;
        private IClientAction pauseAction;
        private IClientAction resumeAction;
        private IClientAction viewAssignmentsAction;
        private IClientAction finalizeAppLayerCaptureAction;
        private IClientAction applyMigrationAction;

        [Serializable]
        public class IdColumn : IDColumnInfo<TaskInfo>
        {
            /// <summary>
            /// The column reads the TASK_ID property; OnInitialize also builds one of these just to
            /// read its SortProperty for the default sort.
            /// </summary>
            public IdColumn()
                : base(ElementProperties.TASK_ID)
            {
            }

            protected override string InnerCalculatePresentedString(TaskInfo item)
            {
                return item.TaskId.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new IdColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                };
            }
        }

        [Serializable]
        public class NameColumn : GenericColumnInfo<TaskInfo>
        {
            private readonly IDisplayEnum<byte> display;

            /// <summary>
            /// The name column is 180 wide by default, and the caller decides its visibility.
            /// </summary>
            public NameColumn(IDisplayEnum<byte> display, bool visible) : base(ElementProperties.TASK_NAME, 180, visible)
            {
                this.display = display;
            }

            protected override string InnerCalculatePresentedString(TaskInfo item)
            {
                // The task name is cast to byte and written into the shared display object, then
                // its display string is read back. The two steps must stay together because the
                // object holds whichever code was set last.
                display.CodeValue = (byte) item.Name;
                return display.DisplayStringValue;
            }

            public override ColumnInfo Clone()
            {
                // The clone reuses the same display instance rather than making a new one, so the
                // original and the clone both write to one CodeValue.
                return new NameColumn(display, Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size,
                };
            }
        }

        [Serializable]
        public class StatusTypeColumn : GenericColumnInfo<TaskInfo>
        {
            private readonly IDisplayEnum<byte> display;

            public StatusTypeColumn(IDisplayEnum<byte> display) : base(ElementProperties.TASK_STATUS_TYPE, 25)
            {
                this.display = display;
                // The header shows an icon instead of text, which suits the narrow 25-wide default
                // size.
                DisplayIcon = IconsList.TASK_STATUS_TYPE_HEADER;
            }

            /// <summary>
            /// It maps the five known status codes to row icons. Any other status code throws an
            /// ArgumentException whose message is the code's own text, so a new status needs a case
            /// added here.
            /// </summary>
            public override object CalculatePresentedIcon(object item)
            {
                var taskInfo = (TaskInfo)item;

                switch (taskInfo.StatusCode)
                {
                    case TaskStatusCode.Canceled:
                        return IconsList.TASK_STATUS_TYPE_CANCELED;
                    case TaskStatusCode.Done:
                        return IconsList.TASK_STATUS_TYPE_DONE;
                    case TaskStatusCode.Failed:
                        return IconsList.TASK_STATUS_TYPE_FAILED;
                    case TaskStatusCode.Paused:
                        return IconsList.TASK_STATUS_TYPE_PAUSED;
                    case TaskStatusCode.Running:
                        return IconsList.TASK_STATUS_TYPE_RUNNING;
                    default:
                        throw new ArgumentException(taskInfo.StatusCode.ToString());
                }
            }

            /// <summary>
            /// Declaring the column as an Icon column makes the list use CalculatePresentedIcon for
            /// the cell. The text below still comes from the same display-enum lookup as the name
            /// column.
            /// </summary>
            public override ColumnType ColumnType
            {
                get { return ColumnType.Icon; }
            }

            protected override string InnerCalculatePresentedString(TaskInfo item)
            {
                display.CodeValue = (byte) item.StatusCode;
                return display.DisplayStringValue;
            }

            public override ColumnInfo Clone()
            {
                return new StatusTypeColumn(display)
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible,
                };
            }
        }

        [Serializable]
        public class StatusColumn : GenericColumnInfo<TaskInfo>
        {
            public StatusColumn(bool visible) : base(ElementProperties.TASK_STATUS, 65, visible)
            {
            }

            protected override string InnerCalculatePresentedString(TaskInfo item)
            {
                // A null status shows as an empty cell instead of passing null to the list.
                return item.Status ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new StatusColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size,
                };
            }
        }

        [Serializable]
        public class EntityColumn : GenericColumnInfo<TaskInfo>
        {
            public EntityColumn(bool visible) : base(ElementProperties.TASK_ENTITY, 130, visible)
            {
            }

            protected override string InnerCalculatePresentedString(TaskInfo item)
            {
                return item.Entity ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new EntityColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size,
                };
            }
        }

        [Serializable]
        public class ProgressColumn : GenericColumnInfo<TaskInfo>
        {
            public ProgressColumn(bool visible) : base(ElementProperties.TASK_PROGRESS, 120, visible)
            {
            }

            public override ColumnType ColumnType
            {
                get { return ColumnType.ProgressBar; }
            }

            /// <summary>
            /// For a ProgressBar column the value returned as the "icon" is the raw percentage, so
            /// the bar is drawn from the number itself.
            /// </summary>
            public override object CalculatePresentedIcon(object item)
            {
                var taskInfo = (TaskInfo)item;
                return taskInfo.Percentage;
            }

            protected override string InnerCalculatePresentedString(TaskInfo item)
            {
                // The text form appends a percent sign, so a Percentage of 45 shows as "45%".
                return item.Percentage + "%";
            }

            public override ColumnInfo Clone()
            {
                return new ProgressColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size,
                };
            }
        }

        [Serializable]
        public class UserColumn : GenericColumnInfo<TaskInfo>
        {
            public UserColumn(bool visible) : base(ElementProperties.TASK_USER, 160, visible)
            {
            }

            protected override string InnerCalculatePresentedString(TaskInfo item)
            {
                return item.User ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new UserColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size,
                };
            }
        }

        [Serializable]
        public class StartColumn : GenericColumnInfo<TaskInfo>
        {
            public StartColumn(bool visible) : base(ElementProperties.TASK_START_TIME, 120, visible)
            {
            }

            protected override string InnerCalculatePresentedString(TaskInfo item)
            {
                var time = item.StartTime;
                // The stored start time is converted to local time and formatted with DateTime's
                // default ToString, so the text follows the machine's time zone and culture.
                return time.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                return new StartColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size,
                };
            }
        }

        [Serializable]
        public class EndColumn : GenericColumnInfo<TaskInfo>
        {
            public EndColumn(bool visible) : base(ElementProperties.TASK_END_TIME, 120, visible)
            {
            }

            protected override string InnerCalculatePresentedString(TaskInfo item)
            {
                var time = item.EndTime;
                // DateTime.MinValue marks a task that has no end time yet, and such a task gets an
                // empty cell. Any other value is shown in local time, the same way as the start
                // column.
                return time.Equals(DateTime.MinValue) ? string.Empty : time.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                return new EndColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size,
                };
            }
        }

        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return defaultColumns; }
        }

        /// <summary>
        /// These columns appear in this order: ID, status icon, name, status text, entity, user,
        /// progress, start and end. The ID and status-icon columns take no visibility flag here.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
        {
            new IdColumn(),
            new StatusTypeColumn(new TaskStatusTypeStringEnum()),
            new NameColumn(new TaskNameStringEnum(), true),
            new StatusColumn(true),
            new EntityColumn(true),
            new UserColumn(true),
            new ProgressColumn(true),
            new StartColumn(true),
            new EndColumn(true)
        };

        /// <summary>
        /// Two rows are the same task exactly when their TaskId values are equal, and two nulls
        /// also count as equal. The paging model uses this comparer to match rows across refreshes.
        /// </summary>
        private sealed class TaskInfoIdentityComparer : IIdentityComparer<TaskInfo>
        {
            public bool Equals(TaskInfo x, TaskInfo y)
            {
                if (x == null && y == null)
                    return true;
                return (x != null) && (y != null) && (x.TaskId.Equals(y.TaskId));
            }

            public long GetHashCode(TaskInfo obj)
            {
                // The hash is the numeric Id inside TaskId, which matches Equals because equal
                // TaskIds give equal hashes. A null task is dereferenced here.
                return obj.TaskId.Id;
            }
        }

        /// <summary>
        /// Content comparison is left to DefaultContentComparer, which is built with this view.
        /// Only the hash is overridden, and it is based on TaskId alone, so two versions of the
        /// same task hash the same.
        /// </summary>
        private sealed class TaskInfoContentComparer : DefaultContentComparer<TaskInfo>
        {
            public TaskInfoContentComparer(IListView<TaskInfo> view) : base(view)
            {
            }

            public override int GetHashCode(TaskInfo obj)
            {
                return obj.TaskId.GetHashCode();
            }
        }

        protected override string GetTypeName(bool isMultiple)
        {
            // Gives the singular or plural noun that the base list view uses in its messages.
            return isMultiple ? "tasks" : "task";
        }

        private void InvokeViewAssignments()
        {
            // The handler is copied to a local variable before the null check, so a handler
            // removed between the check and the call cannot leave a null delegate to invoke.
            Action<TaskInfo> viewAssignmentsAction = ViewAssignmentsAction;
            if (viewAssignmentsAction != null)
            {
                // Index 0 needs a non-empty selection. OnSelectionChanged enables this command
                // only when at least one task is selected.
                viewAssignmentsAction(GetSelectedDomainObjects()[0]);
            }
        }

        private void InvokeFinalizeAppLayerCapture()
        {
            Action<TaskInfo> finalizeAppLayerCaptureAction = FinalizeAppLayerCaptureAction;
            if (finalizeAppLayerCaptureAction != null)
            {
                finalizeAppLayerCaptureAction(GetSelectedDomainObjects()[0]);
            }
        }

        public bool ShowConfirmDeleteMessage()
        {
            IList<TaskInfo> taskInfos = GetSelectedDomainObjects();
            // The first selected task's ID and the selection count go into the confirmation text.
            // The method needs at least one selected task because it reads index 0.
            return ShowConfirmRemoveMessage(taskInfos[0].TaskId.ToString(), taskInfos.Count, null);
        }

        public bool ShowConfirmCancelMessage()
        {
            IList<TaskInfo> taskInfos = GetSelectedDomainObjects();
            return ShowConfirmActionMessage(ManagementStrings.cancel(), taskInfos[0].TaskId.ToString(),
                taskInfos.Count, null);
        }

        /// <summary>
        /// It uses the task list passed in, not the current selection. The nullable result comes
        /// straight from ShowConfirmOrCancelActionMessage, which allows a third answer besides yes
        /// and no.
        /// </summary>
        public bool? ShowConfirmApplyMigartionWarningMessage(IList<TaskInfo> tasks)
        {
            // The count picks the word: 1 task gives the singular "Task" string, and any other
            // count, including 0, gives the plural.
            string message = ManagementStrings.ApplyMigrationDescription(tasks.Count,
                                tasks.Count == 1 ? ManagementStrings.Task() : ManagementStrings.Tasks());
            return SnapIn.ShowConfirmOrCancelActionMessage(message, ManagementStrings.ApplyMigration());            
        }

        public bool ShowConfirmApplyMigrationRegularMessage()
        {
            IList<TaskInfo> taskInfos = GetSelectedDomainObjects();
            return ShowConfirmActionMessage(ManagementStrings.ApplyMigrationOn(), taskInfos[0].TaskId.ToString(),
                taskInfos.Count, null);
        }

        public void ShowNoTasksToFinalize()
        {
            // The error names the finalize command, and the count of 1 is fixed.
            ShowActionErrorMessage(ManagementStrings.FinalizeAppLayerCapture(), 1);
        }

        public override IPresenter OnInitialize()
        {
            // The default sort is by the ID column's property in descending order. Both values are
            // set before base.OnInitialize runs.
            DefaultSortBy = new IdColumn().SortProperty;
            DefaultOrder = ElementsOrder.DESCENDING;
            base.OnInitialize();

            // The model pages through the tasks query from the server at ViewEnvironment.ServerIP.
            // It matches rows with the identity comparer and extractor, detects changes with the
            // content comparer, and copies objects by reflection.
            var model =
                new PagingModel<TaskInfo, TaskId>(
                    SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateTasksQuery(),
                    PageProperties, new TaskInfoIdentityComparer(), new TaskInfoContentComparer(this),
                    new TaskIdentityExtractor(), new ReflectionObjectCopier<TaskInfo>());

            // The presenter gets the same API object, the model and a new Timer, and this method
            // returns it to the caller.
            var presenter = new TasksListPresenter(this, SnapIn.ManagementApi(ViewEnvironment.ServerIP),
                model, new Timer());

            // This flag records that an earlier group of commands was added, so a separator goes
            // only between groups. For example, a user with only DeleteTasks gets Delete with no
            // separator before it.
            bool anySelectableActionExists = false;

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.PauseTasks))
            {
                // Pause and Resume are added together because they share the PauseTasks
                // permission.
                pauseAction = AddListViewItemContextMenuAction(ManagementStrings.Pause(),
                    OnPauseAction);
                resumeAction = AddListViewItemContextMenuAction(ManagementStrings.Resume(),
                    OnResumeAction);

                anySelectableActionExists = true;
            }

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.CancelTasks))
            {
                if (anySelectableActionExists)
                {
                    AddSelectionActionSeparator();
                }

                cancelAction = AddListViewItemContextMenuAction(ManagementStrings.Cancel(),
                    OnCancelAction);

                anySelectableActionExists = true;
            }

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.DeleteTasks))
            {
                if (anySelectableActionExists)
                {
                    AddSelectionActionSeparator();
                }

                // Delete is the only command that also appears on the toolbar, with the Delete
                // icon.
                removeAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Delete(),
                    OnRemoveAction, ToolbarIcon.Delete);
            }

            // This second flag follows the commands that act on a single task. ViewTasks adds a
            // separator only after selection commands, while AssignBaseImage and CaptureLayer add
            // one only when no command of this group is present yet. For example, with CancelTasks
            // and AssignBaseImage but not ViewTasks, a separator goes between Cancel and Apply
            // migration.
            bool anyNonSelectableActionExists = false;

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP,
                UserActions.ViewTasks))
            {
                if (anySelectableActionExists)
                {
                    AddSelectionActionSeparator();
                }

                viewAssignmentsAction = AddListViewItemContextMenuAction(ManagementStrings.ViewAssignments(),
                    InvokeViewAssignments);

                anyNonSelectableActionExists = true;
            }

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignBaseImage))
            {
                if (!anyNonSelectableActionExists)
                {
                    AddSelectionActionSeparator();
                }

                applyMigrationAction = AddListViewItemContextMenuAction(ManagementStrings.ApplyMigration(),
                    OnApplyMigrationAction);

                anyNonSelectableActionExists = true;
            }

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP,
                UserActions.CaptureLayer))
            {
                if (!anyNonSelectableActionExists)
                {
                    AddSelectionActionSeparator();
                }

                finalizeAppLayerCaptureAction = AddListViewItemContextMenuAction(
                    ManagementStrings.FinalizeAppLayerCapture(), InvokeFinalizeAppLayerCapture);

                anyNonSelectableActionExists = true;
            }

            return presenter;
        }

        private void OnCancelAction()
        {
            if (CancelAction != null)
            {
                // The event gets the whole selection list. The button's enabled state decides
                // whether this can run, because this method does not check the selection itself.
                CancelAction(GetSelectedDomainObjects());
            }
        }

        private void OnPauseAction()
        {
            if (PauseAction != null)
            {
                PauseAction(GetSelectedDomainObjects());
            }
        }

        private void OnResumeAction()
        {
            if (ResumeAction != null)
            {
                ResumeAction(GetSelectedDomainObjects());
            }
        }

        private void OnRemoveAction()
        {
            if (RemoveAction != null)
            {
                RemoveAction(GetSelectedDomainObjects());
            }
        }

        private void OnApplyMigrationAction()
        {
            if (ApplyMigrationAction != null)
            {
                ApplyMigrationAction(GetSelectedDomainObjects());
            }
        }

        protected override void OnSelectionChanged()
        {
            // The three commands set to enabled here are then overwritten by the computed values
            // further down.
            base.OnSelectionChanged();

            if (viewAssignmentsAction != null)
            {
                viewAssignmentsAction.Enabled = true;
            }

            if (finalizeAppLayerCaptureAction != null)
            {
                finalizeAppLayerCaptureAction.Enabled = true;
            }

            if (applyMigrationAction != null)
            {
                applyMigrationAction.Enabled = true;
            }

            IList<TaskInfo> selectedTaskInfos = GetSelectedDomainObjects();

            if (removeAction != null)
            {
                removeAction.Enabled = selectedTaskInfos.Count > 0;
            }

            // Every flag starts as "selection not empty" and is then combined with AND across each
            // selected task. An empty selection therefore disables everything, and one task that
            // does not qualify disables the command for the whole selection.
            bool cancelActionEnabled = selectedTaskInfos.Count > 0;
            bool pauseActionEnabled = selectedTaskInfos.Count > 0;
            bool resumeActionEnabled = selectedTaskInfos.Count > 0;

            bool removeActionEnabled = selectedTaskInfos.Count > 0;

            bool viewAssignmentsActionEnabled = selectedTaskInfos.Count > 0;

            bool finalizeAppLayerCaptureActionEnabled = selectedTaskInfos.Count > 0;

            bool applyMigrationActionEnabled = selectedTaskInfos.Count > 0;

            foreach (TaskInfo taskInfo in selectedTaskInfos)
            {
                // Delete needs every selected task to be complete. For example, one completed task
                // and one running task leave Delete disabled.
                removeActionEnabled &= taskInfo.Complete;

                // Cancel needs a cancellable status, a task type that supports cancel, and an
                // unfinished task. For example, a running Enforce task qualifies as long as its
                // status code passes IsCancellable.
                cancelActionEnabled &= TaskStatusCodeUtil.IsCancellable(taskInfo.StatusCode) && TaskSupportsCancel(taskInfo) &&
                                       !taskInfo.Complete;

                pauseActionEnabled &= TaskStatusCodeUtil.IsPausable(taskInfo.StatusCode) && TaskSupportsPause(taskInfo) &&
                                      !taskInfo.Complete;

                // Resume accepts either a pausable type or one of the types in
                // TaskSupportsResumeFromAutoPause. A paused MoveCvd task can therefore be resumed
                // even though Pause is never offered for it.
                resumeActionEnabled &= TaskStatusCodeUtil.IsResumable(taskInfo.StatusCode) &&
                                       (TaskSupportsPause(taskInfo) || TaskSupportsResumeFromAutoPause(taskInfo)) &&
                                       !taskInfo.Complete;

                // This check ignores Complete, so assignments can be viewed for finished
                // assignment tasks too.
                viewAssignmentsActionEnabled &= taskInfo.Name.IsAssignmentTask();

                // Finalize is offered only for CaptureAppLayer tasks that are not yet complete,
                // and each selected task must meet this.
                finalizeAppLayerCaptureActionEnabled &= taskInfo.Name == TaskName.CaptureAppLayer &&
                                                        !taskInfo.Complete;

                // Apply migration is offered only for download-only migration tasks that were not
                // cancelled; unlike cancel and pause it does not check Complete, so finished
                // migrations still qualify.
                applyMigrationActionEnabled &= (taskInfo.Name == TaskName.MigrateDownloadOnly ||
                                                taskInfo.Name == TaskName.DeviceProvisioningDownloadOnly) &&
                                               taskInfo.StatusCode != TaskStatusCode.Canceled;
            }

            if (removeAction != null)
            {
                removeAction.Enabled = removeActionEnabled;
            }

            if (cancelAction != null)
            {
                cancelAction.Enabled = cancelActionEnabled;
            }

            if (pauseAction != null)
            {
                pauseAction.Enabled = pauseActionEnabled;
            }

            if (resumeAction != null)
            {
                resumeAction.Enabled = resumeActionEnabled;
            }

            if (viewAssignmentsAction != null)
            {
                viewAssignmentsAction.Enabled = viewAssignmentsActionEnabled;
            }

            if (finalizeAppLayerCaptureAction != null)
            {
                finalizeAppLayerCaptureAction.Enabled = finalizeAppLayerCaptureActionEnabled;
            }

            if (applyMigrationAction != null)
            {
                applyMigrationAction.Enabled = applyMigrationActionEnabled;
            }
        }

        /// <summary>
        /// Every type that can be paused can also be cancelled; the other types in this list
        /// can be cancelled but not paused.
        /// </summary>
        private static bool TaskSupportsCancel(TaskInfo task)
        {
            // Every type in TaskSupportsPause passes the first clause. For example, Migration is
            // cancellable through that clause, while MigrateDownloadOnly is cancellable only
            // through the explicit list.
            return TaskSupportsPause(task) ||
                   task.Name == TaskName.BaseImageDownloadOnly ||
                   task.Name == TaskName.AppLayerDownloadOnly ||
                   task.Name == TaskName.CaptureBI ||
                   task.Name == TaskName.RunReport ||
                   task.Name == TaskName.MigrateDownloadOnly ||
                   task.Name == TaskName.CollectSysreports ||
                   task.Name == TaskName.ExportSystemSettings ||
                   task.Name == TaskName.ImportSystemSettings ||
                   task.Name == TaskName.DeviceProvisioningDownloadOnly;
        }

        /// <summary>
        /// OnSelectionChanged uses this list for pause and resume, and TaskSupportsCancel uses it
        /// for cancel, so adding a type here affects all three commands.
        /// </summary>
        private static bool TaskSupportsPause(TaskInfo task)
        {
            return task.Name == TaskName.AssignBaseImage || task.Name == TaskName.AssignAppLayer ||
                   task.Name == TaskName.Enforce ||
                   task.Name == TaskName.CaptureAppLayer ||
                   task.Name == TaskName.Migration ||
                   task.Name == TaskName.DeviceProvisioning ||
                   task.Name == TaskName.ApplyLayers;
        }

        /// <summary>
        /// These types can be resumed even though TaskSupportsPause leaves them out, so they get
        /// Resume without Pause. Cancel is not offered for them.
        /// </summary>
        private static bool TaskSupportsResumeFromAutoPause(TaskInfo task)
        {
            return task.Name == TaskName.MoveCvd || task.Name == TaskName.MoveServiceFiles
                   || task.Name == TaskName.ArchiveCvd;
        }
    }
}
