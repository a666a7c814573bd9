using System.Windows.Controls;

namespace Management.Wpf
{
    /// <summary>
    /// The drive list as the validation details show it, for a source and a target machine side
    /// by side.
    /// </summary>
    public class MiniDriveControl : DriveControl
    {
        public MiniDriveControl()
        {
            List.MaxHeight = 120;
            ScrollViewer.SetVerticalScrollBarVisibility(List, ScrollBarVisibility.Auto);
        }
    }
}
