/*
 * Wraps its XAML view so callers can read the download choice; DownloadOnly is true only when
 * downloadOnlyRadioButton is checked.
 */
using System.Windows.Controls;

namespace Management.Wpf
{

    /// <summary>
    /// Interaction logic for DownloadOptionsControl.xaml
    /// </summary>
    public partial class DownloadOptionsControl : UserControl
    {
        public DownloadOptionsControl()
        {
            InitializeComponent();
        }

        public bool DownloadOnly
        {
            get { return downloadOnlyRadioButton.IsChecked == true; }
        }
    }
}
