using System;
using System.Collections.Generic;
using Management.ClientCommon.Views;
using Ralsalia.Common.SerializedObjects;


namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for the tasks page. ShowConfirmApplyMigartionWarningMessage returns a nullable
    /// bool, so the caller has three outcomes to handle, and null must be treated separately from
    /// False. FinalizeAppLayerCaptureAction takes one task. When there are no app layer tasks to
    /// finalize, the view shows ShowNoTasksToFinalize.
    /// </summary>
    public interface ITasksListView : ITreeNodeListView<TaskInfo>
    {
        /// <summary>
        /// Occurs when the remove button is clicked.
        /// </summary>
        event Action<IList<TaskInfo>> RemoveAction;

        /// <summary>
        /// Occurs when the cancel button is clicked.
        /// </summary>
        event Action<IList<TaskInfo>> CancelAction;

        /// <summary>
        /// Occurs when the pause button is clicked.
        /// </summary>
        event Action<IList<TaskInfo>> PauseAction;

        /// <summary>
        /// Occurs when the resume button is clicked.
        /// </summary>
        event Action<IList<TaskInfo>> ResumeAction;

        /// <summary>
        /// Occurs when the view assignments button is clicked. 
        /// </summary>
        event Action<TaskInfo> ViewAssignmentsAction;

        /// <summary>
        /// Occurs when the finish app layer capture button is clicked. 
        /// </summary>
        event Action<TaskInfo> FinalizeAppLayerCaptureAction;

        /// <summary>
        /// Occurs when the apply migration button is clicked. 
        /// </summary>
        event Action<IList<TaskInfo>> ApplyMigrationAction;

        /// <summary>
        /// Shows confirm delete message.
        /// </summary>
        /// <returns></returns>
        bool ShowConfirmDeleteMessage();

        /// <summary>
        /// Shows confirm cancelmessage.
        /// </summary>
        /// <returns></returns>
        bool ShowConfirmCancelMessage();

        /// <summary>
        /// Shows confirm apply migartion warnning message.
        /// </summary>
        /// <returns></returns>
        System.Nullable<bool> ShowConfirmApplyMigartionWarningMessage(IList<TaskInfo> infos);

        /// <summary>
        /// Shows confirm apply migration regular message.
        /// </summary>
        /// <returns></returns>
        bool ShowConfirmApplyMigrationRegularMessage();

        /// <summary>
        /// Shows no app layer tasks to finalize message.
        /// </summary>   
        void ShowNoTasksToFinalize();
    }
}
