/*
 * Hook that prepares an app layer hive from a path, a layer set context, a loaded patch, an image
 * identifier and a catalog.
 */
using Microsoft.Win32;
using Ralsalia.Desktop.Service;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Tee
{
    public interface IPrepareAppLayerHive
    {
        void PrepareAppLayerHive(string logicalPath, LayerSetContext layerSetContext, string loadedPatch,
                                    ImageIdentifier imageIdentifier, IManifestCatalog catalog);
    }
}
