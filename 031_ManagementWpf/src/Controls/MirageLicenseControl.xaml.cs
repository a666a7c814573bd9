/*
 * Lets the user pick a serial key or a license file and shows the license edition, capacity and
 * expiration. Each serial edit raises SerialKeyChanged with the current text and the box's
 * MaskCompleted flag. The browse button raises SetLicenseButtonPressed. The owner handles these
 * events and answers by calling one of the three Mark methods, which set the good and bad icons
 * and the note. The hyperlink opens its target through the client file services.
 */
using System;
using System.Windows.Controls;
using Management.ClientCommon;
using Management.ClientCommon.Controls;

namespace Management.Wpf.Controls
{
    public partial class MirageLicenseControl : UserControl, IMirageLicenseControl
    {
        #region Constructor

        public MirageLicenseControl()
        {
            InitializeComponent();
        }

        #endregion

        #region IMirageLicenseControl methods and properties

        public event Action<string, bool> SerialKeyChanged;
        public event Action SetLicenseButtonPressed;

        /// <summary>
        /// True only while the key radio is checked. A null IsChecked reads as false, the same as
        /// file mode.
        /// </summary>
        public Boolean UseSerialKey
        {
            get
            {
                if (UseLicenseKeyRadio.IsChecked != null)
                    return (bool)UseLicenseKeyRadio.IsChecked;
                return false;
            }

            set
            {
                // False checks the file radio; the key radio is not unchecked directly.
                if (value)
                    UseLicenseKeyRadio.IsChecked = true;
                else
                    UseLicenseFileRadio.IsChecked = true;
            }
        }

        public string LicenseEdition
        {
            set { LicenseEditionText.Content = value; }
        }

        public string CvdCapacity
        {
            set { LicenseCvdCountText.Content = value; }
        }

        public string ExpirationDate
        {
            set { LicenseExpirationText.Content = value; }
        }

        public string SerialKey
        {
            get { return SerialTextBox.Text; }
            set { SerialTextBox.Text = value; }
        }

        /// <summary>
        /// The three Mark methods are the only code here that sets the icons and note: valid shows
        /// the good icon only, and invalid shows the bad icon plus the note.
        /// </summary>
        public void MarkSerialValid()
        {
            SerialGoodIcon.Visibility = System.Windows.Visibility.Visible;
            SerialBadIcon.Visibility = System.Windows.Visibility.Collapsed;
            LicenseNote.Visibility = System.Windows.Visibility.Collapsed;
        }

        public void MarkSerialInvalid()
        {
            SerialGoodIcon.Visibility = System.Windows.Visibility.Collapsed;
            SerialBadIcon.Visibility = System.Windows.Visibility.Visible;
            LicenseNote.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Hides both icons and the note, so no verdict is shown.
        /// </summary>
        public void MarkSerialPartial()
        {
            SerialGoodIcon.Visibility = System.Windows.Visibility.Collapsed;
            SerialBadIcon.Visibility = System.Windows.Visibility.Collapsed;
            LicenseNote.Visibility = System.Windows.Visibility.Collapsed;
        }

        #endregion

        #region Event handlers

        private void OnLicenseBrowseClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // With no subscriber the click does nothing.
            if (SetLicenseButtonPressed != null)
                SetLicenseButtonPressed();
        }

        private void OnSerialTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Sends the box's current text and its MaskCompleted flag, so the handler knows
            // whether the entry is finished.
            if (SerialKeyChanged != null)
                SerialKeyChanged(SerialTextBox.Text, SerialTextBox.MaskCompleted);
        }

        private void OnHyperlinkClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // AbsoluteUri throws InvalidOperationException if NavigateUri is relative, so the link
            // target must be absolute.
            var path = LicenseLink.NavigateUri.AbsoluteUri;
            ClientEnvironment.GetFileServices().OpenUri(path);
        }

        #endregion
    }
}
