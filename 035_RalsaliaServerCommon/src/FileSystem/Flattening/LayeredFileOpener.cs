using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    /// <summary>
    /// Opens the files of a CVD as its layers show them: a file is read from the newest layer
    /// that holds it. A file that no layer shows opens as null.
    /// </summary>
    public class LayeredFileOpener : IFileOpener
    {
        private readonly LayeredFileSystem layeredFileSystem;
        private readonly FileSystemId id;

        public LayeredFileOpener(IServerCommonEnvironment serverCommonEnvironment, LayeredFileSystem layeredFileSystem, FileSystemId id)
        {
            this.layeredFileSystem = layeredFileSystem;
            this.id = id;
        }

        public FileSystemId Id
        {
            get { return id; }
        }

        public IFileStream OpenFileRead(FileProperties properties)
        {
            string path = layeredFileSystem.FindLayerPath(properties);
            return path == null ? null : layeredFileSystem.UnderlyingFileSystem.OpenFileRead(properties.Clone(path));
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            var fetcher = new MetaDataFetcher(new NullMetaDataCacheWriter());
            return layeredFileSystem.TryFetchFile(properties, fetcher) ? fetcher.Result : null;
        }
    }
}
