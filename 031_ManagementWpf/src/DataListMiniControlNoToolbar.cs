using System.Windows;

namespace Management.Wpf
{
    /// <summary>
    /// The embedded data list without toolbar, quick search and paging: its filter rows are edited
    /// in place (a dynamic collection's or a profile's rule).
    /// </summary>
    public class DataListMiniControlNoToolbar : DataListMiniControl
    {
        public DataListMiniControlNoToolbar()
        {
            Toolbar.Visibility = Visibility.Collapsed;
            QuickSearchBox.Visibility = Visibility.Collapsed;
            ClearFiltersButton.Visibility = Visibility.Collapsed;
            PagingPanel.Visibility = Visibility.Collapsed;
        }
    }
}
