/*
 * Runs a license-entry window: an outside validator decides whether the template's OK button is
 * enabled, and a click on it raises a commit event. Template parts are fetched in OnApplyTemplate,
 * which also sets the initialized flag, so a commit or error message that comes before then is
 * ignored. Validation runs once, when the template applies. Hyperlink clicks and commits go to
 * subscribers with the window itself as the argument.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;
using Management.Wpf.Controls;
using Ralsalia.Common;

namespace Management.Wpf
{
    public partial class MirageLicenseStandaloneWindow : Window, IMirageLicenseStandaloneWindow
    {
        public event Action<object> OnCommit;
        public event Action<object> OnHyperlinkClick;
        public event Func<object, bool> OnValidate;

        private Button okButton;
        /// <summary>
        /// Stays false until OnApplyTemplate has found the OK button, and guards code that needs
        /// template parts.
        /// </summary>
        private bool initialized;

        public MirageLicenseStandaloneWindow() {
            InitializeComponent();
            initialized = false;
        }

        private void OkPressed(object sender, RoutedEventArgs e) {
            // The button is disabled first, so repeated clicks cannot raise OnCommit again.
            okButton.IsEnabled = false;
            if(initialized) {
                OnCommit.Invoke(this);
            }
        }

        public IMirageLicenseControl LicenseControl {
            get { return licenseControl; }
        }

        public string HyperlinkUrl {
            // The URL comes from the link declared in the XAML.
            get { return LicenseLink.NavigateUri.AbsoluteUri; }
        }

        public string ErrorMessage {
            set {
                if(initialized) {
                    MirageResourceDictionary.SetWarning(GetTemplateChild, value);
                }
            }
        }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();

            Title = ManagementStrings.LicenseRequired();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, ManagementStrings.UpdateLicenseInformation());

            okButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            okButton.Click += OkPressed;

            // Set only once okButton exists, because OkPressed and ValidateInput rely on it.
            initialized = true;

            ValidateInput();
        }

        private void ValidateInput() {
            if(OnValidate != null) {
                okButton.IsEnabled = OnValidate.Invoke(this);
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e) {
            if(OnHyperlinkClick != null) {
                OnHyperlinkClick.Invoke(this);
            }
        }
    }
}
