using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The local files a manifest describes, offered to the agent as a local store: entries come
    /// from the manifest in depth-first order, and content is opened through the file opener (a
    /// snapshot file system), found by path through an index of the manifest's nodes.
    /// </summary>
    public class IndexedLocalStore : ILocalStore
    {
        private readonly IFileOpener fileOpener;
        private readonly IStreamingManifest manifest;
        private Dictionary<string, ManifestNode> index;

        public IndexedLocalStore(IFileOpener fileOpener, IStreamingManifest manifest)
        {
            this.fileOpener = fileOpener;
            this.manifest = manifest;
        }

        public IFileStream GetFileStream(string path)
        {
            return fileOpener.OpenFileRead(Node(path).ToFileProperties());
        }

        public MetaData GetMetaData(string path)
        {
            return fileOpener.GetMetadata(Node(path).ToMetaFileProperties());
        }

        public IEnumerable<LocalStoreEntry> EnumerateEntries()
        {
            foreach (ManifestNode node in manifest)
            {
                var file = node as FileEntry;
                yield return new LocalStoreEntry(node.Path, file == null ? Signature.NullSignature : file.DataSignature,
                    node.MetaSignature, node.Attributes);
            }
        }

        public FileSystemId Id
        {
            get { return fileOpener.Id; }
        }

        private ManifestNode Node(string path)
        {
            if (index == null)
            {
                index = new Dictionary<string, ManifestNode>(StringComparer.OrdinalIgnoreCase);
                foreach (ManifestNode node in manifest)
                {
                    index[node.Path] = node;
                }
            }
            return index[path];
        }
    }
}
