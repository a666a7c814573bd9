using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public class ManifestTaxonomy
    {
        /// <summary>
        /// The base image is marked first, with a reset. The layers are then marked without a
        /// reset, in the order they appear, so a later layer is marked over an earlier one.
        /// </summary>
        public static IStreamingManifest MarkManifestImages(IStreamingManifest cvdManifest,
            PvdInfo pvdInfo)
        {
            // if we don't have an old BI, reset all sources and bail early
            if (NoOldBi(pvdInfo))
                return ResetManifestSources(cvdManifest);

            // mark BI
            IStreamingManifest taggedManifest = MarkBiManifest(cvdManifest, pvdInfo);

            // mark layers
            if (pvdInfo.ActualLayers == null)
                return taggedManifest;

            foreach (var id in pvdInfo.ActualLayers)
                taggedManifest = MarkManifestWithoutReset(taggedManifest, id);

            return taggedManifest;
        }

        /// <summary>
        /// Returns true if the pvd does NOT have a valid actual base image identifier Guid.
        /// </summary>
        /// <param name="pvdInfo">The pvd info.</param>
        /// <returns>True if the Guid is not valid.</returns>
        private static bool NoOldBi(PvdInfo pvdInfo)
        {
            return ImageIdentifier.IsInvalidOrNull(pvdInfo.ActualBaseImageIdentifier);
        }

        private static IStreamingManifest ResetManifestSources(IStreamingManifest manifest)
        {
            // A null source with guid 0 and a reset clears every entry's source.
            IStreamingManifest noSource = null;
            return T.Self.MarkManifestBi(manifest, noSource, 0, true);
        }

        private static IStreamingManifest MarkBiManifest(IStreamingManifest target,
            PvdInfo pvdInfo)
        {
            return MarkManifest(target, pvdInfo.ActualBaseImageIdentifier, true);
        }

        private static IStreamingManifest MarkManifestWithoutReset(IStreamingManifest target,
            ImageIdentifier imageIdentifier)
        {
            return MarkManifest(target, imageIdentifier, false);
        }

        private static IStreamingManifest MarkManifest(IStreamingManifest target,
            ImageIdentifier imageIdentifier, bool shouldReset)
        {
            // Each identifier costs a fetch of its manifest through the Gofer.
            IStreamingManifest sourceManifest = T.Self.GetContainer().Gofer.GetBiManifest(imageIdentifier);
            return T.Self.MarkManifestBi(target, sourceManifest, imageIdentifier.Guid, shouldReset);
        }
    }
}
