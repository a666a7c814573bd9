/*
 * Declares a per-file cache of data and meta signatures, keyed by a FileSystemId context and a
 * path. The Calculate and Get methods read through a file opener. The Set methods store values the
 * caller already has; SetFileDataInfo stores the data signature together with the size. The Clear
 * methods drop one entry, and ResetCache drops either one context or, with no argument, the whole
 * cache. SignatureComplete is a callback that receives a finished Signature.
 */
namespace Ralsalia.Common.Signatures
{
    public delegate void SignatureComplete(Signature result);

    public interface IFileInfoCache
    {
        Signature CalculateDataSignature(Ralsalia.Common.FileSystem.IFileOpener fileOpener, string path);

        FileDataInfo GetFileDataInfo(Ralsalia.Common.FileSystem.IFileOpener fileOpener, string path);

        Signature CalculateMetaSignature(Ralsalia.Common.FileSystem.IFileOpener fileOpener, string path);

        void SetFileDataInfo(Ralsalia.Common.FileSystem.FileSystemId context, string path, Signature dataSig, long size);

        void SetMetaSignature(Ralsalia.Common.FileSystem.FileSystemId context, string path, Signature metaSig);

        void ResetCache();

        void ResetCache(Ralsalia.Common.FileSystem.FileSystemId context);

        void ClearDataEntry(Ralsalia.Common.FileSystem.FileSystemId context, string path);

        void ClearMetaEntry(Ralsalia.Common.FileSystem.FileSystemId context, string path);
    }
}
