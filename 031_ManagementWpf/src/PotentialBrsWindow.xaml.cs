/*
 * Shows a display-only list of potential branch reflectors, with a button that raises
 * GoToBrsAction to move to the reflector view. The list view is bound to an observable collection,
 * so refilling it through AddPotentialBrs updates the display, and the button is enabled only
 * while the list has entries. The buttons are found in OnApplyTemplate, so AddPotentialBrs must
 * run after it. Init turns off row selection, and OnClose detaches the button handler.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;
using Ralsalia.Common;

namespace Management.Wpf
{
    public partial class PotentialBrsWindow : Window, IPotentialBrsWindow
    {
        /// <summary>
        /// Bound once as the ItemsSource in the constructor, then cleared and refilled in place
        /// rather than replaced, so the binding stays valid.
        /// </summary>
        private readonly ObservableCollection<PotentinalBranchReflectorInfo> potentialBrs;
        private Button closeButton;
        private Button goToBrsbutton;

        public PotentialBrsWindow() {
            InitializeComponent();
            Title = ManagementStrings.PotentialBranchReflectors();

            potentialBrs = new ObservableCollection<PotentinalBranchReflectorInfo>();
            PotentialDevicesListView.ItemsSource = potentialBrs;
        }

        public void Init() {
            PotentialDevicesListView.SelectionChanged += SelectionChanged;
        }

        private void SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Clearing the selection at once keeps rows from staying selected, so the list serves
            // only as a display.
            PotentialDevicesListView.SelectedItem = null;
        }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();

            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, Title);
            MirageResourceDictionary.SetDescription(GetTemplateChild, ManagementStrings.PotentialBranchReflectorsDescription());

            closeButton = MirageResourceDictionary.GetCancelButton(GetTemplateChild);
            closeButton.Content = ManagementStrings.Close();

            goToBrsbutton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            goToBrsbutton.Content = ManagementStrings.PotentialBranchReflectorsShowInBrView();
            goToBrsbutton.Click += onGoToBrListView;
            // Stays disabled until AddPotentialBrs supplies at least one entry.
            goToBrsbutton.IsEnabled = false;
        }

        private void onGoToBrListView(object sender, RoutedEventArgs e) {
            OnNextPageAction();
        }

        public void AddPotentialBrs(IList<PotentinalBranchReflectorInfo> brs) {
            potentialBrs.Clear();
            foreach(PotentinalBranchReflectorInfo br in brs) {
                potentialBrs.Add(br);
            }

            // For example, two entries enable the button, and a later empty list disables it
            // again.
            if(brs.Count > 0) {
                goToBrsbutton.IsEnabled = true;
            } else {
                goToBrsbutton.IsEnabled = false;
            }
        }

        public event Action GoToBrsAction;
        private void OnNextPageAction() {
            if(GoToBrsAction != null) {
                GoToBrsAction();
            }
        }
        /// <summary>
        /// This method should be called when the window is closed.
        /// </summary>
        public void OnClose() {
            goToBrsbutton.Click -= onGoToBrListView;
        }
    }
}
