/*
 * Declares how a signature-keyed cache of CachedData entries is written through a file creator and
 * read back through a file opener, per file-system context, and where that serialized cache lives.
 */
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
    public interface IFileInfoCacheSerializer
    {
        void Serialize(IFileCreator fs, FileSystemId context, Dictionary<Signature, FileInfoCache.CachedData> cache);
        Dictionary<Signature, FileInfoCache.CachedData> Deserialize(IFileOpener fs, FileSystemId context);
        string GetSerializedCachePath(FileSystemId context);
    }
}
