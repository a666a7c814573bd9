/*
 * Wizard window that implements IRevertWizard by handing out its named child controls through the
 * interface, and forwards summary text and diff visibility to those controls.
 */
using Management.ClientCommon.Wizards;
using Management.ClientCommon.Controls;

namespace Management.Wpf.Wizards
{
    public partial class RevertWizard : WizardWindow, IRevertWizard
    {
        protected override IWizard Wizard
        {
            get { return wizard; }
        }

        public RevertWizard()
        {
            // InitializeComponent creates the named controls, so it must run before the binding
            // and restoreControl calls that follow.
            InitializeComponent();
            BindWizardCancelFinishActions();
            restoreControl.HideRestoreOptions();
        }

        public IRestoreValidationControl RestoreValidationControl
        {
            get { return restoreControl; }
        }

        public ISnapshotListControl SnaphotListControl
        {
            get { return snapshotListWindow; }
        }

        public IMachineNameControl MachineNameControl
        {
            get { return machineNameControl; }
        }

        /// <summary>
        /// Passes straight through to the summary page's text; nothing is stored here.
        /// </summary>
        public string Summary
        {
            get
            {
                return SummaryPage.SummaryText;
            }
            set
            {
                SummaryPage.SummaryText = value;
            }
        }
        /// <summary>
        /// Forwards to the snapshot list control to show or hide its diff.
        /// </summary>
        public void ShowBIDiff(bool visible)
        {
            SnaphotListControl.ShowDiff(visible);
        }

    }
}
