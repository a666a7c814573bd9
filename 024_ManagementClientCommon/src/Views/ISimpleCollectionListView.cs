using Ralsalia.Management.Common;

namespace Management.ClientCommon.Views
{
    /// <summary>
    /// A plain list of collections to choose from.
    /// </summary>
    public interface ISimpleCollectionListView : IListView<CollectionInfo>
    {
    }
}
