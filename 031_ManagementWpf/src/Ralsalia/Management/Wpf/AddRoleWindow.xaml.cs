using System;
using System.Windows;
using System.Windows.Controls;
using Ralsalia.Common;
using Management.ClientCommon.Windows;

namespace Ralsalia.Management.Wpf
{
    /// <summary>
    /// Interaction logic for AddRoleWindow.xaml
    /// </summary>
    public partial class AddRoleWindow : Window, IAddRoleWindow
    {
        /// <summary>
        /// This is taken from the window template in OnApplyTemplate. It is null until then.
        /// </summary>
        private Button OkButton;

        public AddRoleWindow()
        {
            InitializeComponent();
            RoleNameText.Focus();
        }

        public string ErrorMessage
        {
            set { MirageResourceDictionary.SetWarning(GetTemplateChild, value); }
        }

        public string RoleName
        {
            set { RoleNameText.Text = value; }
            // The name is returned trimmed, so leading or trailing spaces never reach a commit.
            get { return RoleNameText.Text != null ? RoleNameText.Text.Trim() : null; }
        }

        public string RoleDescription
        {
            set { RoleDescText.Text = value; }
            get { return RoleDescText.Text; }
        }

        private void OkPressed(object sender, RoutedEventArgs e)
        {
            if (OnCommit != null) OnCommit(this);
        }

        private void RoleNameText_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateButtons();
        }

        public event Action<object> OnCommit;

        /// <summary>
        /// The OK button exists only once the template is applied. It is wired here, and its
        /// initial state is set here too.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this.Title = ManagementStrings.AddARole();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, ManagementStrings.AddARole());
            MirageResourceDictionary.SetDescription(GetTemplateChild, ManagementStrings.AddARole());

            OkButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            OkButton.Click += new RoutedEventHandler(OkPressed);
            // This leaves OK disabled for an empty name before the user types anything.
            ValidateButtons();
        }

        /// <summary>
        /// Each TextChanged calls this. A name that is empty or all whitespace disables OK, for
        /// example "   ".
        /// </summary>
        private void ValidateButtons()
        {
            OkButton.IsEnabled =
                (RoleName != null) &&
                (RoleName.Trim().Length > 0);
        }
    }
}
