using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Integrity;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Integrity
{
    /// <summary>
    /// Runs the base layer integrity check (Ralsalia.Server.Common.Integrity) on a layer of a
    /// storage volume and writes its findings to a text writer.
    /// </summary>
    public static class BaseImageIntegrity
    {
        /// <summary>
        /// True when the layer passed. Only the layer's own volume is used (no alternate volumes to
        /// fix from), so serverAddress is not needed.
        /// </summary>
        public static bool RunBiIntegrity(string volumePath, ImageIdentifier biId, bool fix, bool keepFilesOnFix, bool manifestConservativeFix,
            string serverAddress, string fileFilter, TextWriter output)
        {
            IDedupFileSystem volume = VolumeMountingUtils.MountVolume(new NativeFileSystem(ToolsEntryPoint.ThreadPool), volumePath);
            IFileSystem biArea = new MountedFileSystem(volume, StaticUtils.ConstructBiVersionPath(biId));
            var integrityParams = new ImageIntegrityParams
            {
                Fix = fix,
                KeepFilesOnFix = keepFilesOnFix,
                ManifestConservativeFix = manifestConservativeFix,
                FileFilter = fileFilter
            };
            var logic = new BaseImageIntegrityLogic(new CombinedFileOpener(biArea, volume), biArea, biId, new List<ICombinedFileOpener>(),
                integrityParams, new TextOutput(output), (result, lostData, lostMeta) => { }, new DummyQueueStatus());
            return logic.Run();
        }

        private class TextOutput : IBaseImageIntegrityOutput
        {
            private readonly TextWriter writer;

            public TextOutput(TextWriter writer)
            {
                this.writer = writer;
            }

            public void ReportStart(Version version, ImageIdentifier layerId, bool fix)
            {
                writer.WriteLine("Layer integrity of {0} (server {1}){2}", layerId.ToStringNoGuid(), version, fix ? ", fixing" : "");
            }

            public void ReportManifestSummary(IStreamingManifest manifest, string label)
            {
                writer.WriteLine("Checking the {0} manifest", label);
            }

            public void ReportSizeMismatch(string path, long manifestSize, long fileSize)
            {
                writer.WriteLine("{0}: size {1} in the manifest, {2} in storage", path, manifestSize, fileSize);
            }

            public void ReportDataMismatch(string path, Signature manifestSig, Signature dataSig)
            {
                writer.WriteLine("{0}: data signature {1} in the manifest, {2} in storage", path, manifestSig, dataSig);
            }

            public void ReportDataHeaderMismatch(string path, Signature manifestSig, Signature headerSig)
            {
                writer.WriteLine("{0}: data signature {1} in the manifest, {2} in the SIS header", path, manifestSig, headerSig);
            }

            public void ReportMetaMismatch(string path, Signature manifestSig, Signature metaSig)
            {
                writer.WriteLine("{0}: meta signature {1} in the manifest, {2} in storage", path, manifestSig, metaSig);
            }

            public void ReportGeneralNodeVerificationFailure(string message, string path)
            {
                writer.WriteLine("{0}: {1}", path, message);
            }

            public void UpdateProgress(long totalFileCount)
            {
            }

            public void ReportGeneralError(string message)
            {
                writer.WriteLine(message);
            }

            public void ReportFixError(string message, string path)
            {
                writer.WriteLine("{0}: fix failed: {1}", path, message);
            }

            public void ReportManifestFixed(string manifestBackupPath)
            {
                writer.WriteLine("Manifest fixed; the old one is kept at {0}", manifestBackupPath);
            }

            public void ReportResult(bool result)
            {
                writer.WriteLine(result ? "Layer integrity passed" : "Layer integrity failed");
            }

            public void ReportRunFailure(string message)
            {
                writer.WriteLine(message);
            }
        }
    }
}
