namespace Management.Wpf
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    using Management.ClientCommon.Controls;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    /// <summary>
    /// Interaction logic for CaptureLayerControl.xaml
    /// </summary>
    public partial class CaptureLayerControl : ICaptureLayerControl
    {
        /// <summary>
        /// The PVD-ID
        /// </summary>
        private PvdId pvdId;

        /// <summary>
        /// Selected layer type.
        /// </summary>
        private LayerType layerType;

        /// <summary>
        /// Base-image infos.
        /// </summary>
        private ICollection<BaseImageInfo> baseImageInfos;

        /// <summary>
        /// Called when base-image candidate changes.
        /// </summary>
        public event Action OnLayerSelectionChanged;

        /// <summary>
        /// Called when the layer name gets changed
        /// </summary>
        public event Action<string> OnLayerNameChanged;

        /// <summary>
        /// Called when the user commits to capture.
        /// </summary>
        public event Action<object> OnCommit;

        /// <summary>
        /// Initializes a new instance of the <see cref="CaptureLayerControl"/> class.
        /// </summary>
        public CaptureLayerControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Invokes the name changed function.
        /// </summary>
        private void InvokeNameChanged(string obj)
        {
            // The handler is copied to a local first, so it cannot become null between the test
            // and the call.
            var callback = this.OnLayerNameChanged;
            if (callback != null)
            {
                callback(obj);
            }
        }

        /// <summary>
        /// Gets the first candidate base-image
        /// </summary>
        /// <param name="biInfos">The base-image infos</param>
        /// <returns> The first candidate index</returns>
        private int GetFirstCandidateIndex(ICollection<BaseImageInfo> biInfos)
        {
            // Returns the position of the first upgrade candidate, or 0 when there is none. For
            // [A, B*, C] the result is 1. Matching is by Id, so an earlier entry with the same Id
            // would be chosen instead.
            var firstCandidate = biInfos.FirstOrDefault(x => x.IsUpgradeCandidate);
            if (firstCandidate == null)
            {
                return 0;
            }

            int index = 0;
            foreach (var info in biInfos)
            {
                if (info.Id == firstCandidate.Id)
                {
                    break;
                }

                index++;
            }

            return index;
        }

        /// <summary>
        /// Called when the state of the OK button should be validated.
        /// </summary>
        public event Action ValidateOkButton;

        #region ICaptureLayerControl Members

        /// <summary>
        /// Flag to indicate we can handle events
        /// </summary>
        private bool controlInitialized = false;

        /// <summary>
        /// Initialize the layer name within the dialog.
        /// </summary>
        /// <param name="biInfos">The base-image infos</param>
        /// <param name="selectedCvdId">The selected Cvd-ID</param>
        /// <param name="desiredLayerType">The desired layer type to display</param>
        public void Init(ICollection<BaseImageInfo> biInfos, PvdId selectedCvdId, LayerType desiredLayerType)
        {
            // Set before anything else, so name changes made during and after Init reach the host.
            // Text changes raised earlier, during InitializeComponent, are ignored by
            // LayerNameText_TextChanged.
            controlInitialized = true;

            this.PvdId = selectedCvdId;

            // just a UI filter - can't filter in side of the mediator - layers must be mixed for internal API
            this.baseImageInfos = biInfos.Where(entry => entry.LayerType == desiredLayerType).ToList();
            this.LayerType = desiredLayerType;

            this.LayerNameText.Focus();

            if (this.baseImageInfos == null || this.baseImageInfos.Count == 0)
            {
                this.MajorVersionLabel.Visibility = Visibility.Hidden;
                this.MinorVersionLabel.Visibility = Visibility.Hidden;

                this.UpdateRadioButton.IsEnabled = false;

                // Create mode stays active, so the host receives the initial name here.
                this.InvokeNameChanged(this.LayerNameText.Text);
            }
            else
            {
                this.UpdateExistingBiGrid.DataContext = this.baseImageInfos;
                this.UpdateRadioButton.IsEnabled = true;

                if (this.baseImageInfos.Any(info => info.IsUpgradeCandidate))
                {
                    // Checking this raises UpdateRadioButton_Checked, which enables the update
                    // grid and revalidates OK. Setting the index may then raise
                    // OnLayerSelectionChanged.
                    this.UpdateRadioButton.IsChecked = true;
                    this.LayerComboBox.SelectedIndex = this.GetFirstCandidateIndex(this.baseImageInfos);
                }
                else
                {
                    // Candidates exist but none is an upgrade candidate, so create mode stays and
                    // the host gets the current name.
                    this.InvokeNameChanged(this.LayerNameText.Text);
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the selected layer.
        /// </summary>
        public string LayerName
        {
            get
            {
                // The typed name is trimmed, matching the whitespace check in OkButtonEnabled.
                // Update mode takes the name of the selected layer and needs an item to be
                // selected.
                return this.CreateNewRadioButton.IsChecked == true
                           ?
                               this.LayerNameText.Text != null ? this.LayerNameText.Text.Trim() : null
                           :
                               ((BaseImageInfo)this.LayerComboBox.SelectedItem).Name;
            }

            set
            {
                this.LayerNameText.Text = value;
            }
        }

        /// <summary>
        /// Gets or sets the layer version.
        /// </summary>
        public string LayerVersion
        {
            get
            {
                // In create mode the typed text is returned as is and is checked only by
                // OkButtonEnabled. Otherwise the version is derived from the selected layer. For
                // 2.3 the minor step gives "2.4" and the major step gives "3.0". The cast needs an
                // item to be selected in LayerComboBox.
                return this.CreateNewRadioButton.IsChecked == true
                           ? this.LayerVersionText.Text
                           : this.MinorVersionRadioButton.IsChecked == true
                                 ?
                                     ((BaseImageInfo) this.LayerComboBox.SelectedItem).BiIdentifier.Version.Major
                                     + "." + (((BaseImageInfo)this.LayerComboBox.SelectedItem).BiIdentifier.Version.Minor + 1)
                                 :
                                     (((BaseImageInfo)this.LayerComboBox.SelectedItem).BiIdentifier.Version.Major + 1) + ".0";
            }

            set
            {
                this.LayerVersionText.Text = value;
            }
        }

        /// <summary>
        /// Gets the previous selected base-image-info, null for new base-image-info.
        /// </summary>
        public ImageIdentifier PreviousLayerVersion
        {
            get
            {
                // Returns null in create mode; otherwise it is the identifier of the layer being
                // updated.
                return this.CreateNewRadioButton.IsChecked == true ? null : ((BaseImageInfo)this.LayerComboBox.SelectedItem).BiIdentifier;
            }
        }

        /// <summary>
        /// Gets or sets the layer description.
        /// </summary>
        public string LayerDescription
        {
            get
            {
                return this.CreateNewRadioButton.IsChecked == true ? this.LayerDescriptionText.Text : this.NewLayerDescriptionText.Text;
            }

            set
            {
                // Both description boxes get the same value, so either mode starts with it.
                this.LayerDescriptionText.Text = value;
                this.NewLayerDescriptionText.Text = value;
            }
        }

        /// <summary>
        /// Gets or sets the CVD-ID
        /// </summary>
        public PvdId PvdId
        {
            get
            {
                return pvdId;
            }

            set
            {
                pvdId = value;
            }
        }

        /// <summary>
        /// Gets the base-image ID or null for new BI-ID
        /// </summary>
        public int? BIID
        {
            get
            {
                // Returns null in create mode, because no layer exists yet.
                return this.CreateNewRadioButton.IsChecked == true ? new int?() : ((BaseImageInfo)this.LayerComboBox.SelectedItem).BiIdentifier.ID;
            }
        }

        /// <summary>
        /// Tests if the OK button should be enabled.
        /// </summary>
        /// <returns>True if the OK button should be enabled; otherwise, false</returns>
        public bool OkButtonEnabled()
        {
            if (this.CreateNewRadioButton.IsChecked == true)
            {
                if (this.LayerNameText == null)
                {
                    return false;
                }

                // Names that are only whitespace count as empty.
                if (string.IsNullOrEmpty(this.LayerNameText.Text) || string.IsNullOrEmpty(this.LayerNameText.Text.Trim()))
                {
                    return false;
                }

                // Only create mode validates the version, because update mode derives it. Only
                // FormatException is handled; other exceptions from Parse propagate.
                try
                {
                    ImageVersion.Parse(this.LayerVersionText.Text);
                    // Clears an error shown by an earlier invalid entry.
                    this.BIVersionTextError.Visibility = Visibility.Hidden;
                }
                catch (FormatException)
                {
                    this.BIVersionTextError.Visibility = Visibility.Visible;
                    return false;
                }
            }

            // Update mode is valid once a layer is selected, because the name and version come from
            // the selected layer.
            return this.CreateNewRadioButton.IsChecked == true || this.LayerComboBox.SelectedItem != null;
        }

        /// <summary>
        /// Gets the selected layer type.
        /// </summary>
        public LayerType LayerType
        {
            get
            {
                return this.layerType;
            }

            private set
            {
                this.layerType = value;
                // Any type other than Base is shown as App.
                this.LayerTypeText.Content = value == LayerType.Base ? ManagementStrings.Base() : ManagementStrings.App();
            }
        }

        /// <summary>
        /// Gets a flag that indicates that a new layer should be created
        /// </summary>
        public bool NewLayer
        {
            get
            {
                return this.CreateNewRadioButton.IsChecked == true;
            }
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Button handling for "Update" base image.
        /// </summary>
        /// <param name="sender">The triggering object</param>
        /// <param name="e">Event arguments</param>
        public void Button_Update_Base_Image_Click(object sender, RoutedEventArgs e)
        {
            var callback = this.OnCommit;
            if (callback != null)
            {
                // Passes this control so the host can read the entered values through its
                // properties.
                callback(this);
            }
        }

        /// <summary>
        /// Handles a check event for the RadioButton corresponding to "create new base image".
        /// </summary>
        /// <param name="sender">The triggering object</param>
        /// <param name="e">Event arguments</param>
        private void CreateNewRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (this.ValidateOkButton != null)
            {
                this.ValidateOkButton();
            }

            // CreateNewRadioButton is checked in XAML, so this handler runs inside
            // InitializeComponent before the later grids exist. In that case it returns early.
            if (this.UpdateExistingBiGrid == null || this.CreateNewBiGrid == null)
            {
                return;
            }

            UpdateExistingBiGrid.IsEnabled = false;
            CreateNewBiGrid.IsEnabled = true;

            // Returning to create mode reports the typed name again. Update mode never reports a
            // name from this handler.
            this.InvokeNameChanged(this.LayerNameText.Text);
        }

        /// <summary>
        /// Handles a check event for the RadioButton corresponding to "update base image".
        /// </summary>
        /// <param name="sender">The triggering object</param>
        /// <param name="e">Event arguments</param>
        private void UpdateRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (this.ValidateOkButton != null)
            {
                this.ValidateOkButton();
            }

            if (this.UpdateExistingBiGrid == null || this.CreateNewBiGrid == null)
            {
                return;
            }

            this.UpdateExistingBiGrid.IsEnabled = true;
            this.CreateNewBiGrid.IsEnabled = false;
        }

        /// <summary>
        /// Handles the text changed event for base-image name.
        /// </summary>
        /// <param name="sender">The triggering object</param>
        /// <param name="e">Event arguments</param>
        private void LayerNameText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text set before Init must not be reported to the host.
            if (this.controlInitialized)
            {
                this.InvokeNameChanged(this.LayerNameText.Text);
            }

            if (this.ValidateOkButton != null)
            {
                this.ValidateOkButton();
            }
        }

        /// <summary>
        /// Handles the text changed event for base-image version.
        /// </summary>
        /// <param name="sender">The triggering object</param>
        /// <param name="e">Event arguments</param>
        private void LayerVersionText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.ValidateOkButton != null)
            {
                this.ValidateOkButton();
            }
        }

        /// <summary>
        /// Handling for a new base image candidate.
        /// </summary>
        /// <param name="sender">The triggering object</param>
        /// <param name="e">Event arguments</param>
        private void LayerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.OnLayerSelectionChanged != null)
            {
                this.OnLayerSelectionChanged();
            }

            if (this.ValidateOkButton != null)
            {
                this.ValidateOkButton();
            }
        }

        /// <summary>
        /// Sets an error message displayed in the UI.
        /// </summary>
        public string ErrorMessage
        {
            set { MirageResourceDictionary.SetWarning(GetTemplateChild, value); }
        }
        #endregion
    }
}
