/*
 * Takes the same arguments as the BI merge hook, a logical path, five key prefixes and the
 * catalog, plus a CommitOperation.
 */
using Ralsalia.Desktop.Service;
using Microsoft.Win32;

namespace Ralsalia.Desktop.Tee
{
    public interface IOnPreBiRegistryMerge
    {
        void OnPreBiRegistryMerge(string logicalPath, string originalKeyPrefix, string patchKeyPrefix,
                                    string changesetKeyPrefix, string mergedKeyPrefix, string oldKeyPrefix,
                                    IManifestCatalog manifestCatalog, CommitOperation operation);
    }
}
