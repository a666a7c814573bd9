using System;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for reference device images, used for capture. CaptureBaseAction and
    /// FinalizeCaptureAppAction each take one device image. When one kind of task is in progress
    /// the view shows an error. When both app layer and driver library assignment tasks are in
    /// progress it asks for confirmation instead, and returns True to go ahead.
    /// </summary>
    public interface IReferenceCvdListView : ICVDListView, ITreeNodeListView<ManagementCvdInfo>
    {

        /// <summary>
        /// Capture base action.
        /// </summary>
        event Action<ManagementCvdInfo> CaptureBaseAction;

        /// <summary>
        /// Finalize capture app-layer action.
        /// </summary>
        event Action<ManagementCvdInfo> FinalizeCaptureAppAction;

        /// <summary>
        /// Show error message
        /// </summary>
        void ShowErrorMessage(string caption, string msg);

        /// <summary>
        /// Shows error message when only one task type is in progress
        /// </summary>
        void ShowErrorTasksInProgress(string caption, WorkTasks type);

        /// <summary>
        /// Shows message when both app layer and driver library assignments tasks are in progress
        /// </summary>
        bool ShowConfirmStartAppLayeringAssignmentsInProgress();
    }
}
