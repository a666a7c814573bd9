using Ralsalia.Management.Common;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// The collection dialog in edit mode for a static collection: its name and description.
    /// </summary>
    public class EditStaticCollectionWindow : AddCollectionWindow
    {
        public EditStaticCollectionWindow(CollectionInfo collection)
            : base(collection)
        {
        }
    }
}
