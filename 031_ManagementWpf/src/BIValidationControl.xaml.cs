/*
 * Collects assignment compatibility validation results into an observable collection bound to
 * BlockedCVDsListView, and shows the selected result's details in validationProblemDetails.
 * Callers add results with AddValidationResult, which selects the first one. They then call
 * FinishedAssignmentValidation with the total checked, which hides the progress indicator, prints
 * how many passed and reveals the force, unforce and force-all buttons when any result was
 * collected. The buttons do no work themselves; each raises an event carrying a copy of either the
 * selection or all results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Controls;
using Ralsalia.Common;
using Ralsalia.Management.Common;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for BIValidationControl.xaml
    /// </summary>
    public partial class BIValidationControl : UserControl, IAssignValidationControl
    {
        /// <summary>
        /// Backing store for the list view; items added here appear in BlockedCVDsListView without
        /// further calls, so every list item is of this result type.
        /// </summary>
        private readonly ObservableCollection<AssignmentCompatibilityValidationResult> validationResults;
        /// <summary>
        /// Read only by FinishedAssignmentValidation to pick the device or CVD wording, so
        /// IsDeviceValidator must be set before that call.
        /// </summary>
        private bool isDeviceValidator = false;

        public event Action OnValidationSelectionChanged;

        public BIValidationControl()
        {
            InitializeComponent();
            validationResults = new ObservableCollection<AssignmentCompatibilityValidationResult>();
            this.BlockedCVDsListView.ItemsSource = this.validationResults;
        }

        /// <summary>
        /// The change event is raised before the null check, so listeners also hear when the
        /// selection is cleared, for example after ClearValidationResult empties the list; details
        /// update only while an item stays selected.
        /// </summary>
        private void BlockedCVDsListViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.OnValidationSelectionChanged != null)
            {
                this.OnValidationSelectionChanged();
            }
            if (this.BlockedCVDsListView.SelectedItem == null)
            {
                return;
            }
            InvokeOnProblemClick((AssignmentCompatibilityValidationResult)
                                 this.BlockedCVDsListView.SelectedItem);
        }

        public event Action<IList<AssignmentCompatibilityValidationResult>> OnUnforceApproveButtonOnClick;
        private void UnforceApproveButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (this.OnUnforceApproveButtonOnClick != null)
            {
                this.OnUnforceApproveButtonOnClick(this.GetValidationsSelection());
            }
        }
        public event Action<IList<AssignmentCompatibilityValidationResult>> OnForceApproveButtonOnClick;
        private void ForceApproveButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (this.OnForceApproveButtonOnClick != null)
            {
                this.OnForceApproveButtonOnClick(this.GetValidationsSelection());
            }
            
        }

        public event Action<IList<AssignmentCompatibilityValidationResult>> OnForceApproveAllButtonOnClick;
        private void ForceApproveAllButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (this.OnForceApproveAllButtonOnClick != null)
            {
                // Unlike the other two buttons, this passes every collected result, selected or
                // not.
                this.OnForceApproveAllButtonOnClick(this.GetValidationResult());
            }
        }

        /// <summary>
        /// Copies SelectedItems into a new list sized to the selection, so handlers get a list that
        /// later selection changes do not alter; nothing selected gives an empty list.
        /// </summary>
        public IList<AssignmentCompatibilityValidationResult> GetValidationsSelection()
        {
            IList<AssignmentCompatibilityValidationResult> selectedList = new List<AssignmentCompatibilityValidationResult>(this.BlockedCVDsListView.SelectedItems.Count);
            foreach (AssignmentCompatibilityValidationResult result in this.BlockedCVDsListView.SelectedItems)
            {
                selectedList.Add(result);
            }
            return selectedList;
        }

        public bool ListViewEnable
        {
            set
            {
                if (value)
                {
                    listTitle.Visibility = Visibility.Visible;
                    listBorder.Visibility = Visibility.Visible;
                    BlockedCVDsListView.Visibility = Visibility.Visible;
                    validationProblemDetails.Visibility = Visibility.Visible;
                }
                else
                {
                    listTitle.Visibility = Visibility.Collapsed;
                    listBorder.Visibility = Visibility.Collapsed;
                    BlockedCVDsListView.Visibility = Visibility.Collapsed;
                    validationProblemDetails.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void InvokeOnProblemClick(
                AssignmentCompatibilityValidationResult validationResult)
        {
            validationProblemDetails.SetValidationResult(validationResult);
        }

        public void AddValidationResult(IList<AssignmentCompatibilityValidationResult> results)
        {
            // Visibility follows the batch passed in, not the accumulated collection, so adding an
            // empty batch hides the list even if earlier results remain.
            this.ListViewEnable = results.Count > 0;
            foreach (AssignmentCompatibilityValidationResult result in results)
            {
                this.validationResults.Add(result);
            }
            // Setting SelectedIndex can fire the selection handler, which also shows details; the
            // explicit call covers the case where index 0 was already selected and no change event
            // fires.
            if (this.validationResults.Count > 0)
            {
                this.BlockedCVDsListView.SelectedIndex = 0;
                InvokeOnProblemClick(this.validationResults[0]);
            }
        }

        /// <summary>
        /// Returns a new list, so callers may modify it without touching the bound collection.
        /// </summary>
        public IList<AssignmentCompatibilityValidationResult> GetValidationResult()
        {
            return new List<AssignmentCompatibilityValidationResult>(this.validationResults);
        }

        public int Count
        {
            get
            {
                return this.validationResults.Count;
            }
        }

        /// <summary>
        /// Only empties the collection; list visibility, the shown details and the buttons keep
        /// their current state.
        /// </summary>
        public void ClearValidationResult()
        {
            this.validationResults.Clear();
        }

        public void FinishedAssignmentValidation(int total)
        {
            // Despite its name, success counts the collected results, and total minus it is what
            // the label reports as passed: with total 10 and 3 results the text starts with 7 and
            // the icon is shown, while with 3 of 3 it starts with 0 and the icon is left as it
            // was.
            int success = this.validationResults.Count;
            this.LoadingFilteredPictureHost2.Visibility = Visibility.Collapsed;
            this.Validating_Label.Visibility = Visibility.Collapsed;
            this.successfulCVDs.Visibility = Visibility.Visible;
            int effective = total - success;
            if (effective > 0)
            {
                this.successfulCVDsIcon.Visibility = Visibility.Visible;
            }
            this.successfulCVDs.Text = effective + " " +
                                       string.Format("{0}", this.isDeviceValidator ? ManagementStrings.DevicesPassedValidation() : ManagementStrings.CvdsPassedValidation());
            // With no collected results, the buttons and list are left untouched once the label is
            // set.
            if (success == 0)
            {
                return;
            }
            this.ForceApproveButton.Visibility = Visibility.Visible;
            this.UnforceApproveButton.Visibility = Visibility.Visible;
            this.ForceApproveAllButton.Visibility = Visibility.Visible;
            this.ListViewEnable = true;
        }

        public void RefreshValidationsList()
        {
            this.BlockedCVDsListView.Items.Refresh();
        }

        /// <summary>
        /// These three properties only enable or disable the buttons; FinishedAssignmentValidation
        /// controls whether they are visible.
        /// </summary>
        public bool ForceAssignEnabled
        {
            get
            {
                return this.ForceApproveButton.IsEnabled;
            }
            set
            {
                this.ForceApproveButton.IsEnabled = value;
            }
        }

        public bool ForceAssignAllEnabled
        {
            get
            {
                return ForceApproveAllButton.IsEnabled;
            }
            set
            {
                this.ForceApproveAllButton.IsEnabled = value;
            }
        }

        public bool UnforceAssignEnabled
        {
            get
            {
                return this.UnforceApproveButton.IsEnabled;
            }
            set
            {
                this.UnforceApproveButton.IsEnabled = value;
            }
        }

        public bool IsDeviceValidator
        {
            set
            {
                this.isDeviceValidator = value;
            }
        }
    }
}
