using Ralsalia.Common;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// The list window to choose collections from.
    /// </summary>
    public class CollectionListWindow : SimpleListSelectionWindow
    {
        public CollectionListWindow()
        {
            WindowTitle = ManagementStrings.Collections();
        }
    }
}
