/*
 * View contract for the main CVD list. On top of ICVDListViewBase it raises events that the
 * presenter turns into CVD operations. Most events carry the selected ManagementCvdInfo list,
 * while some carry a single CVD. It also supplies confirmation prompts and a factory for the
 * collection wizard.
 */
namespace Ralsalia.Management.ClientLogic.Views {
  #region Namespace Imports

    using System;
    using System.Collections.Generic;

    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Views;
    using global::Management.ClientCommon.Windows;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Management.ClientLogic.Presentation;
  #endregion

    public interface ICVDListView : ICVDListViewBase {
        event Action<IList<ManagementCvdInfo>> RestoreAction;
        event Action<IList<ManagementCvdInfo>> AssignBiAction;
        event Action<IList<ManagementCvdInfo>> ModifyAppLayersAction;
        event Action<IList<ManagementCvdInfo>> CancelBiAction;
        event Action<IList<ManagementCvdInfo>> AssignPolicyAction;
        event Action<IList<ManagementCvdInfo>> AddToCollectionAction;
        event Action<IList<ManagementCvdInfo>> ArchiveAction;
        event Action<ManagementCvdInfo> RunCvdIntegrityAction;
        event Action<ManagementCvdInfo> ShowAlarmAction;
        /// <summary>
        /// Pairs the single CVD with a bool that the handler reads.
        /// </summary>
        event Action<ManagementCvdInfo, bool> ShowCollectionsAction;
        event Action<IList<ManagementCvdInfo>> SetDriverLibraryAction;
        event Action<IList<ManagementCvdInfo>> EnforceAction;
        event Action<IList<ManagementCvdInfo>> SuspendAction;
        event Action<IList<ManagementCvdInfo>> ResumeAction;
        event Action<IList<ManagementCvdInfo>> WakeupAction;
        event Action<IList<ManagementCvdInfo>> RestartAction;
        event Action<IList<ManagementCvdInfo>> SysReportAction;
        event Action<IList<ManagementCvdInfo>> ProgramFileDiffAction;
        event Action<IList<ManagementCvdInfo>> CvdProgramFileInventoryAction;
        event Action<ManagementCvdInfo> RevertSnapshotAction;
        event Action<ManagementCvdInfo> GoToDeviceAction;
        event Action<ManagementCvdInfo> ShowDevicePropertiesAction;
        event Action<ManagementCvdInfo> GoToBIAssignments;
        event Action<ManagementCvdInfo> GoToProxyAction;
        event Action<ManagementCvdInfo> ShowPotentialBrsAction;
        /// <summary>
        /// Pairs the selected CVDs with a bool, like the other bulk events plus one flag.
        /// </summary>
        event Action<IList<ManagementCvdInfo>, bool> WebAccessAction;

        /// <summary>
        /// Takes the action as object, so any action value can be passed to this one confirmation
        /// prompt.
        /// </summary>
        bool ShowConfirmActionMessage(Object action);
        bool ShowConfirmRemoveFromCollectionMessage();
        bool ShowConfirmDeleteCollectionMessage();
        /// <summary>
        /// Returns the wizard window and hands back its ICollectionChooserPresenter through the out
        /// parameter, so the caller can read AddedCollections and call Commit on it.
        /// </summary>
        ICollectionWindow CreateCollectionWizard(PvdId pvdId, IManagementApi managementApi, bool manage, out ICollectionChooserPresenter presenter);
    }
}
