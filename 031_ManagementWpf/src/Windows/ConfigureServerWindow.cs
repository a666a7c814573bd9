using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// A server's settings: its connection limit, port and SSL certificate. Numbers that do not
    /// parse read as 0, which the presenter rejects.
    /// </summary>
    public class ConfigureServerWindow : Window, IConfigureServerWindow
    {
        private readonly ServerNode node;
        private readonly TextBox connections = new TextBox();
        private readonly TextBox port = new TextBox();
        private readonly CheckBox useSsl = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBox issuer = new TextBox();
        private readonly TextBox subject = new TextBox();
        private Button okButton;

        public ConfigureServerWindow(ServerNode node)
        {
            this.node = node;
            FormRows.SetDialogStyle(this);
            Content = FormRows.Create(
                ManagementStrings.Connections(), connections,
                ManagementStrings.Port(), port,
                ManagementStrings.UseSsl(), useSsl,
                ManagementStrings.CertificateIssuer(), issuer,
                ManagementStrings.CertificateSubject(), subject);

            connections.Text = node.MaxConnections.ToString();
            port.Text = node.BindPort.ToString();
            useSsl.IsChecked = node.UseSslTransport;
            issuer.Text = node.CertificateIssuerName;
            subject.Text = node.CertificateSubjectName;
        }

        private static int Parse(string text)
        {
            int value;
            return int.TryParse(text.Trim(), out value) ? value : 0;
        }

        public event Action<object> OnCommit;

        public int Connections
        {
            get { return Parse(connections.Text); }
            set { connections.Text = value.ToString(); }
        }

        public int ServerId
        {
            get { return node.ID; }
        }

        public string ErrorMessage
        {
            set
            {
                MirageResourceDictionary.SetWarning(GetTemplateChild, value);
                // A shown error lets the user correct the values and commit again.
                if (!string.IsNullOrEmpty(value) && okButton != null)
                    okButton.IsEnabled = true;
            }
        }

        public int Port
        {
            get { return Parse(port.Text); }
            set { port.Text = value.ToString(); }
        }

        public string CertificateIssuer
        {
            get { return issuer.Text; }
            set { issuer.Text = value; }
        }

        public string CertificateSubject
        {
            get { return subject.Text; }
            set { subject.Text = value; }
        }

        public bool UseSsl
        {
            get { return useSsl.IsChecked == true; }
            set { useSsl.IsChecked = value; }
        }

        public ServerNode OriginalServerNode
        {
            get { return node; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Title = ManagementStrings.ServerConfiguration();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, ManagementStrings.ServerConfiguration());
            okButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            okButton.Click += (sender, e) =>
            {
                okButton.IsEnabled = false;
                if (OnCommit != null)
                    OnCommit(this);
            };
        }
    }
}
