/*
 * A WPF user control that offers a choice between using the current layer, removing the layer, or
 * picking one from an embedded base-image list, which is enabled only while the list option is
 * chosen. Each radio-button change goes through BIButtonChanged, which raises
 * BITypeSelectionChanged and then recomputes whether the list is enabled. The other setters
 * control label text, the visibility of the radio panel, the warning and the loading indicators,
 * and the list's selection mode. CloseAnimations disposes the loading animation hosts that
 * OnInitialized filled with GIF frames.
 */
using Management.ClientCommon;
using Management.Wpf.Wizards;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for BISelectionOrUseCurrentControl.xaml
    /// </summary>
    public partial class BISelectionOrUseCurrentControl : UserControl, IBISelectionOrUseCurrentControl
    {
        public delegate void BISelectionEventHandler(BISelectionOrUseCurrentControl control);
        public event Action BITypeSelectionChanged;

        public BISelectionOrUseCurrentControl()
        {
            InitializeComponent();
            // This runs after InitializeComponent, so it reflects the initial check states set in
            // the XAML.
            baseImageListControl.IsEnabled = this.IsShowLayerList();
        }

        public string UseCurrentLayerText
        {
            get
            {
                return useCurrentLayer.Content.ToString();
            }
            set
            {
                useCurrentLayer.Content = value;
            }
        }

        public string RemoveLayerText
        {
            get
            {
                return removeLayer.Content.ToString();
            }
            set
            {
                // A null text collapses the remove option so it takes no layout space, and any
                // non-null text shows it again.
                removeLayer.Visibility = value == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                removeLayer.Content = value;
            }
        }

        public string SelectLayerFromListText
        {
            get
            {
                return selectLayerFromList.Content.ToString();
            }
            set
            {
                selectLayerFromList.Content = value;
            }
        }

        public bool UseCurrentLayerChecked
        {
            get
            {
                // IsChecked is a nullable bool, and reading .Value requires that the button is
                // never left in the null (indeterminate) state.
                return useCurrentLayer.IsChecked.Value;
            }
            set
            {
                useCurrentLayer.IsChecked = value;
            }
        }

        public bool RemoveLayerChecked
        {
            get
            {
                return removeLayer.IsChecked.Value;
            }
            set
            {
                removeLayer.IsChecked = value;
            }
        }

        private void BIButtonChanged(object sender, RoutedEventArgs e)
        {
            if (BITypeSelectionChanged != null)
            {
                BITypeSelectionChanged();
            }
            // Checked events raised while the XAML is still loading can arrive before this field
            // is assigned.
            if (baseImageListControl != null)
            {
                baseImageListControl.IsEnabled = this.IsShowLayerList();
            }
        }

        private bool IsShowLayerList()
        {
            // The list is enabled only when both of these are unchecked. For example, false and
            // false gives true.
            return !this.UseCurrentLayerChecked && !this.RemoveLayerChecked;
        }

        public bool RadiosPanelEnabled
        {
            set
            {
                // Showing the panel also checks use-current and disables the list, and hiding it
                // does the reverse. These values are set directly rather than through
                // IsShowLayerList.
                RadiosPanel.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                useCurrentLayer.IsChecked = value;
                baseImageListControl.IsEnabled = !value;
            }
        }

        public bool WarningTextEnabled
        {
            set
            {
                // Hidden keeps the warning's layout space, unlike the Collapsed used elsewhere in
                // this control.
                BIWarning.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            }
        }

        public IDataListContainerControl BaseImageListViewControl
        {
            get
            {
                return baseImageListControl;
            }
        }

        public System.Windows.Controls.SelectionMode SelectionMode
        {
            set
            {
                baseImageListControl.SelectionMode = value;
            }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Loads the animation frames only after the base initialization, once the child
            // controls exist.
            LoadingHelper.LoadGifsFromResource(this.baseImageListControl.pictureBoxLoadingNormal);
        }

        public bool BaseImagePropertiesLoadingVisible
        {
            set
            {
                // The label and the animation host are always shown or hidden together.
                this.baseImageListControl.Loading_Label.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                this.baseImageListControl.loadingFilteredPictureHost.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        public void CloseAnimations()
        {
            // The hosts are not recreated here, so this belongs at teardown.
            this.baseImageListControl.loadingFilteredPictureHost.Dispose();
            this.baseImageListControl.pictureBoxLoadingNormal.Dispose();
        }


        bool IBISelectionOrUseCurrentControl.IsEnabled
        {
            // This explicit interface member forwards to UIElement.IsEnabled, so it enables or
            // disables the whole control along with its children.
            get { return this.IsEnabled; }
            set
            {
                this.IsEnabled = value;
            }
        }

    }
}
