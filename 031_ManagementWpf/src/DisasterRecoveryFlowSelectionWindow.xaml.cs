/*
 * Dialog that asks the user to choose a disaster recovery action: replace the hard disk or replace
 * the machine. The OK button starts disabled and is enabled by a radio selection. Pressing OK
 * raises OnCommit with the window as argument, then closes it. DisableRestore can run before or
 * after the template is applied: before, it only sets a flag that OnApplyTemplate applies later;
 * after, it changes the buttons directly. The interface Show marks the window modeless so that
 * OkPressed skips setting DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;
using Ralsalia.Common;

namespace Management.Wpf
{

    /// <summary>
    /// Interaction logic for DisasterRecoveryFlowSelectionWindow.xaml
    /// </summary>
    public partial class DisasterRecoveryFlowSelectionWindow : Window, IDisasterRecoveryFlowSelectionWindow
    {
        private Button okButton;
        /// <summary>
        /// Set by DisableRestore when it runs before OnApplyTemplate has created okButton;
        /// OnApplyTemplate reads it and applies the deferred change.
        /// </summary>
        private bool disableRestore;
        /// <summary>
        /// Assigning DialogResult on a window not opened with ShowDialog throws
        /// InvalidOperationException in WPF, so OkPressed checks this flag first.
        /// </summary>
        private bool shownModeless;

        public DisasterRecoveryFlowSelectionWindow()
        {
            InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, ManagementStrings.SelectAction());
            MirageResourceDictionary.SetDescription(GetTemplateChild, ManagementStrings.SelectDisasterRecoveryAction());

            okButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            this.okButton.Click += new RoutedEventHandler(this.OkPressed);
            // No action is chosen yet, so OK stays off until RadioButtonSelected enables it.
            okButton.IsEnabled = false;

            if (disableRestore)
            {
                ReplaceHarddiskButton.IsEnabled = false;
                ReplaceMachineButton.IsChecked = true;
            }
        }

        public bool IsReplaceHardDiskSelected
        {
            // IsChecked is a nullable bool; comparing it with true turns both null and false into
            // false.
            get { return this.ReplaceHarddiskButton.IsChecked == true; }
        }

        public event Action<object> OnCommit;

        public void DisableRestore()
        {
            // A non-null okButton means OnApplyTemplate has already run, so the buttons can be
            // changed now.
            if (okButton != null)
            {
                ReplaceHarddiskButton.IsEnabled = false;
                ReplaceMachineButton.IsChecked = true;
            }
            else
            {
                disableRestore = true;
            }
        }

        private void OkPressed(object sender, RoutedEventArgs e)
        {
            okButton.IsEnabled = false;

            // Copying the event to a local means the null check and the call see the same
            // delegate.
            Action<object> handler = OnCommit;
            if (handler != null)
            {
                handler.Invoke(this);
            }

            if (!shownModeless)
            {
                this.DialogResult = true;
            }
            this.Close();
        }

        private void RadioButtonSelected(object sender, RoutedEventArgs e)
        {
            this.okButton.IsEnabled = true;
        }

        #region IDisasterRecoveryFlowSelectionWindow Members

        void IDisasterRecoveryFlowSelectionWindow.Show()
        {
            shownModeless = true;
            base.Show();
        }

        /// <summary>
        /// The explicit interface members forward to the Window members, so callers using the
        /// interface get standard window behavior.
        /// </summary>
        bool? IManagementWindow.ShowDialog()
        {
            return ShowDialog();
        }

        void IManagementWindow.Close()
        {
            base.Close();
        }

        event System.ComponentModel.CancelEventHandler IManagementWindow.Closing
        {
            add { base.Closing += value; }
            remove { base.Closing -= value; }
        }

        #endregion
    }
}
