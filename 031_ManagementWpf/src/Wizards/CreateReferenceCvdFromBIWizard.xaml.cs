/*
 * Exposes the wizard's XAML-built list, summary and validation controls through
 * ICreateReferenceCvdFromBIWizard, so callers work with interfaces rather than WPF types. Init
 * must run before any of these members are used, because the controls exist only after
 * InitializeComponent.
 */
using System.ComponentModel;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;

namespace Management.Wpf.Wizards
{
    public partial class CreateReferenceCvdFromBIWizard : ICreateReferenceCvdFromBIWizard
    {
        protected override IWizard Wizard
        {
            get { return wizard; }
        }

        public IDataListContainerControl PendingListViewControl
        {
            get { return PendingDeviceListControl; }
        }

        public IDataListContainerControl PolicyListViewControl
        {
            get { return PolicyListControl; }
        }

        public string Summary
        {
            // Reads and writes go straight to the summary page's text.
            get { return SummaryPage.SummaryText; }
            set { SummaryPage.SummaryText = value; }
        }

        public void Init()
        {
            InitializeComponent();
            BindWizardCancelFinishActions();
        }


        public ICompatibilityValidationControl CompatibilityValidationControl
        {
            get { return assignmentValidationControl; }
        }
        /// <summary>
        /// These explicit interface members forward to the class's own DialogResult, ShowDialog,
        /// Close and Closing.
        /// </summary>
        System.Nullable<bool> ICreateReferenceCvdFromBIWizard.DialogResult { get { return DialogResult; } }
        System.Nullable<bool> Management.ClientCommon.Windows.IManagementWindow.ShowDialog() { return ShowDialog(); }
        void Management.ClientCommon.Windows.IManagementWindow.Close() { Close(); }
        event System.ComponentModel.CancelEventHandler Management.ClientCommon.Windows.IManagementWindow.Closing { add { Closing += value; } remove { Closing -= value; } }
    }
}
