using System;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Integrity
{
    /// <summary>
    /// Verifies a CVD's manifest against the CVD's files, as BaseImageIntegrityLogic verifies a
    /// layer's: each file must be found, with the manifest's size, data signature and meta
    /// signature, and each directory with its meta signature. Entries the manifest deletes are
    /// passed over. The check reports what it finds and changes nothing.
    /// </summary>
    public class CvdIntegrityLogic : ImageIntegrity
    {
        private readonly ICombinedFileOpener cvdFileOpener;
        private readonly IStreamingManifest manifest;
        private readonly PvdId cvdId;
        private readonly CvdIntegrityMode mode;
        private readonly ICvdIntegrityOutput output;
        private readonly IQueueStatus queueStatus;

        public CvdIntegrityLogic(ICombinedFileOpener cvdFileOpener, IStreamingManifest manifest, PvdId cvdId, CvdIntegrityMode mode,
            ICvdIntegrityOutput output, IQueueStatus queueStatus)
            : base(null, new ImageIntegrityParams())
        {
            this.cvdFileOpener = cvdFileOpener;
            this.manifest = manifest;
            this.cvdId = cvdId;
            this.mode = mode;
            this.output = output;
            this.queueStatus = queueStatus;
        }

        protected override IIntegrityOutput Output
        {
            get { return output; }
        }

        /// <summary>
        /// A run that fails is reported and counts as a failed check.
        /// </summary>
        public bool Run()
        {
            try
            {
                output.ReportStart(VersionUtils.GetServerVersion(), cvdId, mode);
                return VerifyManifest(manifest, "CVD " + cvdId, new CvdNodeProcessor(this), queueStatus);
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }
                output.ReportRunFailure("Unexpected error: " + e);
            }
            return false;
        }

        private sealed class CvdNodeProcessor : INodeProcessor
        {
            private readonly CvdIntegrityLogic cvdIntegrity;

            public CvdNodeProcessor(CvdIntegrityLogic cvdIntegrity)
            {
                this.cvdIntegrity = cvdIntegrity;
            }

            public VerificationResult VerifyFile(FileEntry node)
            {
                if (node.Operation == ManifestOperation.Delete)
                {
                    return VerificationResult.NodeOkay | VerificationResult.Skipped;
                }
                ICombinedFileOpener files = cvdIntegrity.cvdFileOpener;
                VerificationResult result = VerificationResult.NotSet;
                if (files.ShouldVerifyData(node.ToFileProperties()))
                {
                    using (IFileStream fileStream = files.OpenDataAccessStream(node.ToFileProperties()))
                    {
                        if (fileStream == null)
                        {
                            cvdIntegrity.output.ReportGeneralNodeVerificationFailure(
                                string.Format("ERROR: Manifest entry {0} was not found on disk", node.Path), node.Path);
                            return VerificationResult.NotFound;
                        }
                        if (cvdIntegrity.VerifyFileSize(node.Path, node.Size, fileStream))
                        {
                            result |= VerificationResult.SizeOkay;
                        }
                        if (cvdIntegrity.VerifyDataSignature(node.Path, node.DataSignature, fileStream))
                        {
                            result |= VerificationResult.DataOkay;
                        }
                    }
                }
                else
                {
                    result |= VerificationResult.SizeOkay | VerificationResult.DataOkay;
                }
                if (VerifyMeta(node))
                {
                    result |= VerificationResult.MetaOkay;
                }
                if (result == (VerificationResult.MetaOkay | VerificationResult.DataOkay | VerificationResult.SizeOkay))
                {
                    result |= VerificationResult.NodeOkay;
                }
                return result;
            }

            public VerificationResult VerifyDirectory(ManifestNode node)
            {
                if (node.Operation == ManifestOperation.Delete)
                {
                    return VerificationResult.NodeOkay | VerificationResult.Skipped;
                }
                return VerifyMeta(node) ? VerificationResult.MetaOkay | VerificationResult.NodeOkay : VerificationResult.NotSet;
            }

            private bool VerifyMeta(ManifestNode node)
            {
                ICombinedFileOpener files = cvdIntegrity.cvdFileOpener;
                return !files.ShouldVerifyData(node.ToMetaFileProperties())
                       || cvdIntegrity.VerifyMetaSignature(node.Path, node.MetaSignature, files.GetMetaData(node.ToMetaFileProperties()));
            }

            /// <summary>
            /// The check runs without fixing, so nothing is asked to be fixed.
            /// </summary>
            public void FixFile(FileEntry node, bool keepFiles, bool manifestConservativeFix, VerificationResult currentState, IStreamingWriteManifest writeManifest)
            {
                throw new InvalidOperationException("The CVD integrity check does not fix files");
            }

            public void FixDirectory(ManifestNode node, bool manifestConservativeFix, VerificationResult currentState, IStreamingWriteManifest writeManifest)
            {
                throw new InvalidOperationException("The CVD integrity check does not fix directories");
            }

            public void ApplyManifestFixes()
            {
                throw new InvalidOperationException("The CVD integrity check does not fix the manifest");
            }
        }
    }
}
