/*
 * Declares a per-file data signature lookup returning a nullable Signature, unloading of the map,
 * and blacklisting of paths.
 */
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Desktop.Service
{
    public interface ISignatureMap
    {
        Signature? GetDataSignatureForFile(FileEntry fileEntry);
        void UnloadSignatureMap();
        void AddToBlackList(string[] paths);
    }
}
