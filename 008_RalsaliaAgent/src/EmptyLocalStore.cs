using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Agent
{
    /// <summary>
    /// A local store with no entries, for downloads that have nothing local to take data from.
    /// </summary>
    public class EmptyLocalStore : ILocalStore
    {
        public IFileStream GetFileStream(string path)
        {
            return null;
        }

        public MetaData GetMetaData(string path)
        {
            return null;
        }

        public IEnumerable<LocalStoreEntry> EnumerateEntries()
        {
            return new LocalStoreEntry[0];
        }

        public FileSystemId Id
        {
            get { return FileSystemId.Undefined; }
        }
    }
}
