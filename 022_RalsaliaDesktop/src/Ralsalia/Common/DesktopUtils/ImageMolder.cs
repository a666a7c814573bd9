using System.Collections.Generic;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop;

namespace Ralsalia.Common.DesktopUtils
{
    /// <summary>
    /// Molds the desktop's new manifest when its base image or app layers change. Each image is
    /// sieved down to the machine content it brings (the base image with the DownloadBi sieve,
    /// layers with the DownloadLayer sieve), and layers lie over the base image in order. What the
    /// old images brought and the new ones no longer do is deleted from the desktop's manifest,
    /// and the new images' content overrides the rest.
    /// </summary>
    public class ImageMolder : IImageMolder
    {
        private readonly IImageIngredients cvd;
        private readonly IImageIngredients oldBi;
        private readonly IImageIngredients[] oldLayers;
        private readonly IImageIngredients newBi;
        private readonly IImageIngredients[] newLayers;
        private readonly DesktopPolicy policy;
        private readonly Dictionary<ImageIdentifier, IStreamingManifest> sievedManifests =
            new Dictionary<ImageIdentifier, IStreamingManifest>();

        /// <summary>
        /// The change set only names the images that differ; images outside it mold to the same
        /// content on both sides, so the molding needs no more than the old and new images.
        /// </summary>
        public ImageMolder(IImageIngredients cvd,
            IImageIngredients oldBi, IImageIngredients[] oldLayers,
            IImageIngredients newBi, IImageIngredients[] newLayers,
            IImageIngredients changeSetBi, IImageIngredients[] changeSetLayers,
            DesktopPolicy policy)
        {
            this.cvd = cvd;
            this.oldBi = oldBi;
            this.oldLayers = oldLayers ?? new IImageIngredients[0];
            this.newBi = newBi;
            this.newLayers = newLayers ?? new IImageIngredients[0];
            this.policy = policy;
        }

        public void Mold()
        {
            IStreamingManifest oldImage = SieveImage(oldBi, oldLayers, false);
            SievedImageManifest = SieveImage(newBi, newLayers, true);

            // Only the deletions of the change between the images are applied to the desktop's
            // manifest; every other entry of the change passes as Nop.
            UnfilteredDeletionManifest = T.Self.ModifyManifest(T.Self.DeltaManifest(SievedImageManifest, oldImage), KeepDeletionOnly);
            IStreamingManifest withoutDeleted = T.Self.RemoveDeletedFromManifestToEphemeral(cvd.Manifest, UnfilteredDeletionManifest);
            NewCvdManifest = T.Self.ConditionalCopyNodes(withoutDeleted, SievedImageManifest, node => true);
        }

        public IStreamingManifest NewCvdManifest { get; private set; }

        public IStreamingManifest SievedImageManifest { get; private set; }

        public IStreamingManifest UnfilteredDeletionManifest { get; private set; }

        public IStreamingManifest GetSievedManifest(ImageIdentifier imageIdentifier)
        {
            return sievedManifests[imageIdentifier];
        }

        private static void KeepDeletionOnly(ManifestNode node)
        {
            if (node.Operation != ManifestOperation.Delete)
            {
                node.Operation = ManifestOperation.Nop;
            }
        }

        private IStreamingManifest SieveImage(IImageIngredients bi, IImageIngredients[] layers, bool keep)
        {
            IStreamingManifest result = bi == null ? null : Sieve(bi, MachineSieveType.DownloadBi, keep);
            foreach (var layer in layers)
            {
                IStreamingManifest sievedLayer = Sieve(layer, MachineSieveType.DownloadLayer, keep);
                result = result == null ? sievedLayer : T.Self.ConditionalCopyNodes(result, sievedLayer, node => true);
            }
            if (result == null)
            {
                IEphemeralManifest empty = T.Self.CreateEphemeralManifest();
                empty.Writer.FinalizeManifest();
                result = empty.Reader;
            }
            return result;
        }

        private IStreamingManifest Sieve(IImageIngredients image, MachineSieveType sieveType, bool keep)
        {
            ISievePredicate sieve = T.Self.CreateSievePredicate(image.MacroExpander, sieveType, policy);
            IStreamingManifest sieved = T.Self.PruneFromManifestStreaming(image.Manifest, sieve.IsFileNotInSieve);
            if (keep && image.Identifier != null)
            {
                sievedManifests[image.Identifier] = sieved;
            }
            return sieved;
        }
    }
}
