/*
 * Shows compatibility validation results: a list of problems, a details panel for the selected
 * one, a loading animation while results are pending, and an optional refresh button. Clear puts
 * the control into the loading state. SetValidationProblems then either shows the no-problems
 * panel or fills the list and pushes the first problem into ProblemDetails. Later selection
 * changes reach ProblemDetails through InvokeOnProblemClick. The refresh button stays hidden
 * unless EnableRefresh was called, and each click disables it until the next SetValidationProblems
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Management.ClientCommon.Controls;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.Wpf
{
    public partial class CompatibilityValidationControl : ICompatibilityValidationControl
    {
        /// <summary>
        /// Raised by the refresh button; with no subscriber a click does nothing, and the button is
        /// not even disabled.
        /// </summary>
        public event Action RefreshClicked;
        /// <summary>
        /// Set only by EnableRefresh; it decides whether the button appears once the problem list
        /// is shown.
        /// </summary>
        private bool refreshEnabled;
        private readonly IList<System.Windows.Controls.TextBlock> problemDescriptions = new List<System.Windows.Controls.TextBlock>();

        public CompatibilityValidationControl()
        {
            InitializeComponent();
            HideRefreshByDefault();
            Wizards.LoadingHelper.LoadGifsFromResource(this.pictureBoxLoadingNormal);
            // The selection handler is attached only after the list has loaded, so a selection
            // made earlier does not reach ProblemDetails; SetValidationProblems therefore also
            // pushes the first problem directly.
            ValidationProblems.Loaded += ValidationProblemsLoaded;
        }

        private void ValidationProblemsLoaded(object sender, RoutedEventArgs e)
        {
            ValidationProblems.SelectionChanged += ValidationProblemsSelectionChanged;
        }

        private void HideRefreshByDefault()
        {
            refreshEnabled = false;
            RefreshBut.Visibility = Visibility.Hidden;
        }

        public void SetDriveValues(
            long sourceByteCount,
            DriveInformation[] sourceDrives,
            DriveInformation[] targetDrives)
        {
            ProblemDetails.SetDriveValues(sourceByteCount, sourceDrives, targetDrives);
            System.Windows.Controls.Grid.SetRow(RefreshBut, 0);
        }

        public string SourceElementLabel
        {
            set
            {
                ProblemDetails.SourceElementLabel = value;
            }
        }

        public string TargetElementLabel
        {
            set
            {
                ProblemDetails.TargetElementLabel = value;
            }
        }

        public void SetValidationProblems(IList<ValidationProblem> blockingValidationProblems,
                                          IList<ValidationProblem> nonBlockingValidationProblems)
        {
            loadingStackPanel.Visibility = Visibility.Hidden;
            loadingFilteredPictureHost.Visibility = Visibility.Hidden;
            // Both lists must be non-null. When both are empty, the list controls are hidden
            // first, because that call also hides noProblemsPanel; only then is the panel made
            // visible.
            if (blockingValidationProblems.Count == 0 && nonBlockingValidationProblems.Count == 0)
            {
                SetDescriptionsControlVisibility(false);
                noProblemsPanel.Visibility = Visibility.Visible;
                return;
            }

            SetDescriptionsControlVisibility(true);

            // Blocking problems come first, so 2 blocking and 3 non-blocking problems give 5
            // items, with the first blocking problem at index 0.
            ValidationProblems.ItemsSource = new List<ValidationProblem>(blockingValidationProblems).Concat(nonBlockingValidationProblems).ToList();
            AutoSizeGridViewColumns(ValidationProblems);
            ValidationProblems.SelectedIndex = 0;
            // This matches index 0 of the combined list: the first blocking problem if there is
            // one, otherwise the first non-blocking one.
            InvokeOnProblemClick(blockingValidationProblems.Count > 0 ? blockingValidationProblems[0] : nonBlockingValidationProblems[0]);

            RefreshBut.IsEnabled = true;
        }

        public void AutoSizeGridViewColumns(System.Windows.Controls.ListView listView)
        {
            var gridView = listView.View as System.Windows.Controls.GridView;
            if (gridView != null)
            {
                foreach (var column in gridView.Columns)
                {
                    // Setting a fixed width and then NaN makes WPF measure each auto-sized column
                    // again for the new items; an auto column first takes its actual width so that
                    // the switch back to NaN is a real change.
                    if (double.IsNaN(column.Width))
                    {
                        column.Width = column.ActualWidth;
                    }
                    column.Width = double.NaN;
                }
            }
        }

        private void ValidationProblemsSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ValidationProblems.SelectedItem == null)
            {
                return;
            }

            InvokeOnProblemClick((ValidationProblem)ValidationProblems.SelectedItem);
        }

        private void SetDescriptionsControlVisibility(bool show)
        {
            if (show)
            {
                // Collapsed rather than Hidden when refresh was never enabled, so the button takes
                // no space.
                RefreshBut.Visibility = refreshEnabled ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                RefreshBut.Visibility = Visibility.Hidden;
            }
            ValidationProblems.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            validationsTitle.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            ProblemDetails.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show)
            {
                noProblemsPanel.Visibility = Visibility.Hidden;
            }
        }

        private void InvokeOnProblemClick(ValidationProblem problem)
        {
            ProblemDetails.SetValidationProblem(problem);
        }

        public void Clear()
        {
            // Returns the control to the loading state; results must then be supplied again
            // through SetValidationProblems.
            ValidationProblems.ItemsSource = null;
            problemDescriptions.Clear();
            SetDescriptionsControlVisibility(false);
            loadingStackPanel.Visibility = Visibility.Visible;
            loadingFilteredPictureHost.Visibility = Visibility.Visible;
        }

        public void EnableRefresh()
        {
            refreshEnabled = true;
        }

        private void RefreshButClick(object sender, RoutedEventArgs e)
        {
            if (RefreshClicked != null)
            {
                RefreshBut.IsEnabled = false;
                RefreshClicked();
            }
        }

        public void CloseAnimations()
        {
            // Disposes both animation hosts, while Clear and SetValidationProblems still set the
            // host's visibility, so call this only once the control is finished with.
            pictureBoxLoadingNormal.Dispose();
            loadingFilteredPictureHost.Dispose();
        }
    }
}
