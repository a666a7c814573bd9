using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class HardLinkMolder : IHardLinkMolder
    {
        #region IHardLinkMolder Members

        /// <summary>
        /// Builds the image's full hard-link map. The change-set layers are folded in first and the
        /// change-set image last, each sieved before being merged through AddDisjointHardLinks.
        /// </summary>
        public HardLinkVolumeMap CalculateTotalImageHardLinkMap(IBaseImageIngredients imageIngredients,
                                                                bool treatBaseLayerAsMachine)
        {
            // Starts as null, and the first AddDisjointHardLinks call receives that null as its
            // accumulated map. If there are no layers and no change-set image, it is still null at
            // the end and a new empty map is returned instead.
            HardLinkVolumeMap totalMap = null;
            T self = T.Self;
            // Walks from the last layer down to index 0. With three layers the order is 2, 1, 0,
            // and each is sieved as a download layer.
            for (int i = imageIngredients.ChangeSetLayers.Length - 1; i >= 0; i--)
            {
                var image = imageIngredients.ChangeSetLayers[i];
                HardLinkVolumeMap unsievedMap = self.SieveHardLinks(image.HardLinkMap, image.MacroExpander, MachineSieveType.DownloadLayer);
                totalMap = self.AddDisjointHardLinks(totalMap, unsievedMap, null);
            }

            if(imageIngredients.ChangeSetImage != null)
            {
                // The change-set image gets the layer sieve only when treatBaseLayerAsMachine is
                // true; otherwise it gets DownloadBi.
                var sieveType = treatBaseLayerAsMachine ? MachineSieveType.DownloadLayer : MachineSieveType.DownloadBi;
                HardLinkVolumeMap map = self.SieveHardLinks(imageIngredients.ChangeSetImage.HardLinkMap, imageIngredients.ChangeSetImage.MacroExpander, sieveType);
                totalMap = self.AddDisjointHardLinks(totalMap, map, null);
            }

            if(totalMap == null)
            {
                return new HardLinkVolumeMap();
            }
            return totalMap;
        }

        /// <summary>
        /// Derives what still has to change: the local hard-link map is subtracted from the desired
        /// one, together with the catalog's delta manifest. The result is sieved, turned into the
        /// catalog's delta steward and bouncer, and logged beside the desired and local maps under
        /// the given prefix.
        /// </summary>
        public void CalculateHardLinkDelta(HardLinkVolumeMap desiredHardLinkMap, string logPrefix)
        {
            IManifestCatalog catalog = T.Self.GetManifestCatalog();
            HardLinkVolumeMap node = T.Self.GetLocalManifestMolder().LocalHardLinkSteward.GetHardLinkVolumeMap();

            HardLinkVolumeMap deltaHardLinkMap =
                T.Self.SubtractHardLinkGroups(desiredHardLinkMap, node, catalog.DeltaManifest);

            // pagefile.sys and crashdump are defined in the API descriptor in term of cvdArea variable (e.g. $(cvdArea))
            // so they will allways be treated as "machines", whether template setting is true or false.
            deltaHardLinkMap = T.Self.SieveHardLinks(deltaHardLinkMap, catalog.CvdMacroExpander, MachineSieveType.DownloadBi | MachineSieveType.DownloadBi | MachineSieveType.DownloadBi);

            // The steward and bouncer are both built from the sieved delta, so the sieve must come
            // before them.
            catalog.SetDeltaHardLinkSteward(T.Self.CreateHardLinkSteward(deltaHardLinkMap));
            catalog.SetDeltaHardLinkBouncer(T.Self.CreateHardLinkBouncer(deltaHardLinkMap));

            T.Self.LogHardLinkMap(desiredHardLinkMap, string.Format("{0}_HardLinks_Desired", logPrefix));
            T.Self.LogHardLinkMap(node, string.Format("{0}_HardLinks_Local", logPrefix));
            T.Self.LogHardLinkMap(deltaHardLinkMap, string.Format("{0}_HardLinks_Delta", logPrefix));
        }

        #endregion
    }
}
