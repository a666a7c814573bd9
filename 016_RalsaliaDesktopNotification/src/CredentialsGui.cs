/*
 * Drives a Windows Forms dialog that collects a username and password for one of several
 * AuthenticateType modes and hands them to T.Self.GetTellerLogic().SupplyCredentials. Show sets
 * the mode, resets the form and either resends a cached pair at once or pre-fills the current
 * Windows account and shows the form. The caller then reports the outcome through
 * OnActivateSuccess or OnActivateFailure. The mode, the cached pair and the control states carry
 * over between calls, because closing by the user only hides the form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.Principal;
using System.ComponentModel;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Notification
{
    public class CredentialsGui : Form
    {
        /// <summary>
        /// Warning text longer than this is cut to this many characters plus "...", so a warning is
        /// at most 53 characters.
        /// </summary>
        const int MaxMessageLength = 50;

        /// <summary>
        /// Set by Show and read by every mode-dependent helper; until the first Show it is
        /// CreateCvd.
        /// </summary>
        private AuthenticateType authenticationType = AuthenticateType.CreateCvd;

        // Username and password that last succeeded on auth stored for use when ralsalia user re-authenticates ralsalia during a password change
        private string lastSuccessfulUsername;
        private string lastSuccessfulPassword;
        /// <summary>
        /// True only while lastSuccessfulUsername and lastSuccessfulPassword hold a pair saved by
        /// CacheUserInputIfAppropriate; ClearCachedUserInput resets all three together.
        /// </summary>
        private bool cachedUserInput;


        public CredentialsGui()
        {
            InitializeComponent();

            //for brand
            string brandName = Brand.GetBrandedProductName();
            // The replacement only affects the designer-loaded label text; Show later overwrites
            // customText through SetUserMessage.
            if (brandName != NotifyResources.NonBrandedProductName)
            {
                customText.Text = customText.Text.Replace(NotifyResources.ProductName, Brand.GetProductName());
            }
        }

        #region Public methods

        public void Show(string userMessage, AuthenticateType newAuthenticationType)
        {
            authenticationType = newAuthenticationType;
            // The form is reset before the cache check, so a cached send still leaves the controls
            // in the authenticating state set by SendUserInputAndHide.
            UpdateUIAndEnableInput(userMessage);
            if (SendCachedUserInputIfAvailable())
            {
                return;
            }

            using (WindowsIdentity ID = WindowsIdentity.GetCurrent())
            {
                usernameTextBox.Text = ID.Name;
            }

            ShowOnTop();
        }

        public void ShowOnTop()
        {
            // After the form is shown and brought forward, focus moves to the password box,
            // because the username is normally pre-filled by Show.
            Show();
            Focus();
            GuiUtils.BringToTop(this);
            this.passwordTextBox.Focus();
        }

        public void OnActivateSuccess()
        {
            // AllowCloseOnly leaves only a Close button if the form is shown again before the next
            // Show.
            SetStatusLabel(SuccessStatusMessage());
            AllowCloseOnly();
            // Runs before Hide and reads the text boxes, which still hold what the user submitted
            // because SendUserInputAndHide does not clear them.
            CacheUserInputIfAppropriate(usernameTextBox.Text, passwordTextBox.Text);
            Hide();
        }

        public void OnActivateFailure(ServerError error)
        {   
            // A failed attempt drops any cached pair, so the next CreateCvd Show prompts the user
            // instead of resending.
            ClearCachedUserInput();

            SetStatusWithWarning(TranslateError(error));
            
            // The text boxes are not reset here, so the user can correct the rejected values and
            // press OK again.
            EnableInput();
            ShowOnTop();
        }

        #endregion

        #region Data Users

        private void SendUserInputAndHide(string username, string password)
        {
            // The mode passed along is the one set by the latest Show, so the outcome callback
            // refers to that mode.
            T.Self.GetTellerLogic().SupplyCredentials(T.Self.GetCurrentUserSid(), username, password, authenticationType);
            SetControlsAuthenticatingMode();
            Hide();
        }

        // Either sends the credentials that the user previously successfully logged in with, and returns true 
        // or returns false to indicate that this does not apply
        private bool SendCachedUserInputIfAvailable()
        {
            if (ShouldUseOfCachedUserInput())
            {
                // Take the password and username that successfully authenticated last time and reuse them in the hope that they will authenticate successfully again
                SendUserInputAndHide(lastSuccessfulUsername, lastSuccessfulPassword);
                return true;
            }

            return false;
        }

        private bool ShouldUseOfCachedUserInput()
        {
            // Cached credentials are replayed only in CreateCvd mode; External and WebAccess
            // always show the form.
            return authenticationType == AuthenticateType.CreateCvd && cachedUserInput;
        }

        private bool ShouldSaveCacheUserInput()
        {
            // Saved only after a RalsaliaUser login, and only when nothing is cached yet, so a
            // later success never overwrites the first saved pair.
            return authenticationType == AuthenticateType.External && !cachedUserInput;
        }

        #endregion

        #region GUI Private Methods

        private void CorrectControlSizes()
        {
            // The inputs stretch to the table's right edge minus a 10-pixel margin; a 400-pixel
            // table with a text box at X 90 gives 300, and the button panel gets 304.
            int width = tableLayoutPanel1.Width - usernameTextBox.Location.X - 10;
            usernameTextBox.Size = new System.Drawing.Size(width, usernameTextBox.Size.Height);
            passwordTextBox.Size = new System.Drawing.Size(width, passwordTextBox.Size.Height);
            customText.Size = new System.Drawing.Size(width, customText.Size.Height);
            flowLayoutPanel1.Size = new System.Drawing.Size(width + 4, flowLayoutPanel1.Size.Height);
        }

        private string DefaultUserMessage(AuthenticateType type)
        {
            string message;
            // CreateCvd and any unlisted mode fall to the default case and get the Cvd
            // auto-creation text.
            switch (type)
            {
                case AuthenticateType.External:
                    message = Ralsalia.Common.Resources.UserMessages.DefaultLoginMessage;
                    break;
                case AuthenticateType.WebAccess:
                    message = Ralsalia.Common.Resources.UserMessages.DefaultWebAccessActivationMessage;
                    break;
                default:
                    message = Ralsalia.Common.Resources.UserMessages.DefaultCvdAutoCreationMessage;
                    break;

            }
            return T.Self.Rebrand(message);
        }

        private string SuccessStatusMessage()
        {
            if (authenticationType == AuthenticateType.External)
            {
                return NotifyResources.LoginSuccessfully;
            }
            else
            {
                return NotifyResources.AuthenticationSuccessful;
            }
        }

        private string TranslateError(ServerError error)
        {
            if (error.ErrorCode == ServerError.Code.UserAuthenticationFailed)
            {
                // Relies on errors with this code being UserAuthenticationError; Win32Exception
                // turns its Win32 code into the system's message text.
                UserAuthenticationError osError = (UserAuthenticationError) error;
                return new System.ComponentModel.Win32Exception(osError.Win32Error).Message;
            }
            else
            {
                int errno = ConvertErrorCodeBecauseTwoErrorCodesCantHaveSameMessage(error);
                string TransactionErrorString = new Ralsalia.Common.Resources.DisplayEnums.TransactionStatusStringEnum().ToString(errno);
                // When the display enum has no text for the code, the enum name of the server code
                // is shown instead.
                if (string.IsNullOrEmpty(TransactionErrorString))
                {
                    TransactionErrorString = error.ErrorCode.ToString();
                }

                // Either way the text is placed into the FileLevelRestoreServerError format
                // string.
                return string.Format(Ralsalia.Common.Resources.UserMessages.FileLevelRestoreServerError, TransactionErrorString);
            }
        }

        private static int ConvertErrorCodeBecauseTwoErrorCodesCantHaveSameMessage(ServerError error)
        {
            // The two listed codes are moved to their own display-enum members so they get
            // separate messages; every other code passes through as its integer value.
            switch (error.ErrorCode)
            {
                case ServerError.Code.AccinstGuidAlreadyInUse:
                    return (int)Ralsalia.Common.Resources.DisplayEnums.TransactionStatusStringEnum.ErrorsCodes.AccinstMobileIdAlreadyInUse;
                case ServerError.Code.AccinstUserCannotCreateMobileId:
                    return (int)Ralsalia.Common.Resources.DisplayEnums.TransactionStatusStringEnum.ErrorsCodes.AccinstUserCannotCreateMobileIdForUser;
                default:
                    return (int) error.ErrorCode;
            }
        }

        private void SetControlsAuthenticatingMode()
        {
            DisableInput();
            // Called after the text has been read, because the disabled boxes are not cleared and
            // OnActivateSuccess reads them later.
            SetStatusLabel(AuthenticatingStatusMessage());
        }

        private string AuthenticatingStatusMessage()
        {
            if (authenticationType == AuthenticateType.External)
            {
                return NotifyResources.Logging;
            }
            else
            {
                return NotifyResources.Authenticating;
            }
        }

        private void SetStatusWithWarning(String message)
        {
            // For example, an 80-character message becomes its first 50 characters followed by
            // "...".
            if(message.Length > MaxMessageLength)
            {
                message = message.Substring(0, MaxMessageLength) + "...";
            }
            statusLabel.Text = message;
            statusLabel.Image = NotificationResources.GetBitmap("WarningImage");
        }

        private void SetStatusLabel(String message)
        {
            statusLabel.Text = message;
            // Clearing the image removes a warning icon left by SetStatusWithWarning.
            statusLabel.Image = null;
        }

        private void DisableInput()
        {
            usernameTextBox.Enabled = false;
            passwordTextBox.Enabled = false;
            okButton.Enabled = false;
            cancelButton.Enabled = false;
        }

        /// <summary>
        /// Unlike DisableInput, this hides OK instead of disabling it and relabels Cancel, so
        /// EnableInput and SetButtonsText must undo both.
        /// </summary>
        private void AllowCloseOnly()
        {
            usernameTextBox.Enabled = false;
            passwordTextBox.Enabled = false;
            okButton.Visible = false;
            cancelButton.Enabled = true;
            cancelButton.Text = NotifyResources.Close;
        }

        private void ResetTextboxes()
        {
            usernameTextBox.Text = "";
            passwordTextBox.Text = "";
        }

        private void EnableInput()
        {
            usernameTextBox.Enabled = true;
            passwordTextBox.Enabled = true;
            // Visible is restored as well as Enabled, because AllowCloseOnly hides the OK button.
            okButton.Visible = true;
            okButton.Enabled = true;
            cancelButton.Enabled = true;
        }

        private void UpdateUIAndEnableInput(string userMessage)
        {
            // The order matters: the title, message and picture depend on authenticationType,
            // which Show sets before calling this.
            SetWindowTitle();
            SetUserMessage(userMessage);
            SetPictureBox();
            SetStatusLabel("");
            ResetTextboxes();
            EnableInput();
            SetButtonsText();
            CorrectControlSizes();
        }

        private void SetButtonsText()
        {
            // Reapplying the designer resources puts back the button text, undoing the Close label
            // set by AllowCloseOnly.
            ComponentResourceManager resources = new ComponentResourceManager(typeof(CredentialsGui));
            resources.ApplyResources(this.okButton, "okButton");
            resources.ApplyResources(this.cancelButton, "cancelButton");
        }

        private void SetWindowTitle()
        {
            // A mode outside these three leaves the title unchanged from the previous Show.
            switch (authenticationType)
            {
                case AuthenticateType.CreateCvd:
                    Text = String.Format(NotifyResources.CredentialsTitleFormat, Brand.GetBrandedProductName());
                    break;
                case AuthenticateType.External:
                    Text = String.Format(NotifyResources.LoginTitleFormat, Brand.GetBrandedProductName());
                    break;
                case AuthenticateType.WebAccess:
                    Text = String.Format(NotifyResources.WebAccessCredentialsTitleFormat, Brand.GetBrandedProductName());
                    break;
            }
        }

        private void SetPictureBox()
        {
            // Only WebAccess has its own image; every other mode uses the CreateCvd one.
            if (authenticationType != AuthenticateType.WebAccess)
            {
                pictureBox.Image = NotificationResources.GetBitmap("CredentialsCreateCvd");
            }
            else
            {
                pictureBox.Image = NotificationResources.GetBitmap("CredentialsWebAccess");
            }
        }

        private void SetUserMessage(string userMessage)
        {
            // Null and empty both fall back to the mode's default text, which is passed through
            // T.Self.Rebrand.
            if (String.IsNullOrEmpty(userMessage))
            {
                userMessage = DefaultUserMessage(authenticationType);
            }

            customText.Text = userMessage;
        }

        private void ClearCachedUserInput()
        {
            cachedUserInput = false;
            lastSuccessfulUsername = null;
            lastSuccessfulPassword = null;
        }

        private void CacheUserInputIfAppropriate(string username, string password)
        {
            if (!ShouldSaveCacheUserInput())
            {
                return;
            }

            // Save the password and username for later use if the user needs to reauthenticate
            cachedUserInput = true;
            lastSuccessfulUsername = username;
            lastSuccessfulPassword = password;
        }

        #endregion

        #region Events

        private void passwordTextBox_Enter(object sender, EventArgs e)
        {
            passwordTextBox.SelectAll();
        }

        private void usernameTextBox_Enter(object sender, EventArgs e)
        {
            usernameTextBox.SelectAll();
        }

        private void CredentialsGui_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing by the user only hides the form so it and its cached state can be reused;
            // other reasons, such as application exit, let the close proceed.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                Hide();
                e.Cancel = true;
            }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            SendUserInputAndHide(usernameTextBox.Text, passwordTextBox.Text);
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Cancel only hides the form; nothing is sent.
            Hide();
        }

        #endregion

        #region Windows Form Designer generated code

        private IContainer components = null;

        /// <summary>
        /// components holds designer-created components that need disposal; the controls themselves
        /// are disposed by the base Form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls from the form's resources and places them in a table: the picture
        /// and message on row 0, username and password on rows 1 and 2, and the buttons on row 4.
        /// AcceptButton is set to OK, so Enter submits.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(CredentialsGui));
            this.statusStrip = new StatusStrip();
            this.statusLabel = new ToolStripStatusLabel();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.customText = new Label();
            this.pictureBox = new PictureBox();
            this.usernameLabel = new Label();
            this.usernameTextBox = new TextBox();
            this.passwordLabel = new Label();
            this.passwordTextBox = new TextBox();
            this.flowLayoutPanel1 = new FlowLayoutPanel();
            this.cancelButton = new Button();
            this.okButton = new Button();
            this.statusStrip.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            ((ISupportInitialize)(this.pictureBox)).BeginInit();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip
            // 
            this.statusStrip.GripMargin = new Padding(0);
            this.statusStrip.Items.AddRange(new ToolStripItem[] {
            this.statusLabel});
            this.statusStrip.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            resources.ApplyResources(this.statusStrip, "statusStrip");
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.SizingGrip = false;
            // 
            // statusLabel
            // 
            this.statusLabel.Name = "statusLabel";
            resources.ApplyResources(this.statusLabel, "statusLabel");
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this.customText, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.pictureBox, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.usernameLabel, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.usernameTextBox, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.passwordLabel, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.passwordTextBox, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel1, 1, 4);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // customText
            // 
            resources.ApplyResources(this.customText, "customText");
            this.customText.Name = "customText";
            // 
            // pictureBox
            // 
            resources.ApplyResources(this.pictureBox, "pictureBox");
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.TabStop = false;
            // 
            // usernameLabel
            // 
            resources.ApplyResources(this.usernameLabel, "usernameLabel");
            this.usernameLabel.Name = "usernameLabel";
            // 
            // usernameTextBox
            // 
            resources.ApplyResources(this.usernameTextBox, "usernameTextBox");
            this.usernameTextBox.Name = "usernameTextBox";
            this.usernameTextBox.Enter += new EventHandler(this.usernameTextBox_Enter);
            // 
            // passwordLabel
            // 
            resources.ApplyResources(this.passwordLabel, "passwordLabel");
            this.passwordLabel.Name = "passwordLabel";
            // 
            // passwordTextBox
            // 
            resources.ApplyResources(this.passwordTextBox, "passwordTextBox");
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.Enter += new EventHandler(this.passwordTextBox_Enter);
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.cancelButton);
            this.flowLayoutPanel1.Controls.Add(this.okButton);
            resources.ApplyResources(this.flowLayoutPanel1, "flowLayoutPanel1");
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            // 
            // cancelButton
            // 
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // okButton
            // 
            resources.ApplyResources(this.okButton, "okButton");
            this.okButton.Name = "okButton";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new EventHandler(this.okButton_Click);
            // 
            // CredentialsGui
            // 
            this.AcceptButton = this.okButton;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.statusStrip);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CredentialsGui";
            this.FormClosing += new FormClosingEventHandler(this.CredentialsGui_FormClosing);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            ((ISupportInitialize)(this.pictureBox)).EndInit();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Created by InitializeComponent; the helper methods switch their Enabled, Visible and
        /// Text states as the dialog moves between input, authenticating and close-only.
        /// </summary>
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        private TableLayoutPanel tableLayoutPanel1;
        private Label customText;
        private PictureBox pictureBox;
        private Label usernameLabel;
        private Label passwordLabel;
        private FlowLayoutPanel flowLayoutPanel1;
        private Button cancelButton;
        private Button okButton;
        private TextBox usernameTextBox;
        private TextBox passwordTextBox;

        #endregion
    }
}
