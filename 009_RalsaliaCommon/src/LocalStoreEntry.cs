using System.IO;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common
{
    /// <summary>
    /// One file of a local store as ILocalStore.EnumerateEntries gives it: its path, signatures
    /// (null when not known) and attributes.
    /// </summary>
    public class LocalStoreEntry
    {
        public LocalStoreEntry(string path, Signature dataSignature, Signature metaSignature, FileAttributes fileAttributes)
        {
            Path = path;
            DataSignature = dataSignature;
            MetaSignature = metaSignature;
            FileAttributes = fileAttributes;
        }

        public string Path { get; private set; }

        public Signature DataSignature { get; private set; }

        public Signature MetaSignature { get; private set; }

        public FileAttributes FileAttributes { get; private set; }
    }
}
