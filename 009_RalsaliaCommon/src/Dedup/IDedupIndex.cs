/*
 * Dedup index contract over FileProperties. It creates copies from signatures, opens streams,
 * checks and reads metadata, inserts metadata into the SIS, and moves files to lost-and-found.
 * SisCheckResult separates a plain hit from a validated one.
 */
using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common.Dedup
{
    /// <summary>
    /// Found and FoundAndValidated let callers tell an entry that merely exists from one whose
    /// check also passed validation.
    /// </summary>
    public enum SisCheckResult
    {
        NotFound,
        Found,
        FoundAndValidated
    }

    public interface IDedupIndex
    {
        CreationResult CreateCopy(Signature signature, string dstPath, MetaData metaData, long sizeHint, PvdId cvdId);
        DedupIndexFileInfo GetDedupIndexFileInfo(FileProperties properties);
        IFileStream OpenStream(FileProperties properties, string streamName, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags);
        SisCheckResult CheckGen2Data(FileProperties properties);
        IFileStream OpenFileRead(FileProperties properties, bool param);
        SisCheckResult CheckMetadata(FileProperties properties);
        MetaData GetMetadata(FileProperties properties);
        void InsertMetaToSis(FileProperties properties, MetaData metadata);
        void MoveToLostAndFound(FileProperties properties);
        bool ExistsInSis2(FileProperties properties);
    }
}
