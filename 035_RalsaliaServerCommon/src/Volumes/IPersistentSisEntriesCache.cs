/*
 * Declares a cache of SIS entries keyed by data Signature. It can be queried for a SisCheckResult,
 * changed one signature at a time, and written to an IFileStream.
 */
namespace Ralsalia.Server.Common.Volumes
{
    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Signatures;

    public interface IPersistentSisEntriesCache
    {
		SisCheckResult GetCachedResult(Signature dataSignature);
        void AddToCache(Signature dataSignature);
        void ValidateEntry(Signature dataSignature);
        void RemoveFromCache(Signature dataSignature);
        void StoreToStream(IFileStream stream);
    }
}
