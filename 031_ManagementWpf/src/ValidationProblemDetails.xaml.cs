/*
 * Displays one validation problem as description, resolution and error text, with the first two
 * looked up from resource strings keyed by the problem code. When ShowDriveLetterExtendedInfo is
 * set, the four drive-letter codes switch the layout to a drive grid instead. SetValidationResult
 * accepts a whole result. With several problems it keeps the result and an index, and the next and
 * previous links step through them, each step going back through SetValidationProblem.
 * SetDriveValues fills the source and target drive panels on its own. The layout is chosen each
 * time a problem is shown, so the flag must be set beforehand.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralsalia.Management.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for ValidationProblemDetails.xaml
    /// </summary>
    public partial class ValidationProblemDetails : UserControl
    {
        //  used to indicate which problem to show, only when there are several
        private short currentProblem;

        //  will hold the validation result, only when there are several problems
        private AssignmentCompatibilityValidationResult validationResult;

        #region Constructor
        public ValidationProblemDetails()
        {
            InitializeComponent();
        }
        #endregion // Constructor

        #region Dependency properties

        /// <summary>
        /// Registered without metadata, so the default is false and the extended drive view stays
        /// off unless it is set in markup or code.
        /// </summary>
        public static DependencyProperty showDriveLetterExtendedInfo = DependencyProperty.Register("ShowDriveLetterExtendedInfo", typeof(bool), typeof(ValidationProblemDetails));

        /// <summary>
        /// Indicates if to show extended drive letter info or normal information
        /// </summary>
        public bool ShowDriveLetterExtendedInfo
        {
            get { return (bool) GetValue(showDriveLetterExtendedInfo); }
            set { SetValue(showDriveLetterExtendedInfo, value); }
        }
        #endregion

        #region Public functions
        /// <summary>
        /// Will set the validation problem that a specific source and target pair have
        /// </summary>
        /// <param name="problem">The pair problem</param>
        public void SetValidationProblem(ValidationProblem problem)
        {
            // A null problem leaves whatever texts and layout were shown before.
            if (problem == null)
            {
                return;
            }

            if (this.ShowDriveLetterExtendedInfo)
            {
                // Only these four codes switch to the drive grid. Any other code, or the flag
                // being off, shows the plain descriptions.
                if (problem.Code.Equals(ValidationProblemCode.DriveLetterSourceLarger) ||
                    problem.Code.Equals(ValidationProblemCode.DriveLetterUnavailable) ||
                    problem.Code.Equals(ValidationProblemCode.DriveLetterSizeSmaller) ||
                    problem.Code.Equals(ValidationProblemCode.DriveLetterInUse))
                {
                    this.ValidationDescriptions.Visibility = Visibility.Collapsed;
                    this.DriveValidationGrid.Visibility = Visibility.Visible;
                    // Row 1 takes the remaining height and row 2 only its content height. The
                    // other branches swap these two rows.
                    this.MainGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                    this.MainGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Auto);
                }
                else
                {
                    this.ValidationDescriptions.Visibility = Visibility.Visible;
                    this.DriveValidationGrid.Visibility = Visibility.Collapsed;
                    this.MainGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                    this.MainGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Auto);
                }
            }
            else
            {
                this.ValidationDescriptions.Visibility = Visibility.Visible;
                this.DriveValidationGrid.Visibility = Visibility.Collapsed;
                this.MainGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                this.MainGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Auto);
            }

            // Clearing first makes stepping between problems replace the text instead of appending
            // to it.
            this.Description.Inlines.Clear();
            this.Resolution.Inlines.Clear();
            this.Error.Inlines.Clear();
            
            // ResourceManager.GetString returns null for a missing key, so an unknown code shows
            // an empty line rather than failing.
            this.Description.Inlines.Add(GetDescription(problem) ?? string.Empty);
            this.Resolution.Inlines.Add(GetResolution(problem) ?? string.Empty);
            this.Error.Inlines.Add(problem.Error ?? string.Empty);
        }

        /// <summary>
        /// Will set all the problems that a validation has, instead of just one
        /// </summary>
        /// <param name="result">The assignment's validation result</param>
        public void SetValidationResult(AssignmentCompatibilityValidationResult result)
        {
            // A null or empty result returns early and keeps the earlier problem and navigation
            // state.
            if (result == null || result.ValidationProblems.Length == 0)
            {
                return;
            }

            // With one problem the links are hidden and the result is not stored, so navigation is
            // not used.
            if (result.ValidationProblems.Length == 1)
            {
                this.NextProblemLink.Visibility = Visibility.Collapsed;
                this.PrevProblemLink.Visibility = Visibility.Collapsed;
                this.SetValidationProblem(result.ValidationProblems[0]);
                return;
            }

            this.validationResult = result;
            this.currentProblem = 0;

            this.NextProblemLink.Visibility = Visibility.Visible;
            // The length is at least 2 here, so Next starts enabled.
            this.NextProblemLink.IsEnabled = result.ValidationProblems.Length > 1 ? true : false;

            this.PrevProblemLink.Visibility = Visibility.Visible;
            // The index starts at 0, so there is nothing before it.
            this.PrevProblemLink.IsEnabled = false;

            this.SetValidationProblem(result.ValidationProblems[0]);
        }

        public void SetDriveValues(long sourceByteCount, DriveInformation[] sourceDrives, DriveInformation[] targetDrives)
        {
            this.sourcePanel.Visibility = Visibility.Visible;
            this.targetPanel.Visibility = Visibility.Visible;

            // Integer division truncates to whole mebibytes. For example, 5,500,000 bytes shows "5
            // MB".
            this.totalSourceSize.Text = (sourceByteCount / (1024 * 1024)) + " MB";
            this.sourceDrivesControl.SetDrives(sourceDrives);
            this.targetDrivesControl.SetDrives(targetDrives);
        }

        #endregion

        #region Private functions
        /// <summary>
        /// Will return a resolution text that fits the specific validation problem
        /// </summary>
        /// <param name="problem">The problem to get the resolution to</param>
        /// <returns>The resolution explanation text</returns>
        private static string GetResolution(ValidationProblem problem)
        {
            // The key is the code's string form followed by "Resolution". For example, a
            // DriveLetterInUse code is looked up as "DriveLetterInUseResolution".
            return ValidationsResources.ResourceManager.GetString(problem.Code + "Resolution");
        }

        /// <summary>
        /// Will return a description text that fits the specific validation problem
        /// </summary>
        /// <param name="problem">The problem to get the explanation to</param>
        /// <returns>The description explanation text</returns>
        private static string GetDescription(ValidationProblem problem)
        {
            // Uses the same key scheme with the "Description" suffix.
            return ValidationsResources.ResourceManager.GetString(problem.Code + "Description");
        }
        #endregion

        #region Public properties

        public string SourceElementLabel
        {
            set { this.sourceElementLabel.Content = value; }
        }

        public string TargetElementLabel
        {
            set { this.targetElementLabel.Content = value; }
        }
        #endregion

        #region OnClick
        private void NextProblemClick(object sender, MouseButtonEventArgs e)
        {
            this.currentProblem++;

            this.PrevProblemLink.IsEnabled = true;
            // The index itself is not range-checked, so bounds depend on the links' enabled state.
            // With 3 problems, the second click sets the index to 2, 3 == 2 + 1, and Next is
            // disabled.
            this.NextProblemLink.IsEnabled = validationResult.ValidationProblems.Length == this.currentProblem + 1 ? false : true;

            this.SetValidationProblem(validationResult.ValidationProblems[this.currentProblem]);
        }

        private void PrevProblemClick(object sender, MouseButtonEventArgs e)
        {
            this.currentProblem--;

            this.NextProblemLink.IsEnabled = true;
            // Prev is disabled once the index is back at the first problem, which keeps the next
            // decrement from going below 0.
            this.PrevProblemLink.IsEnabled = this.currentProblem == 0 ? false : true;
            
            this.SetValidationProblem(validationResult.ValidationProblems[this.currentProblem]);
        }
        #endregion

    }
}
