/*
 * Collects a gateway address, a port and an activation code in a dialog and hands them to whoever
 * subscribes to OnCommit. The OK and Cancel buttons live in the window template, so they exist
 * only after OnApplyTemplate runs. Text edits re-check whether OK may be enabled and clear any
 * shown warning.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon;
using Management.ClientCommon.Windows;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for GatewayWindow.xaml
    /// </summary>
    public partial class GatewayWindow : Window, IGatewayWindow
    {
        /// <summary>
        /// Backing value for ConfigPort, set to 1001 by the constructor.
        /// </summary>
        int Port;

        public string GatewayAddress { get { return AddressText.Text; } set { AddressText.Text = value; } }

        /// <summary>
        /// When the text is not a valid integer, TryParse writes 0 into Port, so "abc" replaces
        /// 1001 with 0.
        /// </summary>
        public string ConfigPort { get { return Port.ToString(); } set { Int32.TryParse(value, out Port); } }

        public string Password { get { return PasswordText.Password; } set { PasswordText.Password = value; } }

        public GatewayWindow()
        {
            InitializeComponent();
            Port = 1001;
            AddressLabel.Content = Ralsalia.Common.ManagementStrings.GatewayAddress() + ":";
            PasswordLabel.Content = Ralsalia.Common.ManagementStrings.ActivationCode() + ":";
            PasswordExplainLabel.Content = Ralsalia.Common.ManagementStrings.ActivationCodeExplaination();
        }

        /// <summary>
        /// Write-only: the warning is shown in the templated chrome, and setting an empty string
        /// clears it.
        /// </summary>
        public string ErrorMessage
        {
            set
            {
                MirageResourceDictionary.SetWarning(this.GetTemplateChild, value);
            }
        }

        void OkPressed(object sender, RoutedEventArgs e)
        {
            // Disabled first so a second click cannot commit again while the handler runs; later
            // typing re-enables it through ValidateButtons.
            OkButton.IsEnabled = false;
            if (OnCommit != null)
                OnCommit(this);
        }

        void TextChanged(object sender, RoutedEventArgs e)
        {
            ValidateButtons();
            clearErrorMessage();
        }

        void ValidateButtons()
        {
            // Text events can arrive before the template is applied, when OkButton is still null.
            if (OkButton == null)
                return;
            OkButton.IsEnabled = !GatewayAddress.IsEmpty() && !ConfigPort.IsEmpty() && !Password.IsEmpty();
        }

        void clearErrorMessage()
        {
            // The warning is cleared only while the window is visible.
            if (IsVisible)
                ErrorMessage = String.Empty;
        }

        public event Action<IGatewayWindow> OnCommit;

        #region IManagementWindow Members

        /// <summary>
        /// Explicit interface members forward to the matching Window members.
        /// </summary>
        System.Nullable<bool> IManagementWindow.ShowDialog()
        {
            return ShowDialog();
        }

        void IManagementWindow.Close()
        {
            Close();
        }

        event System.ComponentModel.CancelEventHandler IManagementWindow.Closing
        {
            add { Closing += value; }
            remove { Closing -= value; }
        }
        #endregion

        Button OkButton;
        Button CancelButton;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Title = Ralsalia.Common.ManagementStrings.Add();
            MirageResourceDictionary.SetWindowTitle(this.GetTemplateChild, Ralsalia.Common.ManagementStrings.AddAGateway());
            // Click is wired here because the button exists only once the template is applied;
            // ValidateButtons then sets its initial enabled state.
            OkButton = MirageResourceDictionary.GetOkButton(this.GetTemplateChild);
            OkButton.Click += OkPressed;
            CancelButton = MirageResourceDictionary.GetCancelButton(this.GetTemplateChild);
            ValidateButtons();
        }
    }
}
