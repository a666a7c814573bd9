using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Common.DesktopUtils
{
    /// <summary>
    /// Holds the desktop's DLLs that some installed product claims which none of the previous
    /// layers brought for that DLL, so such a DLL is redeemed rather than leaving with those layers.
    /// Directories are never in this sieve.
    /// </summary>
    public class DllRedeemerSieve : ISieve
    {
        private readonly Dictionary<string, HashSet<string>> cvdDlls;
        private readonly IImageIngredients[] previousLayers;

        public DllRedeemerSieve(IImageIngredients cvd, IImageIngredients[] previousLayers)
        {
            cvdDlls = cvd.DllProductIdsMap ?? new Dictionary<string, HashSet<string>>();
            this.previousLayers = previousLayers;
        }

        public bool IsFileNotInSieve(string path, string baseName)
        {
            string dll = PathUtils.FullPath(path, baseName);
            HashSet<string> productIds;
            if (!cvdDlls.TryGetValue(dll, out productIds))
            {
                return true;
            }
            return productIds.All(productId => previousLayers.Any(layer => LayerClaims(layer, dll, productId)));
        }

        public bool IsDirectoryNotInSieve(string path)
        {
            return true;
        }

        public bool IsFileInExcludeList(string path, string baseName)
        {
            return false;
        }

        private static bool LayerClaims(IImageIngredients layer, string dll, string productId)
        {
            HashSet<string> productIds;
            return layer.DllProductIdsMap != null &&
                   layer.DllProductIdsMap.TryGetValue(dll, out productIds) &&
                   productIds.Contains(productId);
        }
    }
}
