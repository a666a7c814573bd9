using System.Windows;

namespace Management.Wpf
{
    /// <summary>
    /// The data list as wizards and windows embed it.
    /// </summary>
    public class DataListMiniControl : DataListControl
    {
        public DataListMiniControl()
        {
            ViewNameText.Visibility = Visibility.Collapsed;
        }
    }
}
