/*
 * Base layer counterpart with an identical signature, so one class can implement both, because the
 * method names differ.
 */
using Microsoft.Win32;
using Ralsalia.Desktop.Service;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Tee
{
    public interface IPrepareBaseLayerHive
    {
        void PrepareBaseLayerHive(string logicalPath, LayerSetContext layerSetContext, string loadedPatch,
                                    ImageIdentifier imageIdentifier, IManifestCatalog catalog);
    }
}
