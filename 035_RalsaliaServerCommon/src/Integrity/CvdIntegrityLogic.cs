using System;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.Integrity
{
    /// <summary>
    /// Verifies a CVD's manifest against the CVD's files, as BaseImageIntegrityLogic verifies a
    /// layer's: each file must be found, with the manifest's size, data signature and meta
    /// signature, and each directory with its meta signature. Entries the manifest deletes are
    /// passed over. A fix mode rewrites the manifest as BaseImageIntegrityLogic does a layer's
    /// (there are no other volumes to copy from): for restore a damaged file keeps its entry with
    /// the data signature of what is stored, for upload its entry is dropped so that the next
    /// upload brings the file again.
    /// </summary>
    public class CvdIntegrityLogic : ImageIntegrity
    {
        private readonly ICombinedFileOpener cvdFileOpener;
        private readonly IStreamingManifest manifest;
        private readonly PvdId cvdId;
        private readonly CvdIntegrityMode mode;
        private readonly ICvdIntegrityOutput output;
        private readonly IQueueStatus queueStatus;

        public CvdIntegrityLogic(ICombinedFileOpener cvdFileOpener, IFileSystem writeableFileSystem, IStreamingManifest manifest, PvdId cvdId,
            CvdIntegrityMode mode, ICvdIntegrityOutput output, IQueueStatus queueStatus)
            : base(writeableFileSystem, new ImageIntegrityParams
            {
                Fix = mode != CvdIntegrityMode.CheckOnly,
                KeepFilesOnFix = mode == CvdIntegrityMode.FixForRestore || mode == CvdIntegrityMode.ProactiveFixForRestore
            })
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
            /// The modes ask for no conservative fix: an entry that cannot be fixed is dropped.
            /// </summary>
            public void FixFile(FileEntry node, bool keepFiles, bool manifestConservativeFix, VerificationResult currentState, IStreamingWriteManifest writeManifest)
            {
                if (keepFiles)
                {
                    RecalculateSignatureFromDisk(node, writeManifest);
                    return;
                }
                cvdIntegrity.output.ReportFixError(string.Format("ERROR: Unable to fix file entry for {0} - no recovery is possible, file will be removed from CVD manifest", node.Path), node.Path);
            }

            private void RecalculateSignatureFromDisk(FileEntry node, IStreamingWriteManifest writeManifest)
            {
                try
                {
                    using (IFileStream fileStream = cvdIntegrity.cvdFileOpener.OpenDataAccessStream(node.ToFileProperties()))
                    using (SignatureCalc signCalc = new SignatureCalc())
                    {
                        node.DataSignature = signCalc.CalculateSignature(fileStream ?? throw new System.IO.FileNotFoundException("The CVD holds no data for the file", node.Path));
                        writeManifest.InsertNode(node, node.Source);
                    }
                }
                catch (System.IO.IOException e)
                {
                    cvdIntegrity.output.ReportFixError(
                        string.Format("ERROR: Unable to fix file entry for {0} - {1} - file will be removed from CVD manifest", node.Path, e), node.Path);
                }
            }

            public void FixDirectory(ManifestNode node, bool manifestConservativeFix, VerificationResult currentState, IStreamingWriteManifest writeManifest)
            {
                MetaData metaData = null;
                try
                {
                    metaData = cvdIntegrity.cvdFileOpener.GetMetaData(node.ToMetaFileProperties());
                }
                catch (System.IO.DirectoryNotFoundException)
                {
                }
                if (metaData != null)
                {
                    node.MetaSignature = SignatureCalc.CalculateSignature(metaData);
                    writeManifest.InsertNode(node, node.Source);
                }
                else
                {
                    cvdIntegrity.output.ReportFixError(string.Format("ERROR: Unable to fix directory entry mismatch for {0} - meta-data was not found", node.Path), node.Path);
                }
            }

            /// <summary>
            /// The CVD's manifest is kept beside the fixed one under a name of its own.
            /// </summary>
            public void ApplyManifestFixes()
            {
                string backupManifestName = string.Format("{0}.{1}.before-integrity-fix", "manifest", DateTime.UtcNow.ToFileTime());
                cvdIntegrity.output.ReportManifestFixed(backupManifestName);
                IFileSystem files = cvdIntegrity.writeableFileSystem;
                files.MoveFile(new FileProperties { path = "manifest", type = FileType.DiskOnlyData }, backupManifestName);
                files.MoveFile(new FileProperties { path = "manifest" + ImageIntegrityFixedManifestSuffix, type = FileType.DiskOnlyData }, "manifest");
            }
        }
    }
}
