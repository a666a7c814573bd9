using System;
using System.Windows;
using System.Windows.Controls;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon.Windows;

namespace Ralsalia.Management.Wpf
{
    /// <summary>
    /// Interaction logic for ConfigureGatewayServerWindow.xaml
    /// </summary>
    public partial class ConfigureGatewayServerWindow : Window, IConfigureGatewayServerWindow
    {
        /// <summary>
        /// The node passed in is the source of the displayed values. UpdateNode writes into
        /// whatever node it is given.
        /// </summary>
        private GatewayServerNode gatewayServerNode;
        private Button okButton;

        public ConfigureGatewayServerWindow(GatewayServerNode gatewayServerNode)
        {
            this.gatewayServerNode = gatewayServerNode;
            InitializeComponent();

            GeneralTitle.Content = ManagementStrings.GeneralConfiguration();
            GatewayServerTitle.Content = ManagementStrings.GatewayServer() + ":";
            GatewayPortTitle.Content = ManagementStrings.GatewayPort() + ":";
            UpstreamServerTitle.Content = ManagementStrings.UpstreamServer() + ":";
            ServerPortTitle.Content = ManagementStrings.Port() + ":";
            SessionTimeoutTitle.Content = ManagementStrings.SessionTimeout() + ":";

            LDAPConfigurationTitle.Content = ManagementStrings.AuthenticationConfiguration();
            AuthServerTitle.Content = ManagementStrings.AuthServer() + ":";
            LdapsEnabledTitle.Content = ManagementStrings.LdapsEnabled() + ":";
            AuthUserTitle.Content = ManagementStrings.BindUser() + ":";
            AuthUserPasswdTitle.Content = ManagementStrings.AuthUserPasswd() + ":";

            UpdateGatewayConfigurations();
        }

        public GatewayServerNode OriginalGatewayServerNode
        {
            get { return gatewayServerNode; }
            set { gatewayServerNode = value; }
        }

        /// <summary> Updates the displayed gateway and server information from the intenal GatewayServerNode. </summary>
        private void UpdateGatewayConfigurations()
        {

            GatewayServer.Text = GetString(gatewayServerNode.Server);
            GatewayPort.Text = GetString(gatewayServerNode.ConfigPort);
            UpServer.Text = GetString(gatewayServerNode.MirageServer);
            ServerPort.Text = GetString(gatewayServerNode.Port);

            // TokenTime is stored in seconds and shown in hours with two decimals. For example,
            // 5400 becomes "1.50". The format follows the current culture.
            SessionTimeOut.Text = GetString(string.Format("{0:n2}", (gatewayServerNode.TokenTime / 3600.0)));


            LdapsEnabledButton.IsChecked = gatewayServerNode.Ldaps;

            AuthServer.Text = GetString(gatewayServerNode.LdapServer);
            AuthUser.Text = GetString(gatewayServerNode.LdapUser);
            // The stored password is never shown. The box stays disabled until the bind user or
            // the auth server text changes.
            AuthUserPasswd.IsEnabled = false;
        }

        private string GetString(object obj)
        {
            if (obj == null) return "";
            return obj.ToString();
        }

        private void OkPressed(object sender, RoutedEventArgs e)
        {
            // OK is disabled while the commit runs to block a double submit. An error message or
            // RenableOKBtn turns it back on.
            okButton.IsEnabled = false;
            if (OnCommit != null)
            {
                OnCommit(this);
            }
        }

        

        private void clearErrorMessage()
        {
            // While the constructor fills the fields, the window is not visible. The template, and
            // so the warning target, may not exist yet.
            if (IsVisible == true)
            {
                ErrorMessage = string.Empty;
            }
        }

        private void validateButtons()
        {
            // okButton is null until OnApplyTemplate, and TextChanged fires during construction.
            if (okButton != null)
            {
                okButton.IsEnabled = true;
                
            }
        }

        private void TextChanged(Object sender, TextChangedEventArgs args)
        {
            // Changing the bind identity or the server allows a new password to be entered.
            if (sender == AuthUser || sender == AuthServer)
            {
                AuthUserPasswd.IsEnabled = true;
            }
            clearErrorMessage();
            validateButtons();
        }

        #region IConfigureGatewayServerWindow Members

        public int GatewayServerId
        {
            get { return gatewayServerNode.ID; }
        }

        public string ErrorMessage
        {
            set { 
                MirageResourceDictionary.SetWarning(GetTemplateChild, value);
                // A non-empty error re-enables OK so that the user can retry after a failed
                // commit.
                if (value != string.Empty)
                {
                    okButton.IsEnabled = true;
                }
            }
        }

        public event Action<object> OnCommit;
        #endregion

        /// <summary> Template applied. Sets the window title and hooks up the OK button.</summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this.Title = ManagementStrings.GatewayServerConfiguration();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, ManagementStrings.GatewayServerConfiguration());

            okButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            okButton.Click += new RoutedEventHandler(OkPressed);
        }

        public GatewayServerNode UpdateNode(GatewayServerNode node)
        {

            // Any empty required field makes the whole update return null, and the node is left
            // untouched.
            if (string.IsNullOrEmpty(UpServer.Text) || string.IsNullOrEmpty(ServerPort.Text) || string.IsNullOrEmpty(SessionTimeOut.Text) || string.IsNullOrEmpty(AuthServer.Text) || string.IsNullOrEmpty(AuthUser.Text) || string.IsNullOrEmpty(GatewayServer.Text) || string.IsNullOrEmpty(GatewayPort.Text))
            {
                return null;
            }
            try
            {
                // Fields are assigned in order. If a parse fails partway, the node keeps the
                // fields already set, and the method returns null.
                node.Server = GatewayServer.Text;
                node.ConfigPort = Int32.Parse(GatewayPort.Text);
                node.MirageServer = UpServer.Text;
                node.Port = Int32.Parse(ServerPort.Text);
                // The hours are converted back to seconds and truncated. For example, "1.5"
                // becomes 5400.
                node.TokenTime = (long)(Double.Parse(SessionTimeOut.Text) * 3600);
                node.Ldaps = LdapsEnabledButton.IsChecked.Value;
                node.LdapServer = AuthServer.Text;
                node.LdapUser = AuthUser.Text;
                // The password is sent only if the box was enabled and is non-empty, so the stored
                // password is otherwise kept.
                if ((AuthUserPasswd.IsEnabled == true && !String.IsNullOrEmpty(AuthUserPasswd.Password)))
                {
                    node.LDAPUserPassword = AuthUserPasswd.Password;
                }

                return node;
            }
            catch (Exception e)
            {
                // Fatal exceptions propagate. Any other error, such as a bad number format,
                // results in null.
                ExceptionUtils.ReThrowExceptionIfFatal(e);
                return null;
            }
        }

        public void RenableOKBtn()
        {
            okButton.IsEnabled = true;
        }
    }
}
