/*
 * Window whose constructor just loads its XAML-declared layout via InitializeComponent.
 */
namespace Rendalor
{
    public partial class MainWindow : System.Windows.Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
