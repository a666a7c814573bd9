/*
 * Mold runs the molding work; the properties expose a new CVD manifest, a sieved image manifest
 * and an unfiltered deletion manifest, and GetSievedManifest returns one for a given image.
 */
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common.DesktopUtils
{
    public interface IImageMolder
    {
        void Mold();

        IStreamingManifest NewCvdManifest { get; }

        IStreamingManifest SievedImageManifest { get; }

        IStreamingManifest UnfilteredDeletionManifest { get; }

        IStreamingManifest GetSievedManifest(ImageIdentifier imageIdentifier);
    }
}
