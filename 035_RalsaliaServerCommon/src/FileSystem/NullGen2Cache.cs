using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// A GEN2 entries cache that keeps nothing: every entry is looked up in its file.
    /// </summary>
    public class NullGen2Cache : IPersistentSisEntriesCache
    {
        public SisCheckResult GetCachedResult(Signature dataSignature)
        {
            return SisCheckResult.NotFound;
        }

        public void AddToCache(Signature dataSignature)
        {
        }

        public void ValidateEntry(Signature dataSignature)
        {
        }

        public void RemoveFromCache(Signature dataSignature)
        {
        }

        public void StoreToStream(IFileStream stream)
        {
        }
    }
}
