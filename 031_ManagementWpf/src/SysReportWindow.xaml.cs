/*
 * A dialog that gathers system report settings: the report type from radio buttons, and either a
 * UNC share path or FTP server, user and password. The OK button comes from the window template,
 * so it is null until OnApplyTemplate, and ValidateButtons and AlignDestinationChoiceFields do
 * nothing before then. OK stays enabled only while the selected destination has a non-blank
 * address. Pressing OK disables the button and calls the OnCommit handlers with the window, and
 * setting a non-empty ErrorMessage re-enables it for a retry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon.Windows;

namespace Management.Wpf
{
    public partial class SysReportWindow : Window, ISysReportWindow
    {
        #region Data Members

        private readonly IList<ContainerId> containerIds;
        private readonly String title;
        private readonly String description;
        /// <summary>
        /// Holds the combined OnCommit handlers, which the event accessors update through
        /// compare-exchange.
        /// </summary>
        private Action<Object> cc;
        /// <summary>
        /// Looked up from the template in OnApplyTemplate and null before that, which the
        /// validation methods check for.
        /// </summary>
        private Button OkButton;

        #endregion

        #region Constructors

        public SysReportWindow(IList<ContainerId> containerIds, String title,
                               String description, String initialText, int maxLength)
        {
            this.containerIds = containerIds;
            this.title = title;
            this.description = description;
            Init(initialText);
            // Set after Init because textField only exists once InitializeComponent has run.
            textField.MaxLength = maxLength;
        }

        private void Init(String initialText)
        {
            InitializeComponent();

            if (initialText != null)
            {
                textField.Text = initialText;
            }
            textField.Focus();
            // Focusing and selecting everything lets the first keystroke replace the initial text.
            textField.SelectAll();
            labelUncPath.Content = ManagementStrings.UncPath();
        }

        private void OkPressed(Object sender, RoutedEventArgs e)
        {
            // Disabling first stops a second click from committing twice; only ErrorMessage turns
            // the button back on.
            OkButton.IsEnabled = false;
            if (cc != null)
            {
                 cc(this);
            }
        }

        #endregion

        #region Properties

        public String TextField
        {
            // Returns trimmed text, unlike RemoteAddress, which returns the share text untrimmed.
            get { return textField.Text.Trim(); }
            set { textField.Text = value; }
        }

        public String TextFieldDefault
        {
            get { return textField.DefaultText.Trim(); }
            set { textField.DefaultText = value; }
        }

        public String ErrorMessage
        {
            set
            {
                MirageResourceDictionary.SetWarning(GetTemplateChild, value);
                // Any value other than the empty string re-enables OK, and that includes null.
                if (value != String.Empty)
                {
                    OkButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Each accessor reads cc, builds the new combined list and stores it only if cc still
        /// holds the value it read. If another subscriber changed cc in between, CompareExchange
        /// returns that newer list and the loop retries on it.
        /// </summary>
        public event Action<Object> OnCommit
        {
            add
            {
                Action<Object> previous = cc;
                Action<Object> current;
                do
                {
                    current = previous;
                    var nc = (Action<Object>)Delegate.Combine(current, value);
                    previous = System.Threading.Interlocked.CompareExchange(ref cc, nc, current);
                }
                while (previous != current);
            }
            remove
            {
                Action<Object> previous = cc;
                Action<Object> current;
                do
                {
                    current = previous;
                    var nc = (Action<Object>)Delegate.Remove(current, value);
                    previous = System.Threading.Interlocked.CompareExchange(ref cc, nc, current);
                }
                while (previous != current);
            }
        }

        public String Message
        {
            get { return String.Empty; }
            set { }
        }

        #endregion

        /// <summary>
        /// This is the first point where template parts exist, so the titles, description and OK
        /// button are wired here and the button state is then computed for the initial input.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Title = title;
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, title);
            MirageResourceDictionary.SetDescription(GetTemplateChild, description);
            OkButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            OkButton.Click += OkPressed;

            ValidateButtons();
        }

        #region Sysreport

        /// <summary>
        /// Enable/Disable the OK button.
        ///</summary>
        private void ValidateButtons()
        {
            if (OkButton == null)
            {
                return;
            }

            // Whitespace counts as empty, so an address of "  " trims to length 0 and leaves OK
            // disabled.
            OkButton.IsEnabled = RemoteAddress != null && RemoteAddress.Trim().Length > 0;
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateButtons();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ValidateButtons();
        }

        public IList<ContainerId> ContainerIds
        {
            get { return containerIds; }
        }

        public SysreportType Type
        {
            get
            {
                // Logs takes precedence. Otherwise Medium is returned if its radio is checked, and
                // with neither checked the result is Full.
                if (logRadio.IsChecked == true)
                {
                    return SysreportType.Logs;
                }

                return medRadio.IsChecked == true ? SysreportType.Medium : SysreportType.Full;
            }
        }
        
        public SysreportDestinationType DestinationType
        {
            get    
            {
                // An unchecked or indeterminate share choice both mean FTP.
                return choiceDestinationShare.IsChecked != true ? SysreportDestinationType.Ftp : SysreportDestinationType.Share;
            }
        }

        public String RemoteAddress
        {
            get
            {
                return choiceDestinationShare.IsChecked != true ? ftpServer.Text : textField.Text;
            }
        }

        public String Username
        {
            get { return ftpUser.Text; }
        }

        public String Password
        {
            get { return ftpPassword.Password; }
        }

        private void DestinationShare_Checked(object sender, RoutedEventArgs e)
        {
            AlignDestinationChoiceFields(true);
        }

        private void DestinationFtp_Checked(object sender, RoutedEventArgs e)
        {
            AlignDestinationChoiceFields(false);
        }

        /// <summary>
        /// Enables either the share fields or the FTP fields, never both. Validation then reruns
        /// because RemoteAddress now reads from the other field.
        /// </summary>
        private void AlignDestinationChoiceFields(bool isShare)
        {
            if (OkButton == null)
            {
                return;
            }

            labelUncPath.IsEnabled = isShare;
            textField.IsEnabled = isShare;
            labelFtpServer.IsEnabled = !isShare;
            ftpServer.IsEnabled = !isShare;
            labelFtpUser.IsEnabled = !isShare;
            ftpUser.IsEnabled = !isShare;
            labelFtpPassword.IsEnabled = !isShare;
            ftpPassword.IsEnabled = !isShare;
            ValidateButtons();
        }

        #endregion
    }
}
