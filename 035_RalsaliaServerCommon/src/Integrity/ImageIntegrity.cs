/*
 * Runs the shared walk over a streaming image manifest. Each node is verified through an
 * INodeProcessor, and in fix mode the node's outcome goes into a temporary "manifest" +
 * ".ImageIntegrity" file. VerifyNode applies the optional path filter and chooses file or
 * directory verification. HandleFix either copies an okay node into the temporary manifest or asks
 * the processor to repair it. Subclasses supply Output and call VerifyFileSize,
 * VerifyDataSignature and VerifyMetaSignature for the actual comparisons. The temporary manifest
 * is deleted in a finally block whatever the outcome, after the processor has had a chance to move
 * it into place.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.Integrity
{
    public abstract class ImageIntegrity
    {
        /// <summary>
        /// Values are single bits, so several outcomes combine in one value. Callers test for
        /// NodeOkay with HasFlag.
        /// </summary>
        [Flags]
        public enum VerificationResult
        {
            NotSet = 0,
            /// <summary>
            /// If all checked parts of a node are Okay, NodeOkay will be set by the verification code.
            /// </summary>
            NodeOkay = 0x1,
            MetaOkay = 0x2,
            DataOkay = 0x4,
            SizeOkay = 0x8,
            Skipped = 0x10,
            InBi = 0x20,
            NotFound = 0x40,
            Error = 0x80,
            PointerNotFound = 0x100,
            SisCorrupted = 0x200,
            ContentBoth = 0x400,
        }

        protected const string ImageIntegrityFixedManifestSuffix = ".ImageIntegrity";

        protected readonly bool fix;
        private readonly bool keepFilesOnFix;
        private readonly bool manifestConservativeFix;
        /// <summary>
        /// This is null when no filter was given. Otherwise nodes whose path does not match are
        /// skipped, and they count as okay.
        /// </summary>
        private readonly Regex includeFilter;
        protected readonly IFileSystem writeableFileSystem;

        private long totalFileCount;
        private const long ProgressUpdateInterval = 1000;
        /// <summary>
        /// Starts at DateTime's default value, so the first counted node always triggers a progress
        /// report.
        /// </summary>
        private DateTime lastProgressUpdate;

        protected ImageIntegrity(IFileSystem writeableFileSystem, ImageIntegrityParams integrityParams)
        {
            this.writeableFileSystem = writeableFileSystem;
            fix = integrityParams.Fix;
            keepFilesOnFix = integrityParams.KeepFilesOnFix;
            manifestConservativeFix = integrityParams.ManifestConservativeFix;
            if (integrityParams.FileFilter != null)
            {
                includeFilter = new Regex(integrityParams.FileFilter);
            }
        }

        /// <summary>
        /// Returns true only if every node carried NodeOkay. In fix mode each node also reaches the
        /// temporary manifest (unchanged when it could not be processed) or is dropped by the
        /// processor, and the original is replaced only when some fix was attempted.
        /// </summary>
        protected bool VerifyManifest(IStreamingManifest inputManifest, string label, INodeProcessor nodeProcessor, IQueueStatus queueStatus) 
        {
            bool fixesApplied = false;
            bool integrityGood = true;
            try
            {
                Output.ReportManifestSummary(inputManifest, label);
                // Null when not fixing. Every later use is guarded by fix or by a null check.
                using (IStreamingWriteManifest writeManifest = fix ? GetWriteManifest() : null)
                {
                    foreach (ManifestNode node in inputManifest)
                    {
                        try
                        {
                            VerificationResult result = VerifyNode(nodeProcessor, node);
                            // Once any node lacks NodeOkay, integrityGood stays false for the rest
                            // of the walk.
                            integrityGood &= result.HasFlag(VerificationResult.NodeOkay);

                            if (fix)
                            {
                                fixesApplied |= HandleFix(nodeProcessor, writeManifest, node, result);
                            }

                            // Not reached when the node throws, so failed nodes are not counted in
                            // progress.
                            IncrementFileCount();
                        }
                        catch (Exception e)
                        {
                            // Non-fatal failures are reported against the node and the walk
                            // continues; fatal ones end the run. When fixing, the node is kept
                            // unchanged, so a rewritten manifest does not lose it.
                            if(e.IsExceptionFatal()) throw;
                            Output.ReportGeneralNodeVerificationFailure(
                                string.Format("Unable to process manifest entry {0}: ", node.Path).AddExceptionDataToMessage(e),
                                node.Path);
                            if (fix)
                            {
                                writeManifest.InsertNode(node, node.Source);
                            }
                        }
                        // Checked after every node, including failed ones. If it throws, the
                        // original manifest stays in place and the finally block deletes the
                        // temporary one.
                        queueStatus.ThrowIfShouldStop();
                    }
                    // Must come before ApplyManifestFixes so that the file moved into place is
                    // complete.
                    FinalizeManifest(writeManifest);
                }
                if (fixesApplied)
                {
                    nodeProcessor.ApplyManifestFixes();
                }
                return integrityGood;
            }
            finally
            {
                CleanupTempManifest();
            }
        }

        protected abstract IIntegrityOutput Output { get; }

        /// <summary>
        /// Returns true whenever the processor was asked to fix a node, even if it then kept the
        /// node unchanged or dropped it. Okay nodes are copied as they are.
        /// </summary>
        private bool HandleFix(INodeProcessor nodeProcessor, IStreamingWriteManifest writeManifest, ManifestNode node, VerificationResult result)
        {
            if (result.HasFlag(VerificationResult.NodeOkay))
            {
                writeManifest.InsertNode(node, node.Source);
                return false;
            } 
            
            if (node.Type == EntryType.File)
            {
                nodeProcessor.FixFile((FileEntry)node, keepFilesOnFix, manifestConservativeFix, result, writeManifest);
            }
            else
            {
                nodeProcessor.FixDirectory(node, manifestConservativeFix, result, writeManifest);
            }
            return true;
        }

        private IStreamingWriteManifest GetWriteManifest()
        {
            return new BinaryStreamingWriteManifest(writeableFileSystem, "manifest" + ImageIntegrityFixedManifestSuffix);
        }

        /// <summary>
        /// Sharing, access and remote-storage exceptions are rethrown to VerifyManifest, where
        /// IsExceptionFatal decides whether the walk stops. Any other exception becomes Error
        /// without NodeOkay, which sends the node to the fix path in fix mode.
        /// </summary>
        private VerificationResult VerifyNode(INodeProcessor nodeProcessor, ManifestNode node)
        {
            try
            {
                if (includeFilter != null && !includeFilter.IsMatch(node.Path))
                {
                    // Filtered-out nodes count as passing. In fix mode they are written to the new
                    // manifest unchanged.
                    return VerificationResult.NodeOkay | VerificationResult.Skipped;
                }

                if (node.Type == EntryType.File)
                {
                    return nodeProcessor.VerifyFile((FileEntry)node);
                }

                return nodeProcessor.VerifyDirectory(node);
            }
            catch (SharingViolationException)
            {
                throw; // No need for a message per-node.
            }
            catch (UnauthorizedAccessException)
            {
                throw; // No need for a message per-node.
            }
            catch (RemoteStorageException)
            {
                throw; // No need for a message per-node.
            }
            catch (Exception e)
            {
                Output.ReportGeneralNodeVerificationFailure(
                    string.Format("ERROR: Unable to verify {0} - {1}", node.Path, e.Message), node.Path);
                return VerificationResult.Error;
            }
        }

        private static void FinalizeManifest(IStreamingWriteManifest writeManifest)
        {
            if (writeManifest != null)
            {
                writeManifest.FinalizeManifest();
            }
        }

        /// <summary>
        /// A Length of -1 means the stream cannot report its size, and this is treated as a
        /// failure.
        /// </summary>
        public virtual bool VerifyFileSize(string path, long size, IFileStream fileStream)
        {
            long actualSize = fileStream.Length;
            if (actualSize == -1)
            {
                Output.ReportGeneralNodeVerificationFailure(
                    string.Format("ERROR: Unable to get file size from the stream, {0}", path), path);
                return false;
            }
            if (actualSize != size)
            {
                Output.ReportSizeMismatch(path, size, actualSize);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only the computed content signature decides the result. A header signature on the stream
        /// that differs is reported but does not fail the check, and a null header signature is
        /// ignored.
        /// </summary>
        public virtual bool VerifyDataSignature(string path, Signature signature, IFileStream fileStream)
        {
            SignatureCalc signatureCalc = new SignatureCalc();
            Signature actualSignature = signatureCalc.CalculateSignature(fileStream);

            if (!actualSignature.Equals(signature))
            {
                Output.ReportDataMismatch(path, signature, actualSignature);
                return false;
            }

            Signature streamSignature = fileStream.Signature;
            if (!streamSignature.IsNull && !streamSignature.Equals(signature))
            {
                Output.ReportDataHeaderMismatch(path, signature, streamSignature);
            }
            return true;
        }

        /// <summary>
        /// Missing metadata fails the check with its own report instead of a signature mismatch.
        /// </summary>
        public virtual bool VerifyMetaSignature(string path, Signature signature, MetaData metaData)
        {
            if (metaData == null)
            {
                Output.ReportGeneralNodeVerificationFailure(
                    string.Format("ERROR: Meta-data not found for '{0}'. Expected {1}", path, signature), path);
                return false;
            }

            Signature actualSignature = SignatureCalc.CalculateSignature(metaData);
            if (!actualSignature.Equals(signature))
            {
                Output.ReportMetaMismatch(path, signature, actualSignature);
                return false;
            }

            return true;
        }

        /// <summary>
        /// After a successful ApplyManifestFixes, the temporary name has already been moved away.
        /// </summary>
        private void CleanupTempManifest()
        {
            if(writeableFileSystem != null)
                writeableFileSystem.DeleteFile(FileProperties.DiskOnly("manifest" + ImageIntegrityFixedManifestSuffix));
        }

        
        /// <summary>
        /// Progress is throttled by time, not by count. At most one report is made per
        /// ProgressUpdateInterval milliseconds, so 5000 nodes in three seconds give about three
        /// reports.
        /// </summary>
        private void IncrementFileCount()
        {
            Interlocked.Increment(ref totalFileCount);
            double millisecSinceLastUpdate = (DateTime.Now - lastProgressUpdate).TotalMilliseconds;
            if (millisecSinceLastUpdate > ProgressUpdateInterval)
            {
                lastProgressUpdate = DateTime.Now;
                Output.UpdateProgress(totalFileCount);
            }
        }
    }
}
