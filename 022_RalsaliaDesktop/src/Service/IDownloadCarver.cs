/*
 * Exposes prefetch images and a dictionary from ImageInfo keys to streaming manifests. Lookups
 * depend on ImageInfo equality.
 */
using System.Collections.Generic;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public interface IDownloadCarver
    {
        Dictionary<ImageInfo, IStreamingManifest> PrefetchManifests { get; }
        List<ImageInfo> PrefetchImages { get; }
    }
}
