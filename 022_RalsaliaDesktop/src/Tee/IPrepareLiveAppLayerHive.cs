/*
 * Live app layer variant that drops the LayerSetContext and ImageIdentifier arguments.
 */
using System;
using Microsoft.Win32;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Tee
{
    public interface IPrepareLiveAppLayerHive
    {
        void PrepareLiveAppLayerHive(String logicalPath, String loadedPatch, IManifestCatalog catalog);
    }
}
