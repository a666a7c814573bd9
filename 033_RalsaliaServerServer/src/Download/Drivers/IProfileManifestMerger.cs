/*
 * Declares two manifest merge steps: summing a streaming manifest with a delta under two mount
 * point names, and building one manifest from a driver merger, a file opener and logical ids.
 */
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Server.Download.Drivers
{
    public interface IDriverManifestMerger
    {
        StreamingWriteManifest SumManifests(IStreamingManifest manifest, IManifest delta, string mountPointStart, string mountPointMeta);
    }

    public interface IProfileManifestMerger
    {
        IManifest Merge(IDriverManifestMerger driverManifestMerger, IFileOpener fileOpener, IList<Signature> driverLogicalIds, string usmtLogicalId, string mountPoint);
    }
}
