namespace Ralsalia.Common
{
    /// <summary>
    /// A local files cache that is filled by indexing a local store.
    /// </summary>
    public interface IIndexedLocalFilesCache : ILocalFilesCache, ILocalFilesCacheIndexer
    {
    }
}
