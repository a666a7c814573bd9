/*
 * Merge hook that receives a logical path, five key prefixes (original, patch, changeset, merged
 * and old) and the manifest catalog.
 */
using Ralsalia.Desktop.Service;
using Microsoft.Win32;

namespace Ralsalia.Desktop.Tee
{
    public interface IOnBiRegistryMerge
    {
        void OnBiRegistryMerge(string logicalPath, string originalKeyPrefix, string patchKeyPrefix, 
                                    string changesetKeyPrefix, string mergedKeyPrefix, string oldKeyPrefix, 
                                    IManifestCatalog manifestCatalog);
    }
}
