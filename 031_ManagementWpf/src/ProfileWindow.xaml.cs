/*
 * Backs a profile create/edit window: the caller fills ProfileName, Description and FoldersTree
 * and listens to OnLoad, NameChanged and OnCommit. The OK button comes from the window template in
 * OnApplyTemplate, which then raises OnLoad, so anything that touches okButton needs the template
 * applied first. Pressing OK first asks the device list control to apply its filters, and OnCommit
 * is raised only if they are valid.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;

namespace Management.Wpf
{
    /// <summary>
    /// The window for profiles - create\edit
    /// </summary>
    public partial class ProfileWindow : System.Windows.Window, IProfileWindow, IManagementWindow
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public ProfileWindow()
        {
            this.InitializeComponent();
            // The device list starts with its filters check box checked; deviceListControl exists
            // only after InitializeComponent above.
            deviceListControl.ShowFiltersCheckBox.IsChecked = true;
        }
        #endregion

        #region IProfileWindow Members

        /// <summary>
        /// The list of the folders tree to display in the control
        /// </summary>
        public IList<ICheckBoxTreeViewItem> FoldersTree { get { return (IList<ICheckBoxTreeViewItem>) this.foldersTree.ItemsSource; } set { this.foldersTree.ItemsSource = value; } }

        public event Action OnCommit;
        public event Action OnLoad;
        public event Action NameChanged;

        public string ProfileName { get { return NameText.Text; } set { NameText.Text = value; } }
        public string Description { get { return DescText.Text; } set { DescText.Text = value; } }

        /// <summary>
        /// Set the error message
        /// </summary>
        public string ErrorMessage { set { MirageResourceDictionary.SetWarning(this.GetTemplateChild, value); } }
        #endregion

        #region IManagementWindow Members

        /// <summary>
        /// The window title
        /// </summary>
        public string WindowTitle { set { Title = value;MirageResourceDictionary.SetWindowTitle(this.GetTemplateChild, value); } }

        /// <summary>
        /// The window description
        /// </summary>
        public string WindowDescription { set { MirageResourceDictionary.SetDescription(this.GetTemplateChild, value); } }

        /// <summary>
        /// Enable\Disable the 'Ok' button
        /// </summary>
        public bool OkEnabled { set { okButton.IsEnabled = value; } }
        #endregion

        #region Protected Methods

        public IContainerControl DeviceListControl
        {
            get { return deviceListControl; }
        }

        public void SetAsViewOnly()
        {
            NameText.IsEnabled = false;
            DescText.IsEnabled = false;
            foldersTree.IsEnabled = false;
            // okButton is assigned only in OnApplyTemplate, so calling this before the template is
            // applied finds it null.
            okButton.IsEnabled = false;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            okButton = MirageResourceDictionary.GetOkButton(this.GetTemplateChild);

            okButton.Click += this.OkPressed;

            // OnLoad is raised after okButton is fetched and wired, so handlers can already use
            // OkEnabled or SetAsViewOnly.
            if (OnLoad != null) OnLoad();
        }
        #endregion

        private Button okButton;
        private void OkPressed(object sender, System.Windows.RoutedEventArgs e)
        {
            // ApplyFilters(false) reports whether the device filters are valid; when it returns
            // false the press is dropped and OnCommit is not raised.
            var isValid = deviceListControl.ApplyFilters(false);
            if (!isValid)
                return;
            if (OnCommit != null) OnCommit();
        }

        /// <summary>
        /// Raises NameChanged on each text change but passes no text, so listeners read
        /// ProfileName, which is not trimmed.
        /// </summary>
        private void NameTextChanged(object sender, TextChangedEventArgs e){
            if (NameChanged != null)
                NameChanged();
        }
    }
}
