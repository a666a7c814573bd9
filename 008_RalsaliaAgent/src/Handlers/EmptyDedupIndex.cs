using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.Handlers
{
    /// <summary>
    /// A dedup index that holds nothing: every lookup misses, so all data goes over the wire. The
    /// only copy it makes is of an empty file, which it creates through the given file creator
    /// (none when that is null).
    /// </summary>
    public class EmptyDedupIndex : IDedupIndex
    {
        private readonly IFileCreator fileCreator;

        public EmptyDedupIndex(IFileCreator fileCreator)
        {
            this.fileCreator = fileCreator;
        }

        public CreationResult CreateCopy(Signature signature, string dstPath, MetaData metaData, long sizeHint, PvdId cvdId)
        {
            if (fileCreator == null || !signature.Equals(Signature.EmptySignature))
            {
                return CreationResult.NotFound;
            }
            using (IFileStream stream = fileCreator.CreateFile(new FileProperties { path = dstPath, signature = signature, size = 0 }))
            {
                if (metaData != null)
                {
                    stream.SetMetadata(metaData);
                }
                stream.Close();
            }
            return CreationResult.Copied;
        }

        public virtual DedupIndexFileInfo GetDedupIndexFileInfo(FileProperties properties)
        {
            return null;
        }

        public virtual IFileStream OpenStream(FileProperties properties, string streamName, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            return null;
        }

        public SisCheckResult CheckGen2Data(FileProperties properties)
        {
            return SisCheckResult.NotFound;
        }

        public virtual IFileStream OpenFileRead(FileProperties properties, bool param)
        {
            return null;
        }

        public SisCheckResult CheckMetadata(FileProperties properties)
        {
            return SisCheckResult.NotFound;
        }

        public virtual MetaData GetMetadata(FileProperties properties)
        {
            return null;
        }

        public void InsertMetaToSis(FileProperties properties, MetaData metadata)
        {
        }

        public void MoveToLostAndFound(FileProperties properties)
        {
        }

        public bool ExistsInSis2(FileProperties properties)
        {
            return false;
        }
    }
}
