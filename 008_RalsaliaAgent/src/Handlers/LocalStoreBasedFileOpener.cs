using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Agent.Handlers
{
    /// <summary>
    /// Opens files by their path in a local store, the CVD's applied image and its layers.
    /// </summary>
    public class LocalStoreBasedFileOpener : IFileOpener
    {
        private readonly ILocalStore localStore;

        public LocalStoreBasedFileOpener(ILocalStore localStore)
        {
            this.localStore = localStore;
        }

        public FileSystemId Id
        {
            get { return localStore.Id; }
        }

        public IFileStream OpenFileRead(FileProperties properties)
        {
            return localStore.GetFileStream(properties.path);
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            return localStore.GetMetaData(properties.path);
        }
    }
}
