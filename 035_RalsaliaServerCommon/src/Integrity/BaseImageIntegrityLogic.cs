/*
 * Checks a base image's "manifest" against the files and metadata in its work area, and in fix
 * mode repairs entries or drops them. Run reports the start, calls VerifyBaseImage, and then
 * passes the result and the signatures of dropped entries to the postAction callback.
 * VerifyBaseImage hands a streaming manifest and the nested BaseImageNodeProcessor to the base
 * class's VerifyManifest walk, which calls back into the processor for each node. To repair an
 * entry, the processor first tries to recover it from an alternate volume. If that fails, it
 * recalculates the signature from disk, keeps the entry unchanged, or drops it and records its
 * signatures.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Integrity;

namespace Ralsalia.Server.Common.Integrity
{
    public class BaseImageIntegrityLogic : ImageIntegrity
    {
        #region "Members"

        private readonly ICombinedFileOpener biCombinedFileOpener;
        private readonly ImageIdentifier biId;
        private readonly IList<ICombinedFileOpener> alternateVolumes;
        private readonly IBaseImageIntegrityOutput output;
        
        /// <summary>
        /// Called once, after a verification that completes, with the result and the lost data and
        /// meta signature lists. It is not called when an exception reaches Run.
        /// </summary>
        private readonly Action<bool, IList<Signature>, IList<Signature>> postAction;
        private readonly IQueueStatus queueStatus;
        /// <summary>
        /// These start empty and are replaced by the processor's lists only after VerifyManifest
        /// returns normally.
        /// </summary>
        private IList<Signature> lostDataSignatures;
        private IList<Signature> lostMetaSignatures;

        #endregion
        
        protected override IIntegrityOutput Output { get { return output; } }

        public BaseImageIntegrityLogic(ICombinedFileOpener combinedFileOpener, IFileSystem writeableFileSystem, ImageIdentifier biId, IList<ICombinedFileOpener> alternateVolumes,
            ImageIntegrityParams integrityParams, IBaseImageIntegrityOutput output, Action<bool, IList<Signature>, IList<Signature>> postAction, IQueueStatus queueStatus)
            :base(writeableFileSystem, integrityParams)
        {
            this.biCombinedFileOpener = combinedFileOpener;
            this.biId = biId;
            this.alternateVolumes = alternateVolumes;
            this.output = output;
            this.postAction = postAction;
			this.queueStatus = queueStatus;
            lostDataSignatures = new List<Signature>();
            lostMetaSignatures = new List<Signature>();
        }


		/// <summary>
		/// Any exception from the walk is reported here and turns into false, and postAction is
		/// then skipped. This includes fatal errors rethrown by VerifyManifest and a stop request
		/// from the queue status. An exception thrown by postAction itself is also reported and
		/// gives false.
		/// </summary>
		public bool Run()
        {
            try
            {
                // fix is the protected flag set by the base class from the integrity parameters.
                output.ReportStart(VersionUtils.GetServerVersion(), biId, fix);
                bool result = VerifyBaseImage();
                postAction(result, lostDataSignatures, lostMetaSignatures);
                return result;
            }
			catch(Exception e)
			{
				output.ReportRunFailure("Unexpected error: " + e);
			}
			return false;//if we got this far
        }

        

        private bool VerifyBaseImage()
        {
            IFileOpener integrityFileOpener = biCombinedFileOpener.FileOpener;
            // Take down stream manifest
            using (IFileStream fileStream = integrityFileOpener.OpenFileRead(FileProperties.DiskOnly("manifest")))
            {
                // This open only checks that the manifest exists. The stream is disposed at once
                // and the streaming reader below reopens the file by name.
                if (fileStream == null)
                {
                    output.ReportGeneralError("ERROR: Unable to open manifest file - file not found");
                    return false;
                }
            }

            IStreamingManifest manifest = BinaryStreamingManifest.GetBinaryStreamingManifest(integrityFileOpener, "manifest");
            // The processor gets this instance so it can use the base class checks and report
            // through the same output.
            BaseImageNodeProcessor nodeProcessor = new BaseImageNodeProcessor(biCombinedFileOpener, writeableFileSystem, alternateVolumes, this);
            
            bool result = VerifyManifest(manifest, "base layer", nodeProcessor, queueStatus);
            // Read after the whole walk, so the lists hold every entry dropped while fixing.
            lostDataSignatures = nodeProcessor.FailedDataSignatures;
            lostMetaSignatures = nodeProcessor.FailedMetaSignatures;

            return result;
        }


        /// <summary>
        /// Does the per-node verification and repair for a base image. It collects the signatures
        /// of entries it removes from the rewritten manifest.
        /// </summary>
        private sealed class BaseImageNodeProcessor : INodeProcessor
        {
            private readonly ICombinedFileOpener workArea;
            private readonly IFileSystem writeableFileSystem;
            private readonly IList<ICombinedFileOpener> alternativeVolumes;
            private readonly BaseImageIntegrityLogic biIntegrity;
           
            public IList<Signature> FailedDataSignatures { get; private set; }
            public IList<Signature> FailedMetaSignatures { get; private set; }

            public BaseImageNodeProcessor(ICombinedFileOpener workArea, IFileSystem writeableFileSystem, IList<ICombinedFileOpener> alternativeVolumes, BaseImageIntegrityLogic biIntegrity)
            {
                this.workArea = workArea;
                this.writeableFileSystem = writeableFileSystem;
                this.alternativeVolumes = alternativeVolumes;
                this.biIntegrity = biIntegrity;
                this.FailedDataSignatures = new List<Signature>();
                this.FailedMetaSignatures = new List<Signature>();
            }

            /// <summary>
            /// Flags are OR-ed into result as each check passes. When the work area says the data
            /// need not be verified, SizeOkay and DataOkay are set without any check. For example,
            /// a matching size with a wrong data signature and good metadata gives
            /// SizeOkay|MetaOkay without NodeOkay.
            /// </summary>
            public VerificationResult VerifyFile(FileEntry node)
            {
                string path = node.Path;
                VerificationResult result = VerificationResult.NotSet;
        
                // Take down file
                bool verifyContent = workArea.ShouldVerifyData(node.ToFileProperties());
                if (verifyContent)
                {
                    // The same stream serves both checks. The size check reads only Length before
                    // the signature check reads the content.
                    using (IFileStream fileStream = workArea.OpenDataAccessStream(node.ToFileProperties()))
                    {
                        if (fileStream == null)
                        {
                            biIntegrity.output.ReportGeneralNodeVerificationFailure(
                                string.Format("ERROR: Manifest entry {0} was not found on disk", path), path);
                            // Returns NotFound on its own, without NodeOkay, so the metadata is
                            // not checked and the node goes to the fix path in fix mode.
                            return VerificationResult.NotFound;
                        }

                        if (biIntegrity.VerifyFileSize(path, node.Size, fileStream))
                        {
                            result |= VerificationResult.SizeOkay;
                        }

                        if (biIntegrity.VerifyDataSignature(path, node.DataSignature, fileStream))
                        {
                            result |= VerificationResult.DataOkay;
                        }
                    }
                }
                else
                {
                    result |= VerificationResult.SizeOkay;
                    result |= VerificationResult.DataOkay;
                }
                
                // After this check, verifyMeta is inverted: true means the metadata failed, and
                // false means it passed or was not checked.
                bool verifyMeta = workArea.ShouldVerifyData(node.ToMetaFileProperties());
                if (verifyMeta)
                {
                    // Actual signature comparison will occur in base BI integrity.
                    verifyMeta = !biIntegrity.VerifyMetaSignature(path, node.MetaSignature,  workArea.GetMetaData(node.ToMetaFileProperties()));
                }
                if (!verifyMeta)
                {
                    result |= VerificationResult.MetaOkay;
                }

                // result starts at NotSet and only these three flags can be added above, so
                // equality holds exactly when all three checks passed.
                if (result == (VerificationResult.MetaOkay | VerificationResult.DataOkay | VerificationResult.SizeOkay))
                {
                    result |= VerificationResult.NodeOkay;
                }

                return result;
            }

            /// <summary>
            /// Directories have no data, so only the metadata decides NodeOkay. Skipping the check
            /// counts as passing.
            /// </summary>
            public VerificationResult VerifyDirectory(ManifestNode node)
            {
                string path = node.Path;
                VerificationResult result = VerificationResult.NotSet;
                bool verifyMeta = workArea.ShouldVerifyData(node.ToFileProperties());
                if (verifyMeta)
                {
                    verifyMeta = !biIntegrity.VerifyMetaSignature(path, node.MetaSignature, workArea.GetMetaData(node.ToMetaFileProperties()));
                }
                if (!verifyMeta)
                {
                    result |= VerificationResult.MetaOkay;
                }

                if (result == VerificationResult.MetaOkay)
                {
                    result |= VerificationResult.NodeOkay;
                }
                return result;
            }

            /// <summary>
            /// Tries the following in order: recovery from another volume, then recalculating from
            /// disk when files are kept, then keeping the entry under a conservative fix, and
            /// otherwise dropping it.
            /// </summary>
            public void FixFile(FileEntry node, bool keepFiles, bool manifestConservativeFix, VerificationResult currentState, IStreamingWriteManifest writeManifest)
            {
                var path = node.Path;
                if (TryCrossVolumeFileFix(node))
                {
                    // The copied file matched both stored signatures, so the entry goes into the
                    // new manifest as it was.
                    writeManifest.InsertNode(node, node.Source);
                    return;
                }

                // The conservative fix takes precedence. If both keepFiles and
                // manifestConservativeFix are true, the second branch runs.
                if (keepFiles && !manifestConservativeFix)
                {
                    RecalculateSignatureFromDisk(node, writeManifest);
                }
                else if (manifestConservativeFix)
                {
					writeManifest.InsertNode(node, node.Source);
					biIntegrity.output.ReportFixError(string.Format("ERROR: Unable to fix file entry for {0} - no recovery is possible.", path),path);
					return;
                }
                else
                {
                    // The entry is not inserted here, so the rewritten manifest leaves it out. Its
                    // signatures are recorded for the caller of Run.
                    biIntegrity.output.ReportFixError(string.Format("ERROR: Unable to fix file entry for {0} - no recovery is possible, file will be removed from BI manifest", path), path);
                    // We no longer have this file - record its signatures for adjustments.
                    FailedDataSignatures.Add(node.DataSignature);
                    FailedMetaSignatures.Add(node.MetaSignature);
                }
            }


            /// <summary>
            /// Tries the volumes in list order and stops at the first one holding a matching copy.
            /// An exception from one volume is reported and the next volume is tried.
            /// </summary>
            private bool TryCrossVolumeFileFix(FileEntry node)
            {
                if (alternativeVolumes == null || alternativeVolumes.Count == 0)
                {
                    return false;
                }
                foreach (var fileOpener in alternativeVolumes)
                {
                    try
                    {
                        if (FoundValidFile(fileOpener, node))
                        {
                            CopyFileFromAlternativeSource(fileOpener, node);
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        biIntegrity.Output.ReportGeneralNodeVerificationFailure(string.Format("Unable to recover '{0}' from other volume: {1}", node.Path, e.Message), node.Path);
                    }
                }
                return false;
            }

            /// <summary>
            /// A copy counts as valid only if both its data and meta signatures equal the manifest
            /// entry's. A missing stream or missing metadata gives false.
            /// </summary>
            private bool FoundValidFile(ICombinedFileOpener fileOpener, FileEntry node)
            {
                Signature dataSignature;
                using(IFileStream fileStream = fileOpener.OpenDataAccessStream(node.ToFileProperties()))
                {
                    if(fileStream == null)
                    {
                        return false;
                    }
                    // The data signature is taken over the stream, with long.MaxValue passed as
                    // the length argument.
                    dataSignature = SignatureCalc.CalculateSignatureFromStream(fileStream, long.MaxValue);
                }

                MetaData metaData = fileOpener.GetMetaData(node.ToMetaFileProperties());
                if (metaData == null)
                {
                    return false;
                }
                Signature metaSignature = SignatureCalc.CalculateSignature(metaData);

                return node.DataSignature == dataSignature && node.MetaSignature == metaSignature;
            }

            /// <summary>
            /// Opens a fresh stream on the alternate volume rather than reusing the one from
            /// FoundValidFile. It writes the content into the writeable file system and then
            /// applies that volume's metadata to the new file.
            /// </summary>
            private void CopyFileFromAlternativeSource(ICombinedFileOpener fileOpener, FileEntry node)
            {
                using (IFileStream altVolumeStream = fileOpener.OpenDataAccessStream(node.ToFileProperties()))
                using(IFileStream writeableFileStream = writeableFileSystem.CreateFile(node.ToFileProperties()))
                {
                    DataUtils.CopyContent(altVolumeStream, writeableFileStream);
                    writeableFileStream.SetMetadata(fileOpener.GetMetaData(node.ToMetaFileProperties()));
                }
            }

            /// <summary>
            /// Only the data signature is recalculated, and the stored meta signature is kept. Only
            /// IOException, including the FileNotFoundException thrown below, leads to dropping the
            /// entry. Other exceptions propagate to VerifyManifest, which keeps the node unchanged.
            /// </summary>
            private void RecalculateSignatureFromDisk(FileEntry node, IStreamingWriteManifest writeManifest)
            {
                string path = node.Path;
                try
                {
                    // Recalculate the BI file signature just to ensure consistency.
                    using (IFileStream fileStream = workArea.OpenDataAccessStream(node.ToFileProperties()))
                    {
                        if (fileStream == null)
                        {
                            // Thrown so that a missing file takes the same drop path as a read
                            // failure.
                            throw new System.IO.FileNotFoundException(string.Format("Manifest entry {0} was not found on disk", path));
                        }
                        using (SignatureCalc signCalc = new SignatureCalc())
                        {
                            Signature newSignature = signCalc.CalculateSignature(fileStream);
                            node.DataSignature = newSignature;
                        }
                        writeManifest.InsertNode(node, node.Source);
                    }
                }
                catch (System.IO.IOException e)
                {
                    biIntegrity.output.ReportFixError(
                        string.Format("ERROR: Unable to fix file entry for {0} - {1} - file will be removed from BI manifest", path, e), path);
                    // We no longer have this file - record its signatures for adjustments.
                    FailedDataSignatures.Add(node.DataSignature);
                    FailedMetaSignatures.Add(node.MetaSignature);
                }
            }

            /// <summary>
            /// Follows the same order as FixFile: cross-volume recovery first, then a conservative
            /// keep, then re-signing from the work area's metadata or dropping the entry.
            /// </summary>
            public void FixDirectory(ManifestNode node, bool manifestConservativeFix, VerificationResult currentState, IStreamingWriteManifest writeManifest)
            {
                if (TryCrossVolumeDirFix(node))
                {
                    writeManifest.InsertNode(node, node.Source);
                    return;
                }

                if (manifestConservativeFix)
                {
                    writeManifest.InsertNode(node, node.Source);
                    biIntegrity.output.ReportFixError(string.Format("ERROR: Unable to fix directory entry mismatch for {0}, running manifest conservative fix", node.Path), node.Path);
                    return;
                }


                // A missing directory is swallowed and leaves metaData null, which leads to the
                // drop branch below.
                MetaData metaData = null;
                try
                {
                    metaData = workArea.GetMetaData(node.ToMetaFileProperties());
                }
                catch (System.IO.DirectoryNotFoundException)
                {
                }
                if (metaData != null)
                {
                    // The entry is kept with a signature recomputed from the metadata now on disk.
                    node.MetaSignature = SignatureCalc.CalculateSignature(metaData);
                    writeManifest.InsertNode(node, node.Source);
                }
                else
                {
                    // Directories have no data signature, so only the meta signature is recorded
                    // when the entry is dropped.
                    biIntegrity.output.ReportFixError(string.Format("ERROR: Unable to fix directory entry mismatch for {0} - meta-data was not found", node.Path), node.Path);
                    
                    // We no longer have this file - record its signature for adjustments.
                    FailedMetaSignatures.Add(node.MetaSignature);
                }
            }

            /// <summary>
            /// Recovers only metadata. The alternate volume's metadata is written onto the path in
            /// the writeable file system, and no content is copied.
            /// </summary>
            private bool TryCrossVolumeDirFix(ManifestNode node)
            {
                if (alternativeVolumes == null || alternativeVolumes.Count == 0)
                {
                    return false;
                }
                foreach (var fileOpener in alternativeVolumes)
                {
                    try
                    {
                        if (FoundValidDir(fileOpener, node))
                        {
                            writeableFileSystem.SetMetadata(node.ToFileProperties(), fileOpener.GetMetaData(node.ToMetaFileProperties()));
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        biIntegrity.Output.ReportGeneralNodeVerificationFailure(string.Format("Unable to recover '{0}' from other volume: {1}", node.Path, e.Message), node.Path);
                    }
                }
                return false;
            }

            private bool FoundValidDir(ICombinedFileOpener fileOpener, ManifestNode node)
            {
                MetaData metaData = fileOpener.GetMetaData(node.ToMetaFileProperties());
                if (metaData == null)
                {
                    return false;
                }
                return node.MetaSignature == SignatureCalc.CalculateSignature(metaData);
            }

            /// <summary>
            /// VerifyManifest calls this after the temporary manifest has been finalized, and only
            /// if some fix was attempted. The current manifest is first moved to a backup named
            /// from "manifest" plus the UTC file time, and then the fixed manifest is moved into
            /// its place.
            /// </summary>
            public void ApplyManifestFixes()
            {
                string backupManifestName = string.Format("{0}.{1}.before-integrity-fix", "manifest", DateTime.UtcNow.ToFileTime());
                
                biIntegrity.output.ReportManifestFixed(backupManifestName);

                writeableFileSystem.MoveFile(new FileProperties { path = "manifest", type = FileType.DiskOnlyData }, backupManifestName);
                writeableFileSystem.MoveFile(new FileProperties { path = "manifest" + ImageIntegrityFixedManifestSuffix, type = FileType.DiskOnlyData }, "manifest");
            }
        }
    }
}
