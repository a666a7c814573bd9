/*
 * Checks the input of each step of a multi-step setup form and marks each failing control by
 * briefly flashing its background. Validate first clears earlier alerts from every control passed
 * in, then dispatches on the step key to a per-step check that reads the controls by fixed
 * positions in the list, so callers must pass them in the order each check expects. The checks
 * share a few helpers: empty visible text boxes fail, and PlaceAlert animates the background
 * toward the alert color and back. ValidateTestSuccessful is separate and compares a status
 * label's content with the success status name.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Color = System.Windows.Media.Color;

namespace SysreportComposer
{
    public class SysreportComposerValidator
    {
        /// <summary>
        /// Returns true when the step passes. Steps with no rules (introduction, summary, unknown
        /// or unlisted keys) always pass.
        /// </summary>
        public bool Validate(SysreportComposerSteps stepKey, List<Control> controlsToValidate)
        {
            // Clearing first lets a control that is now valid lose its old highlight, and lets
            // GetAlertAnimation start from the control's normal background rather than from a
            // previous alert brush.
            ClearControlAlerts(controlsToValidate);
            switch (stepKey)
            {
                case SysreportComposerSteps.Introduction:
                    return ValidateIntroduction(controlsToValidate);
                case SysreportComposerSteps.Agreement:
                    return ValidateAgreement(controlsToValidate);
                case SysreportComposerSteps.BasicSettings:
                    return ValidateBasicSettings(controlsToValidate);
                case SysreportComposerSteps.FTPSettings:
                    return ValidateFtpSettings(controlsToValidate);
                case SysreportComposerSteps.DatabaseSettings:
                    return ValidateDbSettings(controlsToValidate);
                case SysreportComposerSteps.Scheduling:
                    return ValidateScheduling(controlsToValidate);
                case SysreportComposerSteps.Summary:
                    return ValidateSummary(controlsToValidate);
                case SysreportComposerSteps.UnknownStep:
                    return ValidateUnknownStep(controlsToValidate);
                default:
                    return ValidateUnknownStep(controlsToValidate);
            }
        }

        private bool ValidateAgreement(List<Control> controlsToValidate)
        {
            // Expects the terms checkbox at index 0; a different control type there throws on the
            // cast.
            var checkAcceptTermsAndConditions = (CheckBox) controlsToValidate[0];
            if (!checkAcceptTermsAndConditions.IsChecked == true)
            {
                PlaceAlert(controlsToValidate[0]);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Expects the customer name TextBox at index 0 and a PasswordBox at index 2. All three
        /// checks run even after one fails, so every bad field is highlighted at once.
        /// </summary>
        private bool ValidateBasicSettings(List<Control> controlsToValidate)
        {
            var successful = true;

            if (!ValidateTextBoxes(controlsToValidate))
            {
                successful = false;
            }
            if (!CustomerNameIsAlphaNumeric((TextBox) controlsToValidate[0]))
                successful = false;
            // ValidateTextBoxes only looks at TextBox controls, so the password needs its own
            // emptiness check.
            if (!CheckPasswordNotEmpty((PasswordBox)controlsToValidate[2]))
                successful = false;


            return successful;
        }

        private bool CustomerNameIsAlphaNumeric(TextBox txtCustomerName)
        {
            // Allows letters, digits, apostrophe, hyphen, comma and underscore, so "Acme-1" passes
            // but "Acme Co" fails on the space. The * also accepts an empty name, which is left to
            // the empty-text check.
            var alphaNumericRegex = new Regex("^[a-zA-Z0-9'\\-,_]*$");
            if (!alphaNumericRegex.IsMatch(txtCustomerName.Text))
            {
                PlaceAlert(txtCustomerName);
                return false;
            }
            return true;
        }

        private bool CheckPasswordNotEmpty(PasswordBox passwordBox)
        {
            if (string.IsNullOrEmpty(passwordBox.Password))
            {
                PlaceAlert(passwordBox);
                return false;
            }
            return true;
        }

        private bool ValidateFtpSettings(IEnumerable<Control> controlsToValidate)
        {
            return ValidateTextBoxes(controlsToValidate);
        }

        /// <summary>
        /// Only the first control is checked, and it must be a TextBox.
        /// </summary>
        private bool ValidateDbSettings(List<Control> controlsToValidate)
        {
            var successful = true;
            if (!ValidateTextBox((TextBox) controlsToValidate[0]))
            {
                PlaceAlert(controlsToValidate[0]);
                successful = false;
            }

            return successful;
        }

        /// <summary>
        /// Expects the enable checkbox at index 0, hour and minute text boxes at 1 and 2, and day
        /// checkboxes from index 3 onward.
        /// </summary>
        private bool ValidateScheduling(List<Control> controlsToValidate)
        {
            var successful = true;

            // When the checkbox is unchecked, no day or time is required and the step passes
            // without any alerts.
            if (DoNotBackupDb((CheckBox) controlsToValidate[0]))
                return true;

            // Both checks run so missing days and a bad time are highlighted together.
            if (!AtLeastOneDayScheduled(controlsToValidate))
            {
                successful = false;
            }

            if (!TimeValid((TextBox) controlsToValidate[1], (TextBox) controlsToValidate[2]))
            {
                successful = false;
            }

            return successful;
        }
        
        private bool DoNotBackupDb(CheckBox chkPageEnabled)
        {
            // Only an explicit false counts; an indeterminate (null) state does not skip the
            // checks.
            return chkPageEnabled.IsChecked == false;
        }

        /// <summary>
        /// Hour must parse to 0..23 and minute to 0..59; "24" fails the hour range and "07" passes
        /// as 7. A single field can be alerted more than once.
        /// </summary>
        private bool TimeValid(TextBox txtHour, TextBox txtMinute)
        {
            var successful = true;
            if (!ValidateTextBox(txtHour))
            {
                PlaceAlert(txtHour);
                successful = false;
            }

            int hour;
            if (!int.TryParse(txtHour.Text, out hour))
            {
                PlaceAlert(txtHour);
                successful = false;
            }
            if (hour < 0 || hour > 23)
            {
                PlaceAlert(txtHour);
                successful = false;
            }
            
            if (!ValidateTextBox(txtMinute))
            {
                PlaceAlert(txtMinute);
                successful = false;
            }

            int minute;
            if (!int.TryParse(txtMinute.Text, out minute))
            {
                PlaceAlert(txtMinute);
                successful = false;
            }
            if (minute < 0 || minute > 59)
            {
                PlaceAlert(txtMinute);
                successful = false;
            }

            return successful;
        }

        private bool AtLeastOneDayScheduled(List<Control> controlsToValidate)
        {
            var totalDaysScheduled = 0;
            // Day checkboxes start at index 3; every control from there on is cast to CheckBox.
            for (var i = 3; i < controlsToValidate.Count; i++)
            {
                var dayCheckBox = (CheckBox)controlsToValidate[i];
                if (dayCheckBox.IsChecked == true)
                {
                    totalDaysScheduled++;
                }
            }
            if (totalDaysScheduled == 0)
            {
                // With no day picked, every day checkbox is highlighted, not just one.
                for (var i = 3; i < controlsToValidate.Count; i++)
                {
                    PlaceAlert(controlsToValidate[i]);
                }
                return false;
            }

            return true;
        }

        private bool ValidateIntroduction(List<Control> controlsToValidate)
        {
            return true;
        }

        private bool ValidateSummary(List<Control> controlsToValidate)
        {
            return true;
        }

        private bool ValidateUnknownStep(List<Control> controlsToValidate)
        {
            return true;
        }

        public bool ValidateTestSuccessful(Label lblTestStatus)
        {
            // Compares text, so the label must show exactly the enum member's name.
            if (lblTestStatus.Content.ToString() != SysreportComposerTestStatus.Success.ToString())
            {
                return false;
            }
            return true;
        }

        private bool ValidateTextBox(TextBox txtBox)
        {
            // Hidden boxes are skipped, so an empty field that is not shown never blocks the step.
            if ((string.IsNullOrEmpty(txtBox.Text)) && txtBox.IsVisible)
            {
                return false;
            }
            return true;
        }

        private bool ValidateTextBoxes(IEnumerable<Control> controlsToValidate)
        {
            var successful = true;
            foreach (var control in controlsToValidate)
            {
                // Non-TextBox controls in the list are ignored here.
                if (control is TextBox && !ValidateTextBox((TextBox)control))
                {
                    PlaceAlert(control);
                    successful = false;
                }
            }
            return successful;
        }

        private void PlaceAlert(Control control)
        {
            // The animation is built from the current background before it is replaced below.
            ColorAnimation animation = GetAlertAnimation(control.Background);

            var semiTranslucentBrush = new SolidColorBrush();
            // A fresh brush is assigned so the animation never changes a brush that may be shared
            // by other controls.
            control.Background = semiTranslucentBrush;
            semiTranslucentBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        }

        private ColorAnimation GetAlertAnimation(Brush originalBackground)
        {
            var animation = new ColorAnimation();
            // When the background is not a solid color, From stays unset and the animation starts
            // from the new brush's own color.
            if (originalBackground is SolidColorBrush)
            {
                animation.From = ((SolidColorBrush) originalBackground).Color;
            }
            animation.To = SysreportComposerUtils.alertColor;
            animation.Duration = SysreportComposerUtils.alertDuration;
            // AutoReverse returns the color to the starting value after reaching the alert color.
            animation.AutoReverse = true;
            return animation;
        }

        private void ClearControlAlerts(IEnumerable<Control> controlsToValidate)
        {
            foreach (var control in controlsToValidate)
            {
                // Removes the locally set brush so the control goes back to its style or default
                // background.
                control.ClearValue(Control.BackgroundProperty);
            }
        }
    }
}
