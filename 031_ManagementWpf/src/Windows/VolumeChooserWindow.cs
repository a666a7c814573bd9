using Ralsalia.Common;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// The list window to choose the volume that the selected desktops move to.
    /// </summary>
    public class VolumeChooserWindow : SimpleListSelectionWindow
    {
        public VolumeChooserWindow()
        {
            WindowTitle = ManagementStrings.MoveToADifferentVolume();
            Description = ManagementStrings.PleaseSelectAVolume();
        }
    }
}
