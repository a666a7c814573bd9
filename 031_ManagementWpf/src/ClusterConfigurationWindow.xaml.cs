/*
 * Implements a settings window as a passive view: every setting is exposed as a string property
 * read from or written to a control, and button clicks, edits and closing only raise events for
 * whatever subscribes. The loading animation is loaded from an embedded resource once the window's
 * Loaded event fires. OnApplyTemplate fills in captions, wires the OK button and sets the data
 * context of the USMT tab. Three public methods report USMT state per Windows family through one
 * formatting helper and the two cached status icons. Checkbox settings round-trip as
 * "true"/"false" strings, except the gateway logon message flag, which uses "on"/"off".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;
using Management.Wpf.Controls;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using System.Windows.Media.Imaging;

namespace Management.Wpf
{
    public partial class ClusterConfigurationWindow : Window, IClusterConfigurationWindow, IClusterConfigurationControl, IManagementWindow
    {
        /// <summary>
        /// Icon shown next to a USMT row whose state is Imported.
        /// </summary>
        private readonly BitmapImage usmtStatusOk;
        /// <summary>
        /// Icon shown next to a USMT row in any other state.
        /// </summary>
        private readonly BitmapImage usmtStatusBad;

        public ClusterConfigurationWindow()
        {
            // Must run first so the named XAML elements exist before anything below touches them.
            InitializeComponent();

            // The animation is loaded on Loaded rather than here, after the window and its hosted
            // picture box have been set up.
            Loaded += ClusterConfigurationWindowLoaded;

            // Both icons are built once from pack URIs into the Ralsalia.Management.Wpf assembly
            // and shared by all three USMT rows.
            usmtStatusOk = new BitmapImage(
                new Uri("pack://application:,,,/Ralsalia.Management.Wpf;component/images/icon_ack.png"));
            usmtStatusBad = new BitmapImage(
                new Uri("pack://application:,,,/Ralsalia.Management.Wpf;component/images/icon_fail.png"));
        }

        /// <summary>
        /// Only forwards the window's loading picture box to the static loader.
        /// </summary>
        private void ClusterConfigurationWindowLoaded(object sender, RoutedEventArgs e)
        {
            LoadGifsFromResource(pictureBoxLoadingNormal);
        }

        /// <summary>
        /// Finds the embedded resource by substring match and decodes it into a System.Drawing
        /// image for a Windows Forms picture box. If several resource names contain
        /// "loadingNormal", the last one listed wins.
        /// </summary>
        public static void LoadGifsFromResource(System.Windows.Forms.PictureBox pictureLoadingNormal)
        {
            // The executing assembly is the one containing this window, so its manifest resources
            // are the ones searched.
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            var resNames = thisAssembly.GetManifestResourceNames();
            String Name = "";
            foreach (var resName in resNames)
            {
                if (resName.Contains("loadingNormal"))
                    Name = resName;
            }

            // The image is only set when a stream is returned; otherwise the picture box keeps
            // whatever image it had.
            System.IO.Stream str4 = thisAssembly.GetManifestResourceStream(Name);
            
            if (str4 != null)
                pictureLoadingNormal.Image = System.Drawing.Image.FromStream(str4);
               
        }

        /// <summary>
        /// Template parts such as the title area, description and OK button exist only once the
        /// template is applied, so they are configured here rather than in the constructor.
        /// GetTemplateChild is passed as a method group so the resource dictionary helpers can look
        /// up parts by name.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            Title = ManagementStrings.SystemConfiguration();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild,
                ManagementStrings.Settings());
            MirageResourceDictionary.SetDescription(GetTemplateChild,
                ManagementStrings.EditSystemSettings());

            // Unlike SetOkEnable, this does not check for null, so the template is expected to
            // provide an OK button.
            Button okBtn = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            okBtn.Click += OkPressed;
            // The OK button starts enabled; SetOkEnable can turn it off later.
            okBtn.IsEnabled = true;

            this.ArchivingTitle.Content = ManagementStrings.ClusterWindow_ArchivingTitle();
            this.ArchiveHourlyMaxSnapshotLabel.Content = ManagementStrings.ClusterWindow_HourlyMaxSnapshots();
            this.ArchiveDailyMaxSnapshotLabel.Content = ManagementStrings.ClusterWindow_DailyMaxSnapshots();
            this.ArchiveWeeklyMaxSnapshotLabel.Content = ManagementStrings.ClusterWindow_WeeklyMaxSnapshots();
            this.ArchiveMonthlyMaxSnapshotLabel.Content = ManagementStrings.ClusterWindow_MonthlyMaxSnapshots();
            this.DiskSpaceTitle.Content = ManagementStrings.ClusterWindow_DiskSpaceTitle();
            this.WarningServerUsedDiskThresholdPrecentageLabel.Content =
                ManagementStrings.ClusterWindow_WarningServerUsedDiskThreshold();
            this.CriticalServerUsedDiskThresholdPrecentageTextLabel.Content =
                ManagementStrings.ClusterWindow_CriticalServerUsedDiskThreshold();
            this.ReadDiskSpaceIntervalsSecondsLabel.Content = ManagementStrings.ClusterWindow_ReadDiskSpaceIntervals();
            // The CVD section caption adds a trailing colon to the shared string, matching the
            // other captions.
            this.CVDTitle.Content = ManagementStrings.Cvds() + ":";
            this.CvdSizeWarningThresholdMBsLabel.Content = ManagementStrings.ClusterWindow_CVDSizeWarningThreshold();
            this.JoinDomainAccountTitle.Content = ManagementStrings.JoinDomainAccount();
            this.JoinDomainAccountUserLabel.Content = ManagementStrings.User();
            this.JoinDomainAccountPassworLabel.Content = ManagementStrings.Password();
            this.WebAccessEnabledLabel.Content = ManagementStrings.EnableWebAccess();
            this.WebAccessUrlLabel.Content = ManagementStrings.WebAccessUrl();
            this.WebAccessActivationMessageLabel.Content = ManagementStrings.WebAccessActivationMessage();
            this.DriverLibraryVolumeLabel.Content = ManagementStrings.ServiceFilesVolume();
            this.CvdAutoCreationEnabledLabel.Content = ManagementStrings.EnableCvdAutoCreation();
            this.CvdAutoCreationMessageLabel.Content = ManagementStrings.CvdAutoCreationMessage();
            this.GatewayAuthenticationMessageEnabledLabel.Content = ManagementStrings.EnableGatewayCustomizeLogonMessage();
            this.BrDefaultCacheSizeLabel.Content = ManagementStrings.BranchReflectorDefaultCacheSize();
            this.BrDefaultMaxConnectionsLabel.Content = ManagementStrings.BranchReflectorDefaultMaxConnections();
            this.BrProximityLabel.Content = ManagementStrings.BranchReflectorProximityMs();
            this.BrUseAdSiteTitle.Content = ManagementStrings.BranchReflectorUseAdSites();
            this.BrNoFallbackTitle.Content = ManagementStrings.BranchReflectorDontFallbackToServer();
            this.GatewayAuthenticationMessageLabel.Content = ManagementStrings.GatewayAuthenticationMessage();

            // Bindings inside the USMT tab resolve against this window's members.
            this.UsmtTab.DataContext = this;
        }

        #region IClusterConfigurationWindow Members

        /// <summary>
        /// Write-only cap applied to all four archive snapshot boxes at once through TextBoxMask,
        /// so hourly, daily, weekly and monthly share one maximum.
        /// </summary>
        public int MaxSnapshotValue
        {
            set
            {
                TextBoxMask.SetMaximumValue(this.ArchiveHourlyMaxSnapshotTextBox, value);
                TextBoxMask.SetMaximumValue(this.ArchiveDailyMaxSnapshotTextBox, value);
                TextBoxMask.SetMaximumValue(this.ArchiveWeeklyMaxSnapshotTextBox, value);
                TextBoxMask.SetMaximumValue(this.ArchiveMonthlyMaxSnapshotTextBox, value);
            }
        }

        /// <summary>
        /// Each of the three update methods formats the text through GetStringForUsmtStatus and
        /// picks the OK icon only when that helper reports the Imported state.
        /// </summary>
        public void UpdateUsmtStateForWin7(UsmtState newState, UsmtInfo usmtInfo)
        {
            bool ok;

            string stateText = GetStringForUsmtStatus(newState,
                                                      "Windows 7", usmtInfo, "USMT 4 or 5", out ok);
            UsmtForSevenStatus.Content = stateText;
            UsmtForSevenStatusImage.Source = ok ? usmtStatusOk : usmtStatusBad;
        }

        public void UpdateUsmtStateForWin8(UsmtState newState, UsmtInfo usmtInfo)
        {
            bool ok;

            string stateText = GetStringForUsmtStatus(newState,
                                                      "Windows 8.0 & 8.1", usmtInfo, "USMT 6.3", out ok);
            UsmtForEightStatus.Content = stateText;
            UsmtForEightStatusImage.Source = ok ? usmtStatusOk : usmtStatusBad;
        }


        public void UpdateUsmtStateForWin10(UsmtState newState, UsmtInfo usmtInfo)
        {
            bool ok;

            string stateText = GetStringForUsmtStatus(newState,
                                                      "Windows 10", usmtInfo, "USMT 10.0", out ok);
            UsmtForTenStatus.Content = stateText;
            UsmtForTenStatusImage.Source = ok ? usmtStatusOk : usmtStatusBad;
        }

        /// <summary>
        /// Builds the status sentence for one OS row and reports through okay whether the state is
        /// Imported; okay is cleared first so every other branch reports false. usmtInfo is only
        /// read in the Imported branch.
        /// </summary>
        private string GetStringForUsmtStatus(UsmtState status, string osFlow,
                                              UsmtInfo usmtInfo, string suggestedVersion, out bool okay)
        {
            okay = false;
            // Only the Windows 10 caller passes "USMT 10.0", so only its row says "migrations";
            // the others say "migrations and user data restores". Example: Windows 10 with Missing
            // gives "USMT for Windows 10 migrations is not available (Import USMT 10.0)".
            string actionName = ("USMT 10.0" == suggestedVersion) ? 
                "migrations" : 
                "migrations and user data restores";     
            switch (status)
            {
                case UsmtState.StorageUnavailable:
                    return String.Format("USMT for {0} {1} could not be detected. The service volume is unavailable",
                        osFlow, actionName);
                case UsmtState.Missing:
                    return String.Format("USMT for {0} {1} is not available (Import {2})", 
                        osFlow, actionName, suggestedVersion);
                case UsmtState.Imported:
                    okay = true;
                    return String.Format("USMT for {0} {1} is available ({2})", osFlow, actionName, usmtInfo.Version);
                // Any state not handled above, including values added to UsmtState later, reads as
                // unknown and shows the failure icon.
                default:
                    return String.Format("USMT for {0} {1} status is unknown", osFlow, actionName);
            }
        }

        /// <summary>
        /// The window does no validation or saving itself; pressing OK only hands this window to
        /// the OnCommit subscribers.
        /// </summary>
        private void OkPressed(object sender, RoutedEventArgs e)
        {
            if (OnCommit != null)
            {
                OnCommit(this);
            }
        }

        /// <summary>
        /// Text edits, password edits and checkbox toggles all raise the same OnValueChanged event
        /// with the window as argument.
        /// </summary>
        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            if (OnValueChanged != null)
            {
                OnValueChanged(this);
            }
        }

        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (OnValueChanged != null)
            {
                OnValueChanged(this);
            }
        }
        
        /// <summary>
        /// Raised with this window as the argument when OK is pressed.
        /// </summary>
        public event Action<object> OnCommit;

        public event Action<object> OnValueChanged;

        /// <summary>
        /// Safe to call before the template is applied: when no OK button is found, nothing
        /// happens.
        /// </summary>
        public void SetOkEnable(bool enabled)
        {
            Button okBtn = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            if (okBtn != null)
            {
                okBtn.IsEnabled = enabled;
            }
        }

        public void SetLoading(bool loading)
        {
            // Collapsed, not Hidden, so the indicator takes no layout space while idle.
            this.AuthenticationLoading.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The numeric settings below pass raw text both ways; any range limit comes from
        /// TextBoxMask, such as the cap set by MaxSnapshotValue.
        /// </summary>
        public string ArchiveHourlyMaxSnapshots
        {
            get { return ArchiveHourlyMaxSnapshotTextBox.Text; }
            set { ArchiveHourlyMaxSnapshotTextBox.Text = value; }
        }

        public string ArchiveDailyMaxSnapshots
        {
            get { return ArchiveDailyMaxSnapshotTextBox.Text; }
            set { ArchiveDailyMaxSnapshotTextBox.Text = value; }
        }

        public string ArchiveWeeklyMaxSnapshots
        {
            get { return ArchiveWeeklyMaxSnapshotTextBox.Text; }
            set { ArchiveWeeklyMaxSnapshotTextBox.Text = value; }
        }

        public string ArchiveMonthlyMaxSnapshots
        {
            get { return ArchiveMonthlyMaxSnapshotTextBox.Text; }
            set { ArchiveMonthlyMaxSnapshotTextBox.Text = value; }
        }

        public string CriticalServerUsedDiskThresholdPrecentage
        {
            get { return CriticalServerUsedDiskThresholdPrecentageTextBox.Text; }
            set { CriticalServerUsedDiskThresholdPrecentageTextBox.Text = value; }
        }

        public string CvdSizeWarningThresholdMBs
        {
            get { return CvdSizeWarningThresholdMBsTextBox.Text; }
            set { CvdSizeWarningThresholdMBsTextBox.Text = value; }
        }

        public string HorizonViewLayerConcurrencyLimit
        {
            get { return this.HorizonViewLayerConcurrencyLimitTextBox.Text; }
            set { this.HorizonViewLayerConcurrencyLimitTextBox.Text = value; }
        }

        public string ReadDiskSpaceIntervalsSeconds
        {
            get { return ReadDiskSpaceIntervalsSecondsTextBox.Text; }
            set { ReadDiskSpaceIntervalsSecondsTextBox.Text = value; }
        }

        public string WarningServerUsedDiskThresholdPrecentage
        {
            get { return WarningServerUsedDiskThresholdPrecentageTextBox.Text; }
            set { WarningServerUsedDiskThresholdPrecentageTextBox.Text = value; }
        }

        /// <summary>
        /// Write-only; shows the text in the template's warning area rather than in a dialog.
        /// </summary>
        public string ErrorMessage
        {
            set { MirageResourceDictionary.SetWarning(GetTemplateChild, value); }
        }

        /// <summary>
        /// Checkbox settings go through ToString and ToCheckBox, so they round-trip as "true" or
        /// "false".
        /// </summary>
        public string WebAccessEnabled
        {
            get { return this.ToString(WebAccessEnabledCheckBox.IsChecked); }
            set { this.WebAccessEnabledCheckBox.IsChecked = this.ToCheckBox(value); }
        }

        public string WebAccessUrl
        {
            get { return WebAccessUrlTextBox.Text; }
            set { WebAccessUrlTextBox.Text = value; }
        }

        public string WebAccessActivationMessage
        {
            get { return WebAccessActivationMessageTextBox.Text; }
            set { WebAccessActivationMessageTextBox.Text = value; }
        }

        /// <summary>
        /// Shown as text only; changing it is left to MoveServiceFilesVolume subscribers, raised by
        /// SetDriverLibraryVolume_Click.
        /// </summary>
        public string ServiceFilesVolume
        {
            get { return DriverLibraryVolumeNameLabel.Text; }
            set { DriverLibraryVolumeNameLabel.Text = value; }
        }

        public event Action MoveServiceFilesVolume;

        public string CvdAutoCreationEnabled
        {
            get { return this.ToString(this.CvdAutoCreationEnabledCheckBox.IsChecked); }
            set { this.CvdAutoCreationEnabledCheckBox.IsChecked = this.ToCheckBox(value); }
        }

        public event Action ChangeDefaultUploadPolicy;

        /// <summary>
        /// Displays the default upload policy name; picking a different one is left to
        /// ChangeDefaultUploadPolicy subscribers.
        /// </summary>
        public string CvdAutoCreationPolicy
        {
            get { return this.DefaultUploadPolicyName.Text; }
            set { this.DefaultUploadPolicyName.Text = value; }
        }

        public string CvdAutoCreationMessage
        {
            get { return this.CvdAutoCreationMessageTextBox.Text; }
            set { this.CvdAutoCreationMessageTextBox.Text = value; }
        }

        public string JoinDomainAccountUser
        {
            get { return this.JoinDomainAccountUserText.Text; }
            set { this.JoinDomainAccountUserText.Text = value; }
        }

        /// <summary>
        /// Reads and writes the Password property of the password control, whose edits raise
        /// OnValueChanged through PasswordChanged.
        /// </summary>
        public string JoinDomainAccountPassword
        {
            get { return this.JoinDomainAccountPasswordText.Password; }
            set { this.JoinDomainAccountPasswordText.Password = value; }
        }

        public string BrDefaultCacheSize
        {
            get { return this.BrDefaultCacheSizeTextBox.Text; }
            set { this.BrDefaultCacheSizeTextBox.Text = value; }
        }

        public string BrDefaultMaxConnections
        {
            get { return this.BrDefaultMaxConnectionsTextBox.Text; }
            set { this.BrDefaultMaxConnectionsTextBox.Text = value; }
        }

        public string BrProximityMs
        {
            get { return this.BrProximityTextBox.Text; }
            set { this.BrProximityTextBox.Text = value; }
        }

        public string BrUseAdSites
        {
            get { return this.ToString(this.BrUseAdSiteCheckBox.IsChecked); }
            set { this.BrUseAdSiteCheckBox.IsChecked = this.ToCheckBox(value); }
        }

        public string BrNoFallbackToServer
        {
            get { return this.ToString(this.BrNoFallbackCheckBox.IsChecked); }
            set { this.BrNoFallbackCheckBox.IsChecked = this.ToCheckBox(value); }
        }


        /// <summary>
        /// Uses "on"/"off" instead of the "true"/"false" convention of the other checkboxes; on
        /// write, only an exact, case-sensitive "on" checks the box.
        /// </summary>
        public string EnableCustomGatewayLogonMessage
        {
            get { return this.GatewayAuthenticationMessageEnabledCheckBox.IsChecked.Value ? "on" : "off"; }
            set { this.GatewayAuthenticationMessageEnabledCheckBox.IsChecked = value.Equals("on"); } 
        }

        public string GatewayAuthenticationMessage
        {
            get { return this.GatewayAuthenticationMessageTextBox.Text; }
            set { this.GatewayAuthenticationMessageTextBox.Text = value; }
        }

        #endregion

        #region IClusterConfigurationControl Members

        /// <summary>
        /// Exposes the licenseControl element declared in XAML so its owner can drive it directly.
        /// </summary>
        public IMirageLicenseControl LicenseControl
        {
            get { return licenseControl; }
        }

        #endregion

        /// <summary>
        /// Button actions the window does not perform itself; each one is raised from a click or
        /// closing handler below, with no arguments.
        /// </summary>
        public event Action ImportUsmt;
        public event Action ImportBandwidthLimits;
        public event Action ExportBandwidthLimits;
        public event Action SampleBandwidthLimits;
        public event Action CloseAndClean;

        public void ShowWarningMessage(string title, string description)
        {
            MessageBox.Show(description, title, MessageBoxButton.OK);
        }

        /// <summary>
        /// Returns true only for OK; Cancel or closing the box counts as false.
        /// </summary>
        public bool ShowOkCancelMessage(string title, string description)
        {
            MessageBoxResult messageBoxResult = MessageBox.Show(description, title, MessageBoxButton.OKCancel);

            return messageBoxResult == MessageBoxResult.OK;
        }

        /// <summary>
        /// A null list is ignored, so the previously shown rules stay in place.
        /// </summary>
        public void RefreshBandwidthLimitsView(IList<SubnetBandwidthLimitInfoWithUsage> rulesList)
        {
            if (rulesList != null)
            {
                this.BandwidthLimitRulesListView.ItemsSource = rulesList;
            }
        }

        /// <summary>
        /// Raised with no arguments, so subscribers must read or set CvdAutoCreationPolicy
        /// themselves.
        /// </summary>
        private void DefaultUploadPolicy_Click(object sender, RoutedEventArgs e)
        {
            if (this.ChangeDefaultUploadPolicy != null)
                ChangeDefaultUploadPolicy();
        }

        private void SetDriverLibraryVolume_Click(object sender, RoutedEventArgs e)
        {
            if (MoveServiceFilesVolume != null)
            {
                MoveServiceFilesVolume();
            }
        }

        private void OnCheckboxChanged(object sender, RoutedEventArgs e)
        {
            if (OnValueChanged != null)
            {
                OnValueChanged(this);
            }
        }

        /// <summary>
        /// Only a case-insensitive match of "true" checks the box; any other string leaves it
        /// unchecked.
        /// </summary>
        public bool ToCheckBox(string s)
        {
            return StringUtils.EqualsIgnoreCase(s, "true");
        }

        /// <summary>
        /// An indeterminate (null) checkbox maps to "false", same as unchecked.
        /// </summary>
        public string ToString(bool? checkbox)
        {
            return (checkbox != null && checkbox.Value) ? "true" : "false";
        }

        private void OnImportUsmtClick(object sender, RoutedEventArgs e)
        {
            if (this.ImportUsmt != null)
            {
                this.ImportUsmt();
            }
        }

        private void OnImportBandwidthLimitsClick(object sender, RoutedEventArgs e)
        {
            if (this.ImportBandwidthLimits != null)
            {
                this.ImportBandwidthLimits();
            }
        }

        private void OnExportBandwidthLimitsClick(object sender, RoutedEventArgs e)
        {
            if (this.ExportBandwidthLimits != null)
            {
                this.ExportBandwidthLimits();
            }
        }

        private void OnSampleBandwidthLimitsClick(object sender, RoutedEventArgs e)
        {
            if (this.SampleBandwidthLimits != null)
            {
                this.SampleBandwidthLimits();
            }
        }

        /// <summary>
        /// Handler for Closing; raises CloseAndClean but never sets e.Cancel, so the window still
        /// closes.
        /// </summary>
        private void OnClosingWindow(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this.CloseAndClean != null)
            {
                this.CloseAndClean();
            }
        }

        /// <summary>
        /// Explicit IManagementWindow members forward to the Window implementations so callers
        /// holding the interface get standard modal and close behaviour.
        /// </summary>
        Nullable<bool> IManagementWindow.ShowDialog()
        {
            return ShowDialog();
        }

        void IManagementWindow.Close()
        {
            Close();
        }

        /// <summary>
        /// Adding or removing a handler through the interface subscribes directly to
        /// Window.Closing.
        /// </summary>
        event CancelEventHandler IManagementWindow.Closing
        {
            add { this.Closing += value; }
            remove { this.Closing -= value; }
        }
    }
}
