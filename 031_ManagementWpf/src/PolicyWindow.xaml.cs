/*
 * Edits one desktop policy in a dialog. The constructor copies the policy's name, description,
 * upload interval, volumes, preset checkboxes and four include/exclude rule lists into controls,
 * and PolicyUserContent rebuilds a policy object from those controls each time it is read. Each
 * edit handler marks the window as changed and calls ValidateButtonsAndComponents. That method
 * enables OK only when input is valid and something changed, and it locks the inputs in Show mode.
 * OK validates the rules, asks for a new version number in Edit mode and raises OnCommit. Import
 * and export go through XML files, and export is handed to the OnExportPolicy subscriber.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Ralsalia.Common;
using Ralsalia.Management.Common;
using Management.ClientCommon;
using Management.ClientCommon.Windows;
using Ralsalia.Common.ConfigEnvironments;

using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for PolicyWindow.xaml
    /// </summary>
    public partial class PolicyWindow : Window, IPolicyWindow
    {
        /// <summary>
        /// Milliseconds per minute, because the upload interval box shows minutes: 900000 ms is
        /// shown as 15, and 15 is saved back as 900000. Integer division drops remainders, so 90000
        /// ms shows as 1 and is saved as 60000.
        /// </summary>
        private const int PolicyIntervalUnits = 60 * 1000;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PolicyWindow));

        /// <summary>
        /// On Commit
        /// </summary>
        public event Action<PolicyInfo> OnCommit;
        
        /// <summary>
        /// On Export Policy
        /// </summary>
        public event Action<DesktopPolicy, string> OnExportPolicy;

        /// <summary>
        /// Set once. Show disables every input, Edit asks for a version bump on OK when content
        /// changed, and Add uses the default version.
        /// </summary>
        private readonly PolicyWindowMode mode;
        private readonly PolicyInfo policyInfo;
        /// <summary>
        /// Source of the rules that the factory-rules checkbox adds to or removes from the lists;
        /// only its four rule arrays are read.
        /// </summary>
        private readonly DesktopPolicy factoryPolicy;
        /// <summary>
        /// Base for the two version numbers offered when an edited policy is saved.
        /// </summary>
        private readonly ImageVersion latestVersion;

        private readonly Dictionary<ListView, Button[]> listButtons;
        /// <summary>
        /// Lets the shared Add, Edit and Remove handlers find the list their sender belongs to. A
        /// button missing from this map makes those handlers throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Button, ListView> buttonListView;

        private int policyId;
        /// <summary>
        /// Set by any rule, volume, interval or option edit after load. In Edit mode it decides
        /// whether OK asks for a new version, and together with infoChanged it gates the OK button.
        /// </summary>
        private bool contentChanged;
        /// <summary>
        /// These five flags record which preset checkboxes the user toggled. BuildConfig rewrites
        /// only those presets and leaves the rest of the loaded configuration as it was.
        /// </summary>
        private bool optimizeForViewChanged;
        private bool imageManagementOnlyChanged;
        private bool optimizeForLanChanged;
        private bool disableClientThrottlingChanged;
        private bool hideBalloonsChanged;
        /// <summary>
        /// Set when the name or description is edited after load. It enables OK but, unlike
        /// contentChanged, does not bring up the version prompt.
        /// </summary>
        private bool infoChanged;
        /// <summary>
        /// Carried from the loaded policy into PolicyUserContent unchanged; no control in this
        /// window edits it.
        /// </summary>
        private bool includeSystemVolume;
        /// <summary>
        /// The loaded configuration. BuildConfig starts from its entries and its full-upload
        /// interval, and import replaces it.
        /// </summary>
        private DesktopPolicyConfiguration customConfig;
        /// <summary>
        /// Null until OK succeeds in Add mode, or in Edit mode with content changes. An Edit that
        /// changes only the name or description leaves it as it was.
        /// </summary>
        private ImageVersion savedPolicyVersion;
        private Button okButton;
        /// <summary>
        /// Message from the first failing rule in ValidateRules; OkPressed shows it and then resets
        /// it to empty.
        /// </summary>
        private string validationError;
        /// <summary>
        /// Exclude rules added when the user accepts the extension warning in ValidateRules. They
        /// are not shown in any list, but PolicyUserContent unions them into the unprotected
        /// exclude list. The field starts as an empty array so that union works before any rules
        /// are added.
        /// </summary>
        private RulesDirectory[] unprotectedAreaExcludeAddedList;
        /// <summary>
        /// Snapshots of the four rule lists. OkPressed refreshes them before ValidateRules reads
        /// them, and PolicyUserContent refreshes them too.
        /// </summary>
        private RulesDirectory[] unprotectedAreaExcludeList;
        private RulesDirectory[] unprotectedAreaIncludeList;
        private RulesDirectory[] userAreaExcludeList;
        private RulesDirectory[] userAreaIncludeList;

        /// <summary>
        /// Create a new CVD policy window (new policy)
        /// </summary>
        /// <param name="policyInfo">The policy info</param>
        /// <param name="desktopPolicy">The user policy content</param>
        /// <param name="factoryPolicy">The factory policy content</param>
        /// <param name="latestVersion">Latest golden image version</param>
        /// <param name="mode">ADD,EDIT,VIEWONLY</param>
        public PolicyWindow(PolicyInfo policyInfo, DesktopPolicy desktopPolicy, DesktopPolicy factoryPolicy, ImageVersion latestVersion, PolicyWindowMode mode)
        {
            this.policyInfo = policyInfo;
            this.factoryPolicy = factoryPolicy;
            this.latestVersion = latestVersion;
            this.mode = mode;

            listButtons = new Dictionary<ListView, Button[]>();
            buttonListView = new Dictionary<Button, ListView>();

            unprotectedAreaExcludeAddedList = new RulesDirectory[0];

            // Controls must exist before the setters below fill them. Filling them raises text and
            // check events, but the handlers do not mark changes while IsLoaded is false, so
            // loaded values do not count as edits.
            InitializeComponent();
            SetPolicyInfo();
            SetDesktopPolicy(desktopPolicy);
            // Must run only once, because Dictionary.Add throws when the same buttons are added a
            // second time.
            InitComponentsStore();

            PolicyNameText.Focus();
        }

        private void SetPolicyInfo()
        {
            // Keeps the identifier for PolicyId and for the title shown in Edit and Show modes.
            policyId = policyInfo.PolicyIdentifier.ID;
            PolicyDescText.Text = policyInfo.Description;
            PolicyNameText.Text = policyInfo.Name;
        }

        private void SetDesktopPolicy(DesktopPolicy desktopPolicy)
        {
            // Converts stored milliseconds to whole minutes for display; see PolicyIntervalUnits.
            UploadInterval.Text = (desktopPolicy.Configuration.UploadChangesIntervalMs/PolicyIntervalUnits).ToString();

            // The two volume options are always set opposite to each other. When all fixed volumes
            // are protected the volume box is emptied; otherwise it shows the extra volumes as
            // text that ValidateVolumes and DeserializeVolumes read back.
            if (desktopPolicy.Volumes.ProtectAllFixedVolumes)
            {
                ProtectAllVolumes.IsChecked = true;
                ProtectSelectedVolumes.IsChecked = false;
                Volumes.Text = string.Empty;
            }
            else
            {
                ProtectAllVolumes.IsChecked = false;
                ProtectSelectedVolumes.IsChecked = true;
                Volumes.Text = PolicyWizardHelper.SerializeVolumes(desktopPolicy.Volumes.ExtraVolume);
            }

            includeSystemVolume = desktopPolicy.Volumes.IncludeSystemVolume;
            ProtectEfsFiles.IsChecked = desktopPolicy.Configuration.ProtectEfsFiles;

            customConfig = desktopPolicy.Configuration;

            // A preset checkbox starts checked when MatchesConfigurationSet reports that the
            // loaded entries match that preset. BuildConfig later merges a preset back only if its
            // box was toggled.
            OptimizeForView.IsChecked = ConfigUtils.MatchesConfigurationSet(customConfig.Config, Constants.HorizonViewPolicyConfiguration);
            ImageManagementOnly.IsChecked = ConfigUtils.MatchesConfigurationSet(customConfig.Config, Constants.ImageManagementOnlyPolicyConfiguration);
            OptimizeForLan.IsChecked = ConfigUtils.MatchesConfigurationSet(customConfig.Config, Constants.OptimizedForLanPolicyConfiguration);
            DisableClientThrottling.IsChecked = ConfigUtils.MatchesConfigurationSet(customConfig.Config, Constants.NoClientThrottlingPolicyConfiguration);
            HideBalloons.IsChecked = ConfigUtils.MatchesConfigurationSet(customConfig.Config, Constants.HideBalloonsPolicyConfiguration);

            // Each list's DataContext holds the ObservableCollection that the rest of the window
            // casts to and edits, so replacing it on import swaps the whole list.
            UnprotectedIncludeListContainer.DataContext = PolicyWizardHelper.InitDataList(desktopPolicy.UnprotectedArea.IncludeList);
            UnprotectedExcludeListContainer.DataContext = PolicyWizardHelper.InitDataList(desktopPolicy.UnprotectedArea.ExcludeList);
            UserIncludeListContainer.DataContext = PolicyWizardHelper.InitDataList(desktopPolicy.UserArea.IncludeList);
            UserExcludeListContainer.DataContext = PolicyWizardHelper.InitDataList(desktopPolicy.UserArea.ExcludeList);
        }

        private void RemoveFactoryFromLists()
        {
            // Called when the factory-rules box is cleared; each call works on the collection
            // currently bound to one of the four lists.
            PolicyWizardHelper.RemoveFactoryFromList((ObservableCollection<RulesDirectoryWrapper>)UnprotectedIncludeListContainer.DataContext);
            PolicyWizardHelper.RemoveFactoryFromList((ObservableCollection<RulesDirectoryWrapper>)UnprotectedExcludeListContainer.DataContext);
            PolicyWizardHelper.RemoveFactoryFromList((ObservableCollection<RulesDirectoryWrapper>)UserIncludeListContainer.DataContext);
            PolicyWizardHelper.RemoveFactoryFromList((ObservableCollection<RulesDirectoryWrapper>)UserExcludeListContainer.DataContext);
        }

        private void AddFactoryToLists()
        {
            // Adds the factory policy's matching rule array to each displayed list when the
            // factory-rules box is checked.
            PolicyWizardHelper.AddFactoryToLists((ObservableCollection<RulesDirectoryWrapper>)UnprotectedIncludeListContainer.DataContext, factoryPolicy.UnprotectedArea.IncludeList);
            PolicyWizardHelper.AddFactoryToLists((ObservableCollection<RulesDirectoryWrapper>)UnprotectedExcludeListContainer.DataContext, factoryPolicy.UnprotectedArea.ExcludeList);
            PolicyWizardHelper.AddFactoryToLists((ObservableCollection<RulesDirectoryWrapper>)UserIncludeListContainer.DataContext, factoryPolicy.UserArea.IncludeList);
            PolicyWizardHelper.AddFactoryToLists((ObservableCollection<RulesDirectoryWrapper>)UserExcludeListContainer.DataContext, factoryPolicy.UserArea.ExcludeList);
        }

        #region Interface

        /// <summary>
        /// Policy Id
        /// </summary>
        public int PolicyId
        {
            get { return policyId; }
        }

        /// <summary>
        /// Policy Name
        /// </summary>
        public string PolicyName
        {
            get
            {
                // Trimmed so that leading or trailing spaces are not saved. ValidatePolicyName
                // rejects a name that is empty after trimming.
                return PolicyNameText.Text != null ? PolicyNameText.Text.Trim() : null;
            }
        }

        /// <summary>
        /// Policy Description
        /// </summary>
        public string PolicyDescription
        {
            get { return PolicyDescText.Text; }
        }

        /// <summary>
        /// Policy user content
        /// </summary>
        public DesktopPolicy PolicyUserContent
        {
            get
            {
                // Rebuilt from the current lists on every read, so each call reflects the latest
                // edits. The unprotected exclude rules also receive the hidden rules added by
                // ValidateRules, and Union drops repeats under RulesDirectory's equality.
                unprotectedAreaExcludeList = PolicyWizardHelper.ToUserRulesArray((ObservableCollection<RulesDirectoryWrapper>)UnprotectedExcludeListContainer.DataContext).Union(unprotectedAreaExcludeAddedList).ToArray();
                unprotectedAreaIncludeList = PolicyWizardHelper.ToUserRulesArray((ObservableCollection<RulesDirectoryWrapper>)UnprotectedIncludeListContainer.DataContext);
                userAreaExcludeList = PolicyWizardHelper.ToUserRulesArray((ObservableCollection<RulesDirectoryWrapper>)UserExcludeListContainer.DataContext);
                userAreaIncludeList = PolicyWizardHelper.ToUserRulesArray((ObservableCollection<RulesDirectoryWrapper>)UserIncludeListContainer.DataContext);

                // When all fixed volumes are protected, the typed volume list is ignored and an
                // empty array is stored.
                string[] extraVolumes = ProtectAllVolumes.IsChecked == true ? new string[0] : PolicyWizardHelper.DeserializeVolumes(Volumes.Text);

                DesktopPolicy policy = new DesktopPolicy
                {
                    Configuration = BuildConfig(),
                    Volumes = new DesktopPolicyVolumes
                    {
                        IncludeSystemVolume = includeSystemVolume,
                        ExtraVolume = extraVolumes,
                        ProtectAllFixedVolumes = ProtectAllVolumes.IsChecked.Value
                    },
                    UnprotectedArea = new ImageArea
                    {
                        ExcludeList = unprotectedAreaExcludeList,
                        IncludeList = unprotectedAreaIncludeList
                    },
                    UserArea = new ImageArea
                    {
                        ExcludeList = userAreaExcludeList,
                        IncludeList = userAreaIncludeList
                    },
                };
                return policy;
            }
        }

        private DesktopPolicyConfiguration BuildConfig()
        {
            // long.Parse throws on text that is not a number; OK is enabled, and export goes
            // ahead, only after ValidateUploadInterval passes. A box holding 15 gives 15 × 60000 =
            // 900000 ms. The full-upload interval is copied from the loaded configuration, or 0 if
            // there is none.
            DesktopPolicyConfiguration configuration = new DesktopPolicyConfiguration
            {
                FullUploadChangesIntervalSeconds = customConfig != null ? customConfig.FullUploadChangesIntervalSeconds : 0,
                UploadChangesIntervalMs = long.Parse(UploadInterval.Text)*PolicyIntervalUnits,
                ProtectEfsFiles = ProtectEfsFiles.IsChecked.Value
            };
            // Starts from the loaded entries so that settings not tied to any checkbox survive the
            // edit.
            var configMap = customConfig != null && customConfig.Config != null ? ConfigUtils.ToConfigEntryMap(customConfig.Config) : new Dictionary<string, string>();

            // A preset is merged only when its checkbox was toggled after the window loaded, so
            // untouched presets keep whatever the loaded entries held.
            if (optimizeForViewChanged)
            {
                ConfigUtils.ConditionalConfigMerge(configMap, Constants.HorizonViewPolicyConfiguration, OptimizeForView.IsChecked.Value);
            }

            // When the view preset was toggled and is now checked, the other three presets are
            // skipped, matching their disabled checkboxes. Example: checking OptimizeForView
            // merges only its set. Checking and then unchecking it passes false for it, and then
            // re-applies ImageManagementOnly, OptimizeForLan and DisableClientThrottling as their
            // boxes stand.
            if (!optimizeForViewChanged || !OptimizeForView.IsChecked.Value)
            {
                if (optimizeForViewChanged || imageManagementOnlyChanged)
                {
                    ConfigUtils.ConditionalConfigMerge(configMap, Constants.ImageManagementOnlyPolicyConfiguration, ImageManagementOnly.IsChecked.Value);
                }

                if (optimizeForViewChanged || optimizeForLanChanged)
                {
                    ConfigUtils.ConditionalConfigMerge(configMap, Constants.OptimizedForLanPolicyConfiguration, OptimizeForLan.IsChecked.Value);
                }

                if (optimizeForViewChanged || disableClientThrottlingChanged)
                {
                    ConfigUtils.ConditionalConfigMerge(configMap, Constants.NoClientThrottlingPolicyConfiguration, DisableClientThrottling.IsChecked.Value);
                }
            }

            // Balloon hiding does not depend on the view preset and is merged only when its box
            // was toggled.
            if (hideBalloonsChanged)
            {
                ConfigUtils.ConditionalConfigMerge(configMap, Constants.HideBalloonsPolicyConfiguration, HideBalloons.IsChecked.Value);
            }

            configuration.Config = ConfigUtils.ToConfigTypeArray(configMap);
            return configuration;
        }

        /// <summary>
        ///     Display an error in the window
        /// </summary>
        public string ErrorMessage
        {
            // Write-only. ValidateOkButton sets it on every check and sets it to an empty string
            // once all checks pass.
            set { MirageResourceDictionary.SetWarning(GetTemplateChild, value); }
        }

        /// <summary>
        /// Has any content changed?
        /// </summary>
        public bool UpdateContent
        {
            get { return contentChanged; }
        }

        private void OkPressed(object sender, RoutedEventArgs e)
        {
            // Refreshes the snapshots that ValidateRules reads. The unprotected exclude snapshot
            // here leaves out the hidden added rules, which are merged only in PolicyUserContent.
            unprotectedAreaExcludeList = PolicyWizardHelper.ToUserRulesArray((ObservableCollection<RulesDirectoryWrapper>)UnprotectedExcludeListContainer.DataContext);
            unprotectedAreaIncludeList = PolicyWizardHelper.ToUserRulesArray((ObservableCollection<RulesDirectoryWrapper>)UnprotectedIncludeListContainer.DataContext);
            userAreaExcludeList = PolicyWizardHelper.ToUserRulesArray((ObservableCollection<RulesDirectoryWrapper>)UserExcludeListContainer.DataContext);
            userAreaIncludeList = PolicyWizardHelper.ToUserRulesArray((ObservableCollection<RulesDirectoryWrapper>)UserIncludeListContainer.DataContext);

            if (ValidateRules())
            {
                // Edited content needs a new version. With latest version Major 3, Minor 2, the
                // dialog offers 3.3 and 4.0, and AsMajor picks 4.0. Cancelling returns without
                // raising OnCommit.
                if (mode == PolicyWindowMode.Edit && contentChanged)
                {
                    var dotMinorMajor = new ImageVersion(latestVersion.Major, latestVersion.Minor + 1);
                    var dotZeroMajor = new ImageVersion(latestVersion.Major + 1, 0);
                    var saveDlg = new SavePolicyWindow(dotMinorMajor.ToString(), dotZeroMajor.ToString()) {Owner = this};
                    if (saveDlg.ShowDialog() == false)
                    {
                        return;
                    }
                    savedPolicyVersion = saveDlg.AsMajor ? dotZeroMajor : dotMinorMajor;
                }
                else if (mode == PolicyWindowMode.Add)
                {
                    // Add mode always starts at the default version. Show mode does not get here,
                    // because its OK button is disabled.
                    savedPolicyVersion = ImageVersion.DefaultVersion;
                }

                // Carries only the policy info passed to the constructor; the edited name, content
                // and version are exposed through this window's properties.
                if (OnCommit != null)
                {
                    OnCommit(policyInfo);
                }
            }
            else
            {
                // Shows the first rule error found, then clears it so that a later OK starts from
                // an empty message.
                MessageBox.Show(
                    this.validationError,
                    ManagementStrings.InvalidPolicyRule(),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                this.validationError = string.Empty;
            }
        }

        /// <summary>
        /// Checks each unprotected include rule and then each exclude rule, and stops at the first
        /// error after selecting and scrolling to that row. It then looks for broad extension
        /// includes and offers to add matching excludes. That warning never fails validation, so
        /// the method returns true whether the user answers Yes or No.
        /// </summary>
        private bool ValidateRules()
        {
            // An empty string from the helper means the rule passed. The row index relies on the
            // snapshot and the list items being in the same order.
            for (int i = 0; i < unprotectedAreaIncludeList.Count(); ++i)
            {
                validationError = PolicyWizardHelper.ValidateIncludeRule(unprotectedAreaIncludeList[i]);
                if (!validationError.Equals(string.Empty))
                {
                    UnprotectedIncludeList.SelectedIndex = i;
                    UnprotectedIncludeList.ScrollIntoView(UnprotectedIncludeList.Items[i]);
                    return false;
                }
            }

            for (int i = 0; i < unprotectedAreaExcludeList.Count(); ++i)
            {
                validationError = PolicyWizardHelper.ValidateExcludeRule(unprotectedAreaExcludeList[i]);
                if (!validationError.Equals(string.Empty))
                {
                    UnprotectedExcludeList.SelectedIndex = i;
                    UnprotectedExcludeList.ScrollIntoView(UnprotectedExcludeList.Items[i]);
                    return false;
                }
            }

            // Flags single-extension filters such as *.pst (any filter starting with "*." except
            // *.*) that are recursive on a whole-volume path and have no exclude with the same
            // filter on %windows% or %programfiles%. Example: include *.pst on %anyvolume%,
            // recursive, with no excludes, is flagged. An exclude of *.pst on %windows% alone is
            // enough to keep it from being flagged.
            string[] illegalIncludeRules = (from rule in unprotectedAreaIncludeList
                                            where rule.filter.StartsWith("*.")
                                                && !rule.filter.Equals("*.*")
                                                && rule.recursive && PathWithNoSubFolders(rule.path)
                                            select rule.filter
                                                into filter
                                            where !unprotectedAreaExcludeList.Any(ed => ed.filter.Equals(filter) && ed.path.Equals("%windows%"))
                                                && !unprotectedAreaExcludeList.Any(ed => ed.filter.Equals(filter) && ed.path.Equals("%programfiles%"))
                                            select filter).ToArray();

            if (illegalIncludeRules.Any())
            {
                MessageBoxResult result = MessageBox.Show(
                    ManagementStrings.PolicyExtensionsWarning(),
                    ManagementStrings.PolicyExtensionsWarningTitle(),
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);

                if (result.Equals(MessageBoxResult.Yes))
                {
                    foreach (string s in illegalIncludeRules)
                    {
                        // On Yes, each flagged filter gets a recursive exclude under both
                        // %windows% and %programfiles%. These excludes stay out of the visible
                        // lists and enter the policy through PolicyUserContent.
                        unprotectedAreaExcludeAddedList = unprotectedAreaExcludeAddedList.Union(new[]
                        {
                            new RulesDirectory
                            {
                                filter = s,
                                path = "%windows%",
                                recursive = true
                            },
                            new RulesDirectory
                            {
                                filter = s,
                                path = "%programfiles%",
                                recursive = true
                            }
                        }).ToArray();
                    }
                    // Set before OkPressed checks contentChanged, so in Edit mode accepting the
                    // exclusions alone still brings up the version prompt.
                    contentChanged = true;
                }
            }

            return true;
        }

        private bool PathWithNoSubFolders(string path)
        {
            // Exact, case-sensitive matches only, so "C:\" or "d:" is not treated as a root path.
            return path.Equals("%anyvolume%") || path.Equals("%systemvolume%") || path.Equals(@"c:\") || path.Equals("c:");
        }

        /// <summary>
        /// The user requested version (will hold after ShowDialog)
        /// </summary>
        public ImageVersion PolicyVersion
        {
            get { return savedPolicyVersion;}
        }

        #endregion

        private void PolicyNameTextTextChanged(object sender, TextChangedEventArgs e)
        {
            // The name is set in the constructor before load; IsLoaded keeps that from counting as
            // an edit, while the button state is still refreshed.
            if (this.IsLoaded)
            {
                infoChanged = true;
            }
            ValidateButtonsAndComponents();
        }

        private void ValidateButtonsAndComponents()
        {
            // okButton is null until OnApplyTemplate, so earlier calls update only the option
            // controls below.
            if (okButton != null)
            {
                // Show mode locks the inputs and returns before the enabling rules below could
                // turn controls back on.
                if (mode == PolicyWindowMode.Show)
                {
                    SetViewOnlyMode();
                    return;
                }
                else
                {
                    okButton.IsEnabled = ValidateOkButton();
                }
            }

            bool horizonViewEnabled = OptimizeForView.IsChecked == true;
            // Either the view preset or image-management-only disables the upload interval and the
            // unprotected-area tab. If the selection is at index 0, or at -1 (none), it moves to
            // index 1.
            bool allowIncludeExclude = horizonViewEnabled || ImageManagementOnly.IsChecked == true;
            UploadInterval.IsEnabled = !allowIncludeExclude;

            UnprotectedAreaTab.IsEnabled = !allowIncludeExclude;
            if (!UnprotectedAreaTab.IsEnabled && PolicyTabs.SelectedIndex <= 0)
            {
                PolicyTabs.SelectedIndex = 1;
            }

            // The view preset locks the other three presets and EFS protection;
            // image-management-only does not.
            ImageManagementOnly.IsEnabled = !horizonViewEnabled;

            OptimizeForLan.IsEnabled = !horizonViewEnabled;
            DisableClientThrottling.IsEnabled = !horizonViewEnabled;

            //protect efs should be unchanged for image management only
            ProtectEfsFiles.IsEnabled = !horizonViewEnabled;
        }

        private bool ValidateOkButton()
        {
            // Checks run in order and the first failure sets the warning, so with an empty name
            // and a bad interval only the name message shows. Passing every check clears the
            // warning, but OK stays disabled until the name, description or content has changed.
            if (!ValidatePolicyName())
            {
                ErrorMessage = ManagementStrings.CvdPolicyNameCannotBeEmpty();
                return false;
            }
            else if (!ValidateUploadInterval())
            {
                ErrorMessage = ManagementStrings.UploadIntervalShouldBeNumeric();
                return false;
            }
            else if (!ValidateVolumes())
            {
                ErrorMessage = ManagementStrings.VolumesAreNotInTheCorrectFormat();
                return false;
            }
                

            ErrorMessage = string.Empty;
            return (infoChanged || contentChanged) && ValidatePolicyName();
        }

        private bool ValidateVolumes()
        {
            try
            {
                // Empty text passes. Example: "C, D:" splits on space, comma and colon into C, "",
                // D and "", and the empty pieces are skipped, so it passes. "CD" or "1" fails
                // because each piece must be a single letter.
                string volumesText = Volumes.Text;

                if (string.IsNullOrEmpty(volumesText))
                {
                    return true;
                }

                //splitting the volumes by spaces, commas and colons
                var volumes = volumesText.Split(new[] { ' ', ',', ':' });

                //each volume should have exactly one character 
                if (volumes.Where(volumeName => !string.IsNullOrEmpty(volumeName)).Any(volumeName => volumeName.Length != 1 || !Char.IsLetter(volumeName[0])))
                {
                    return false;
                }

            }
            catch
            {
                //if there is an exception - volume names are not in the right format
                return false;
            }
            return true;
        }

        private bool ValidateUploadInterval()
        {
            long uploadInterval;
            // Accepts whole non-negative numbers: "0" and "15" pass, while "-1", "1.5" and an
            // empty box fail.
            var isValid = long.TryParse(UploadInterval.Text, out uploadInterval);

            return isValid && uploadInterval >= 0;
        }

        private bool ValidatePolicyName()
        {
            // A whitespace-only name fails the second test once it is trimmed.
            return !string.IsNullOrEmpty(PolicyNameText.Text) && !string.IsNullOrEmpty(PolicyNameText.Text.Trim());
        }

        private void ExportButtonClicked(object sender, RoutedEventArgs e)
        {
            // With no subscriber there is nowhere to send the policy, so no file dialog is shown.
            if (OnExportPolicy == null)
            {
                return;
            }

            // PolicyUserContent calls BuildConfig, which parses the interval with long.Parse, so a
            // bad interval has to be caught first.
            if (!ValidateUploadInterval())
            {
                ErrorMessage = ManagementStrings.UploadIntervalShouldBeNumeric();
                return;
            }

            var exportPolicyDialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "XML files(*.xml)|*.xml"
            };

            // A cancelled dialog gives null and ends the export.
            var fileName = exportPolicyDialog.ShowDialog().Equals(System.Windows.Forms.DialogResult.OK) ? exportPolicyDialog.FileName : null;

            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            // The exported policy is built now from the current controls, including any hidden
            // exclude rules already accepted.
            OnExportPolicy(PolicyUserContent, fileName);
        }

        private void ImportButtonClicked(object sender, RoutedEventArgs e)
        {
            // Import replaces the displayed policy, so the user confirms first, and Cancel ends
            // it.
            MessageBoxResult operationApproved = MessageBox.Show(
                ManagementStrings.ImportingDataWillOverrideExistingConfiguration(),
                ManagementStrings.ImportCvdPolicy(),
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question);

            if (operationApproved == MessageBoxResult.Cancel)
            {
                return;
            }

            var importPolicyDialog = new System.Windows.Forms.OpenFileDialog { Multiselect = false, Filter = "All files(*.*)|*.*" };

            if (importPolicyDialog.ShowDialog().Equals(System.Windows.Forms.DialogResult.OK))
            {
                try
                {
                    //Get the path of specified file
                    var stream = importPolicyDialog.OpenFile();
                    var reader = new StreamReader(stream);
                    string policyFileDetails = reader.ReadToEnd();
                    // An empty file ends the import with no message and no change.
                    if (string.IsNullOrEmpty(policyFileDetails))
                    {
                        return;
                    }
                    // A file that is not a valid serialized policy throws here and goes to the
                    // catch below, which reports it and logs the exception.
                    var desktopPolicy = XmlUtils.XmlDeserializeFromString<DesktopPolicy>(policyFileDetails);

                    //in mirage - volumes are not saved in the serialized desktopPolicy
                    //but rather saved separatly in a volumes file
                    //in order to preserve that behavior - volumes are being cleared
                    //before the import process begins
                    Volumes.Clear();
                    // Replaces the interval, volumes, presets, configuration and all four rule
                    // lists. Preset toggles made before the import still count in BuildConfig,
                    // because their flags are not reset. The window is then marked changed and
                    // revalidated so that OK reflects the import.
                    SetDesktopPolicy(desktopPolicy);
                    contentChanged = true;
                    ValidateButtonsAndComponents();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(
                        ManagementStrings.CouldNotReadFromFileSeeLogForErrors(),
                        ManagementStrings.ImportCvdPolicy(),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);

                    // Logged at Info level with the exception, so the message box can point the
                    // user to the log.
                    logger.Info("Could not read policy file", exception);
                }
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The OK button comes from the window template, so it can only be found and wired
            // here, after the template is applied. ValidateButtonsAndComponents is then rerun now
            // that the button exists, which also locks Show mode.
            okButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            okButton.Click += OkPressed;

            ValidateButtonsAndComponents();

            // Add mode shows a creation title. Edit and Show modes show the name, the version from
            // the policy info and the ID.
            if (mode == PolicyWindowMode.Add)
            {
                Title = ManagementStrings.AddCvdPolicy();
                MirageResourceDictionary.SetWindowTitle(GetTemplateChild, ManagementStrings.AddCvdPolicy());
                MirageResourceDictionary.SetDescription(GetTemplateChild, ManagementStrings.CreateANewCvdPolicy());
                ErrorMessage = "";
            }
            else
            {
                Title = ManagementStrings.CvdPolicyDetails();
                MirageResourceDictionary.SetWindowTitle(GetTemplateChild, PolicyName + " " + policyInfo.PolicyIdentifier.Version + " (ID: " + PolicyId + ")");
                MirageResourceDictionary.SetDescription(GetTemplateChild, ManagementStrings.EditCvdPolicyPropertiesOrCreateANewVersionOfThisCvdPolicy());
            }
        }

        private void AddButtonClick(object sender, RoutedEventArgs e)
        {
            // Shared by the Add buttons. The clicked button's name is passed to the editor
            // together with a new rule.
            ListView listView = buttonListView[(Button) sender];

            RulesDirectory rulesDirectory = new RulesDirectory();
            // The wrapper is built around the rule passed to the dialog, and it is added only if
            // the dialog returns true.
            RulesDirectoryWrapper rulesDirectoryWrapper = new RulesDirectoryWrapper(rulesDirectory, false);
            EditRulesDirectoryWindow editRulesDirectoryWindow = new EditRulesDirectoryWindow(rulesDirectory, ((Button)sender).Name) { Owner = this };

            ObservableCollection<RulesDirectoryWrapper> rulesDirectoryList = (ObservableCollection<RulesDirectoryWrapper>)listView.DataContext;

            bool? response = editRulesDirectoryWindow.ShowDialog();
            if (response ?? false)
            {
                rulesDirectoryList.Add(rulesDirectoryWrapper);
                contentChanged = true;
                ValidateButtonsAndComponents();
            }

            // Selects the last row, which after a successful add is the new rule, and scrolls to
            // it.
            listView.SelectedIndex = rulesDirectoryList.Count - 1;
            listView.Focus();
            ScrollUtils.ScrollToTop(listView);
            listView.ScrollIntoView(rulesDirectoryWrapper);
        }

        private void EditButtonClick(object sender, RoutedEventArgs e)
        {
            ListView listView = buttonListView[(Button)sender];

            int index = listView.SelectedIndex;
            RulesDirectoryWrapper rulesDirectoryWrapper = (RulesDirectoryWrapper) listView.SelectedItem;
            if (rulesDirectoryWrapper == null)
            {
                return;
            }

            EditRulesDirectoryWindow editRulesDirectoryWindow = new EditRulesDirectoryWindow(rulesDirectoryWrapper.Rule, ((Button)sender).Name) { Owner = this };
            ObservableCollection<RulesDirectoryWrapper> rulesDirectoryList = (ObservableCollection<RulesDirectoryWrapper>)listView.DataContext;

            bool? response = editRulesDirectoryWindow.ShowDialog();
            if (response ?? false)
            {
                // The dialog edits the wrapped rule in place. Removing the wrapper and reinserting
                // it at the same index makes the collection raise change notifications, so the
                // list redraws the row. Removal clears the selection, which is why the old index
                // is restored below.
                int currIndex = rulesDirectoryList.IndexOf(rulesDirectoryWrapper);
                rulesDirectoryList.Remove(rulesDirectoryWrapper);
                rulesDirectoryList.Insert(currIndex, rulesDirectoryWrapper);
                contentChanged = true;
                ValidateButtonsAndComponents();
            }

            listView.SelectedIndex = index;
            listView.Focus();
        }

        private void RemoveButtonClick(object sender, RoutedEventArgs e)
        {
            ListView listView = buttonListView[(Button)sender];
            ObservableCollection<RulesDirectoryWrapper> rulesDirectoryList = (ObservableCollection<RulesDirectoryWrapper>)listView.DataContext;
            // An index of -1 means nothing is selected, so there is nothing to remove.
            if (listView.SelectedIndex < 0)
            {
                return;
            }
            
            rulesDirectoryList.RemoveAt(listView.SelectedIndex);
            contentChanged = true;
            ValidateButtonsAndComponents();
        }

        private void ListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void UploadIntervalTextChanged(object sender, TextChangedEventArgs e)
        {
            // This handler and the ones below ignore events raised while the constructor fills the
            // controls. After load they mark the content changed and revalidate.
            if (!this.IsLoaded)
            {
                return;
            }

            contentChanged = true;
            ValidateButtonsAndComponents();
        }

        private void ProtectEfsFilesChanged(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            contentChanged = true;
            ValidateButtonsAndComponents();
        }

        private void HideBalloonsChanged(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            contentChanged = true;
            // Also records the toggle so that BuildConfig merges the balloon preset; the other
            // preset handlers below do the same with their own flags.
            hideBalloonsChanged = true;
            ValidateButtonsAndComponents();
        }

        private void OptimizeForViewChanged(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            contentChanged = true;
            optimizeForViewChanged = true;
            ValidateButtonsAndComponents();
        }

        private void ImageManagementOnlyChanged(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            contentChanged = true;
            imageManagementOnlyChanged = true;
            ValidateButtonsAndComponents();
        }

        private void OptimizeForLanChanged(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            contentChanged = true;
            optimizeForLanChanged = true;
            ValidateButtonsAndComponents();
        }

        private void DisableClientThrottlingChanged(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            contentChanged = true;
            disableClientThrottlingChanged = true;
            ValidateButtonsAndComponents();
        }

        private void VolumesTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            contentChanged = true;
            // Typing a volume list switches the window to protecting the selected volumes.
            ProtectAllVolumes.IsChecked = false;
            ProtectSelectedVolumes.IsChecked = true;
            ValidateButtonsAndComponents();
        }

        private void ProtectAllVolumes_Checked(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            contentChanged = true;
            // This handler and the next keep the two volume options opposite to each other.
            ProtectAllVolumes.IsChecked = true;
            ProtectSelectedVolumes.IsChecked = false;
            ValidateButtonsAndComponents();
        }

        private void ProtectSelectedVolumes_Checked(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            contentChanged = true;
            ProtectSelectedVolumes.IsChecked = true;
            ProtectAllVolumes.IsChecked = false;
            ValidateButtonsAndComponents();
        }

        private void PolicyDescTextTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            // Description edits count as info changes, which enable OK without bringing up the
            // version prompt.
            infoChanged = true;
            ValidateButtonsAndComponents();
        }

        private void InitComponentsStore()
        {
            // Each list is paired with its three buttons in listButtons, and each button points
            // back to its list in buttonListView.
            listButtons.Add(UnprotectedIncludeList, new[] { UnpIPAddButton, UnpIPEditButton, UnpIPRemoveButton });
            listButtons.Add(UnprotectedExcludeList, new[] { UnpEPAddButton, UnpEPEditButton, UnpEPRemoveButton });
            buttonListView.Add(UnpIPAddButton, UnprotectedIncludeList);
            buttonListView.Add(UnpIPEditButton, UnprotectedIncludeList);
            buttonListView.Add(UnpIPRemoveButton, UnprotectedIncludeList);
            buttonListView.Add(UnpEPAddButton, UnprotectedExcludeList);
            buttonListView.Add(UnpEPEditButton, UnprotectedExcludeList);
            buttonListView.Add(UnpEPRemoveButton, UnprotectedExcludeList);

            listButtons.Add(UserIncludeList, new[] { UsrIPAddButton, UsrIPEditButton, UsrIPRemoveButton });
            listButtons.Add(UserExcludeList, new[] { UsrEPAddButton, UsrEPEditButton, UsrEPRemoveButton });
            buttonListView.Add(UsrIPAddButton, UserIncludeList);
            buttonListView.Add(UsrIPEditButton, UserIncludeList);
            buttonListView.Add(UsrIPRemoveButton, UserIncludeList);
            buttonListView.Add(UsrEPAddButton, UserExcludeList);
            buttonListView.Add(UsrEPEditButton, UserExcludeList);
            buttonListView.Add(UsrEPRemoveButton, UserExcludeList);
        }

        private void SetViewOnlyMode()
        {
            // Runs on every ValidateButtonsAndComponents call in Show mode and disables the text
            // inputs, the rule buttons, import and OK.
            PolicyNameText.IsEnabled = false;
            PolicyDescText.IsEnabled = false;
            UploadInterval.IsEnabled = false;
            Volumes.IsEnabled = false;
            ProtectEfsFiles.IsEnabled = false;

            ImageManagementOnly.IsEnabled = false;

            UnpIPAddButton.IsEnabled = false;
            UnpIPEditButton.IsEnabled = false;
            UnpIPRemoveButton.IsEnabled = false;
            UnpEPAddButton.IsEnabled = false;
            UnpEPEditButton.IsEnabled = false;
            UnpEPRemoveButton.IsEnabled = false;

            UsrIPAddButton.IsEnabled = false;
            UsrIPEditButton.IsEnabled = false;
            UsrIPRemoveButton.IsEnabled = false;
            UsrEPAddButton.IsEnabled = false;
            UsrEPEditButton.IsEnabled = false;
            UsrEPRemoveButton.IsEnabled = false;

            ImportButton.IsEnabled = false;

            okButton.IsEnabled = false;
        }

        private void ShowFactoryRulesCheckBoxChanged(object sender, RoutedEventArgs e)
        {
            // Has no IsLoaded guard and does not set contentChanged, so showing or hiding factory
            // rules does not by itself enable OK or bring up the version prompt. All four lists
            // scroll to the top after rows are added or removed.
            if (((CheckBox)sender).IsChecked == true)
            {
                AddFactoryToLists();
            }
            else
            {
                RemoveFactoryFromLists();
            }

            ScrollUtils.ScrollToTop(UnprotectedIncludeList);
            ScrollUtils.ScrollToTop(UnprotectedExcludeList);
            ScrollUtils.ScrollToTop(UserIncludeList);
            ScrollUtils.ScrollToTop(UserExcludeList);
        }
    }
}
