using System.IO;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    /// <summary>
    /// The dedup index of a CVD as its layers show it: a question about a path goes to the newest
    /// layer that holds the path; a path that no layer shows is not found. Questions by signature
    /// alone, and copies (which name their destination in full), go to the CVD's index as they are.
    /// A CVD opened without a dedup index finds nothing in it.
    /// </summary>
    public class LayeredDedupIndex : IDedupIndex
    {
        private readonly LayeredFileSystem layeredFileSystem;
        private readonly IDedupIndex dedupIndex;

        public LayeredDedupIndex(LayeredFileSystem layeredFileSystem, IDedupIndex dedupIndex)
        {
            this.layeredFileSystem = layeredFileSystem;
            this.dedupIndex = dedupIndex;
        }

        /// <summary>
        /// The properties with the path the underlying index knows, or null when no layer shows
        /// the path.
        /// </summary>
        private FileProperties? Resolve(FileProperties properties)
        {
            if (!layeredFileSystem.HasDedupIndex)
            {
                return null;
            }
            if (properties.path == null)
            {
                return properties;
            }
            string path = layeredFileSystem.FindLayerPath(properties);
            return path == null ? (FileProperties?)null : properties.Clone(path);
        }

        public CreationResult CreateCopy(Signature signature, string dstPath, MetaData metaData, long sizeHint, PvdId cvdId)
        {
            return layeredFileSystem.HasDedupIndex ? dedupIndex.CreateCopy(signature, dstPath, metaData, sizeHint, cvdId) : CreationResult.NotFound;
        }

        public DedupIndexFileInfo GetDedupIndexFileInfo(FileProperties properties)
        {
            FileProperties? resolved = Resolve(properties);
            return resolved == null ? null : dedupIndex.GetDedupIndexFileInfo(resolved.Value);
        }

        public IFileStream OpenStream(FileProperties properties, string streamName, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            FileProperties? resolved = Resolve(properties);
            return resolved == null ? null : dedupIndex.OpenStream(resolved.Value, streamName, openMode, accessMask, shareMode, flags);
        }

        public SisCheckResult CheckGen2Data(FileProperties properties)
        {
            FileProperties? resolved = Resolve(properties);
            return resolved == null ? SisCheckResult.NotFound : dedupIndex.CheckGen2Data(resolved.Value);
        }

        public IFileStream OpenFileRead(FileProperties properties, bool param)
        {
            FileProperties? resolved = Resolve(properties);
            return resolved == null ? null : dedupIndex.OpenFileRead(resolved.Value, param);
        }

        public SisCheckResult CheckMetadata(FileProperties properties)
        {
            FileProperties? resolved = Resolve(properties);
            return resolved == null ? SisCheckResult.NotFound : dedupIndex.CheckMetadata(resolved.Value);
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            FileProperties? resolved = Resolve(properties);
            return resolved == null ? null : dedupIndex.GetMetadata(resolved.Value);
        }

        public void InsertMetaToSis(FileProperties properties, MetaData metadata)
        {
            FileProperties? resolved = Resolve(properties);
            if (resolved != null)
            {
                dedupIndex.InsertMetaToSis(resolved.Value, metadata);
            }
        }

        public void MoveToLostAndFound(FileProperties properties)
        {
            FileProperties? resolved = Resolve(properties);
            if (resolved != null)
            {
                dedupIndex.MoveToLostAndFound(resolved.Value);
            }
        }

        public bool ExistsInSis2(FileProperties properties)
        {
            FileProperties? resolved = Resolve(properties);
            return resolved != null && dedupIndex.ExistsInSis2(resolved.Value);
        }
    }
}
