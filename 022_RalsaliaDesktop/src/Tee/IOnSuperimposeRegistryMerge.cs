/*
 * Merge hook that takes a logical path, the LayerSetContext naming which of three layer sets
 * applies, patch and merged key prefixes, the catalog and the image identifier.
 */
using Ralsalia.Desktop.Service;
using Microsoft.Win32;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Tee
{
    public interface IOnSuperimposeRegistryMerge
    {
        void OnSuperimposeRegistryMerge(string logicalPath, LayerSetContext layerSetContext, 
                                    string patchKeyPrefix, string mergedKeyPrefix, IManifestCatalog manifestCatalog, 
                                    ImageIdentifier imageIdentifier);
    }
}
