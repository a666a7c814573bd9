/*
 * Builds one manifest from a set of driver manifests and an optional USMT manifest. Starting from
 * an empty manifest, it reads each driver's manifest from Drv\<id> through the file opener and
 * sums it in under the mount point at Drv\<id>. Each step's result becomes the input to the next.
 * The USMT manifest is added last under USMT, but only when a USMT id is given. An empty driver
 * list with no USMT id returns an empty manifest.
 */
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common;
using Ralsalia.Server.Common;

namespace Ralsalia.Server.Server.Download.Drivers
{
    public class ProfileManifestMerger : IProfileManifestMerger
    {
        public IManifest Merge(IDriverManifestMerger driverManifestMerger, IFileOpener fileOpener,
            IList<Signature> driverLogicalIds, string usmtLogicalId, string mountPoint)
        {
            IManifest manifest = new Manifest();

            // construct each driver manifest
            foreach (Signature logicalId in driverLogicalIds)
            {
                IManifest driverManifest = GetDriverManifest(fileOpener, logicalId);

                // The mounted path uses the same normalized id as the Drv\ root that
                // GetDriverManifest reads from.
                string mountedDriverPath = StringUtils.ConcatPath("Drv", logicalId.ToNormalizedString());
                StreamingWriteManifest result = driverManifestMerger.SumManifests(manifest, driverManifest, mountPoint, mountedDriverPath);
                // Each sum yields a new manifest that replaces the running one, so later drivers
                // are merged onto earlier results.
                manifest = result.Result;
            }

            // construct USMT manifest (if there was no restore for this driver, usmtLogicalId is empty)
            IFileStream usmtManifestStream = GetUsmtManifestStream(fileOpener, usmtLogicalId);
            if (usmtManifestStream != null)
            {
                // The stream is disposed once the USMT manifest has been deserialized and merged.
                using (usmtManifestStream)
                {
                    IManifest usmtManifest = ManifestUtils.DeserializeFromStream(usmtManifestStream);
                    StreamingWriteManifest result = driverManifestMerger.SumManifests(manifest, usmtManifest, mountPoint, "USMT");
                    manifest = result.Result;
                }
            }

            return manifest;
        }

        private static IManifest GetDriverManifest(IFileOpener fileOpener, Signature logicalId)
        {
            // The manifest path is resolved relative to this driver's Drv\<id> folder.
            var fileOpenerWithRoot = new MountedFileOpener(fileOpener, StringUtils.ConcatPath(@"Drv\", logicalId.ToNormalizedString()));
            return ManifestUtils.ReadManifest(fileOpenerWithRoot, StaticUtils.GetDriverManifestPath(logicalId));
        }

        private static IFileStream GetUsmtManifestStream(IFileOpener fileOpener, string usmtLogicalId)
        {
            // A null or empty id means no USMT manifest, and Merge skips that step.
            if (string.IsNullOrEmpty(usmtLogicalId))
            {
                return null;
            }
            // Opens <usmtLogicalId>\manifest as plain data; the caller takes ownership and
            // disposes it.
            return fileOpener.OpenFileRead(new FileProperties
                                                {
                                                    path = StringUtils.ConcatPath(usmtLogicalId, "manifest"),
                                                    type = FileType.PlainData
                                                });
        }
    }
}
