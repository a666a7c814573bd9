using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// A folder of another dedup index seen as an index of its own, as MountedFileSystem does for
    /// file systems: every path is taken relative to the mount folder. Lookups by signature alone
    /// (no path) pass through unchanged.
    /// </summary>
    public class MountedDedupIndex : IDedupIndex
    {
        private readonly IDedupIndex dedupIndex;
        private readonly string root;

        public MountedDedupIndex(IDedupIndex dedupIndex, string root)
        {
            this.dedupIndex = dedupIndex;
            this.root = root;
        }

        private string Encode(string path)
        {
            return string.IsNullOrEmpty(path) ? root : StringUtils.ConcatPath(root, path);
        }

        private FileProperties Encode(FileProperties properties)
        {
            return properties.path == null ? properties : properties.Clone(Encode(properties.path));
        }

        public CreationResult CreateCopy(Signature signature, string dstPath, MetaData metaData, long sizeHint, PvdId cvdId)
        {
            return dedupIndex.CreateCopy(signature, Encode(dstPath), metaData, sizeHint, cvdId);
        }

        public DedupIndexFileInfo GetDedupIndexFileInfo(FileProperties properties)
        {
            return dedupIndex.GetDedupIndexFileInfo(Encode(properties));
        }

        public IFileStream OpenStream(FileProperties properties, string streamName, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            return dedupIndex.OpenStream(Encode(properties), streamName, openMode, accessMask, shareMode, flags);
        }

        public SisCheckResult CheckGen2Data(FileProperties properties)
        {
            return dedupIndex.CheckGen2Data(Encode(properties));
        }

        public IFileStream OpenFileRead(FileProperties properties, bool param)
        {
            return dedupIndex.OpenFileRead(Encode(properties), param);
        }

        public SisCheckResult CheckMetadata(FileProperties properties)
        {
            return dedupIndex.CheckMetadata(Encode(properties));
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            return dedupIndex.GetMetadata(Encode(properties));
        }

        public void InsertMetaToSis(FileProperties properties, MetaData metadata)
        {
            dedupIndex.InsertMetaToSis(Encode(properties), metadata);
        }

        public void MoveToLostAndFound(FileProperties properties)
        {
            dedupIndex.MoveToLostAndFound(Encode(properties));
        }

        public bool ExistsInSis2(FileProperties properties)
        {
            return dedupIndex.ExistsInSis2(Encode(properties));
        }
    }
}
