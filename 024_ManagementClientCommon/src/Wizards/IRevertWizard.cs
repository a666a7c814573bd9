using Management.ClientCommon.Controls;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IRevertWizard        
    /// </summary>
    public interface IRevertWizard : IWizardWindow, Windows.IManagementWindow
    {
        IRestoreValidationControl RestoreValidationControl { get; }

        /// <summary>
        /// The snapshot list the user picks the revert point from.
        /// </summary>
        ISnapshotListControl SnaphotListControl { get; }

        IMachineNameControl MachineNameControl { get; }

        string Summary { get; set; }

        /// <summary>
        /// Shows or hides the base image difference view.
        /// </summary>
        void ShowBIDiff(bool b);
    }
}
