/*
 * Presenter for the task list. It turns the view's remove, cancel, pause, resume, apply-migration,
 * view-assignments and finalize-capture requests into management API calls and rebuilds the list
 * after each call. Remove, cancel and apply-migration ask for confirmation first, and a declined
 * dialog ends the action with no server call. View-assignments stores the task in the server's
 * view request arguments and jumps to the assignments node. Finalize-capture looks up the task's
 * CVDs and opens a capture wizard. Handlers attached in the constructor are detached in Close.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Wizards;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class TasksListPresenter : SimpleListPresenter<TaskInfo>
    {
        private readonly ITasksListView tasksView;
        private readonly IManagementApi api;

        public TasksListPresenter(ITasksListView view, IManagementApi api, IPagingModel<TaskInfo> pagingModel, Timer timer)
            : base(view, pagingModel, timer)
        {
            tasksView = view;
            this.api = api;
            tasksView.RemoveAction += RemoveTask;
            tasksView.CancelAction += CancelAction;
            tasksView.PauseAction += PauseAction;
            tasksView.ResumeAction += ResumeAction;
            tasksView.ViewAssignmentsAction += ViewAssignments;
            tasksView.FinalizeAppLayerCaptureAction += FinalizeAppLayerCapture;
            tasksView.ApplyMigrationAction += ApplyMigration;
        }

        public override void Close()
        {
            tasksView.RemoveAction -= RemoveTask;
            tasksView.CancelAction -= CancelAction;
            tasksView.PauseAction -= PauseAction;
            tasksView.ResumeAction -= ResumeAction;
            tasksView.ViewAssignmentsAction -= ViewAssignments;
            tasksView.FinalizeAppLayerCaptureAction -= FinalizeAppLayerCapture;
            tasksView.ApplyMigrationAction -= ApplyMigration;
            base.Close();
        }

        private void ApplyMigration(IList<TaskInfo> tasks)
        {
            // Stays true only when every task reports Percentage 100, or when the list is empty.
            // For tasks at 100, 100 and 40, the loop stops at the third and the warning path is
            // taken.
            bool isOnlyCompletedOrFaulted = true;
            foreach (TaskInfo taskInfo in tasks)
            {
                if (taskInfo.Percentage != 100)
                {
                    isOnlyCompletedOrFaulted = false;
                    break;
                }
            }

            if (isOnlyCompletedOrFaulted)
            {
                bool decision = tasksView.ShowConfirmApplyMigrationRegularMessage();
                if (!decision)
                {
                    return;
                }

                // With every task at 100, the second argument is fixed to false.
                ASyncInvoke(() => api.ApplyMigrationTasks(GetTaskIds(tasks), false), () => RebuildView());
            }
            else
            {
                // A null answer means the dialog was cancelled; otherwise its true or false answer
                // becomes the API's second argument.
                bool? onlyCompleted = tasksView.ShowConfirmApplyMigartionWarningMessage(tasks);
                if (onlyCompleted == null)
                {
                    return;
                }

                ASyncInvoke(() => api.ApplyMigrationTasks(GetTaskIds(tasks), onlyCompleted.Value),
                            () => RebuildView());
            }
        }

        private void ResumeAction(IList<TaskInfo> tasks)
        {
            // Pause and resume run without confirmation. Ids are built inside the delegate, from
            // the list as it stands when the delegate runs.
            ASyncInvoke(() => api.ResumeTasks(GetTaskIds(tasks)), () => RebuildView());
        }

        private void PauseAction(IList<TaskInfo> tasks)
        {
            ASyncInvoke(() => api.PauseTasks(GetTaskIds(tasks)), () => RebuildView());
        }

        private void CancelAction(IList<TaskInfo> tasks)
        {
            bool decision = tasksView.ShowConfirmCancelMessage();
            if (decision)
            {
                ASyncInvoke(() => api.CancelTasks(GetTaskIds(tasks)), () => RebuildView());
            }
        }

        private void ViewAssignments(TaskInfo taskInfo)
        {
            // The task is stored in the per-server view request arguments before navigating.
            // AddFilterByPvdId in the transaction list reads and clears the same kind of hand-off
            // on its side.
            Snapin.GetViewRequestArgs(tasksView.ViewEnvironment.ServerIP).TaskInfo = taskInfo;
            tasksView.ViewEnvironment.GoToNode(NodeType.AssignmentsList);
        }

        private void FinalizeAppLayerCapture(TaskInfo task)
        {
            ASyncInvoke(() => api.GetAssociatedCvds(task.TaskId),
                        (cvds) =>
                            {
                                // Only the first associated CVD is used when several come back; an
                                // empty list tells the user there is nothing to finalize.
                                if (cvds.Count > 0)
                                {
                                    ShowFinalizeAppLayerCaptureWizard(cvds[0]);
                                }
                                else
                                {
                                    tasksView.ShowNoTasksToFinalize();
                                }
                            });
        }

        private void ShowFinalizeAppLayerCaptureWizard(ManagementCvdInfo info)
        {
            IRefCvdCaptureWizard wizard = ClientEnvironment.FormFactory.CreateRefCvdCaptureWizard();
            // The wizard is built for an app layer and gets this presenter's server address,
            // snapin and API.
            IRefCvdCaptureWizardPresenter presenter =
                ClientEnvironment.CreateRefCvdCaptureWizardPresenter(serverIP, snapin, wizard, api, info, LayerType.App, true);
            presenter.Show();
        }

        private void RemoveTask(IList<TaskInfo> tasks)
        {
            bool decision = tasksView.ShowConfirmDeleteMessage();
            if (decision)
            {
                ASyncInvoke(() => api.RemoveTasks(GetTaskIds(tasks)), () => RebuildView());
            }
        }

        private static IList<TaskId> GetTaskIds(IEnumerable<TaskInfo> tasks)
        {
            // ToList materializes the ids at once, in input order.
            return tasks.Select(task => task.TaskId).ToList();
        }
    }
}
