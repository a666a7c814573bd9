/*
 * Shows upload progress as a bar and a whole-number percentage, and records cancellation.
 * Cancellation comes either from the cancel button or from closing the window. Callers read
 * IsCancelled to find out whether the user stopped the upload.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for UploadProgressWindow.xaml
    /// </summary>
    public partial class UploadProgressWindow : Window, IUploadProgressWindow
    {
        #region IUploadProgressWindow Members
        public UploadProgressWindow()
        {
            InitializeComponent();
        }

        public float Progress
        {
            set
            {
                // The value is a fraction that is scaled to a percentage and capped at 100. For
                // example, 0.456 becomes 45.6 on the bar and "45%" on the label, because the cast
                // truncates.
                float progress = value * 100 > 100 ? 100 : value * 100;

                progressBar.Value = progress;
                percentageLabel.Content = String.Format("{0}%", (int)progress);
            }
        }

        #endregion // IUploadProgressWindow Members

        #region OnClick
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            IsCancelled = true;
            // Disabling the button blocks repeat clicks, and IsCancelled stays true from then on.
            cancelButton.IsEnabled = false;
        }

        #endregion

        #region
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Closing counts as cancelling. The flag is set after the base call whether or not a
            // handler set e.Cancel.
            IsCancelled = true;
        }
        #endregion

        #region Public properties
        public bool IsCancelled { get; private set; }
        #endregion
    }
}
