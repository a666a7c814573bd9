/*
 * Builds the two manifests an upload needs and stores them in the manifest catalog: the upload
 * manifest, which holds the changes to send, and the next server manifest, which is the state the
 * server is expected to hold afterwards. Each mold path first creates a fresh ProgressTracker and
 * passes its token to the marquee. It then molds the local manifest, validates the VSS hives,
 * marks images and optionally prunes encrypted files. Finally it takes a delta against either the
 * server's machine manifest (force) or the container's PvdManifest. Helpers share the
 * progressTracker field, so InitializeStateAndProgressToken must run before MoldLocalManifest or
 * PruneEmptySignatures. FixNextServerManifest afterwards removes paths whose upload failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using PathUtils = Ralsalia.Common.PathUtils;
using Ralsalia.Common.Manifest;
using static Ralsalia.Common.Manifest.ManifestOperations;

namespace Ralsalia.Desktop.Service
{
    public class UploadManifestMolder : IUploadManifestMolder
    {
        private readonly static ILogger logger = LogFactory.GetLogger(typeof(UploadManifestMolder));

        /// <summary>
        /// Resolved once in the constructor. The marking steps read LocalManifest from this
        /// instance, while MoldLocalManifest fetches the molder again from T.Self.
        /// </summary>
        private ILocalManifestMolder localManifestMolder;
        private IContainer container;
        private IManifestCatalog catalog;
        private IGofer gofer;
        /// <summary>
        /// Null until InitializeStateAndProgressToken runs. Every mold replaces it, so each run
        /// reports through its own tracker and token.
        /// </summary>
        private ProgressTracker progressTracker;

        public UploadManifestMolder()
        {
            // Dependencies are resolved once here. The gofer comes from the container, so the
            // container has to be obtained first.
            this.localManifestMolder = T.Self.GetLocalManifestMolder();
            this.container = T.Self.GetContainer();
            this.catalog = T.Self.GetManifestCatalog();
            this.gofer = this.container.Gofer;
        }

        #region IUploadManifestMolder Members
        /// <summary>
        /// Sets both catalog manifests to new empty Manifest instances, so nothing is uploaded and
        /// the expected server state is empty. The local manifest is still molded when the agent
        /// feeds a branch reflector from local files.
        /// </summary>
        public void MoldEmptyUploadManifest()
        {
            logger.TraceFormat("MoldEmptyUploadManifest molding empty manifest");

            MoldLocalManifestIfNeeded();

            this.catalog.SetUploadManifest(new Manifest());
            this.catalog.SetNextServerManifest(new Manifest());
        }


        /// <summary>
        /// Force sync rebuilds an entire manifest by comparing its state to the server manifest and computing a delta instead
        /// of trusting the current state in the manifest agent database.
        /// </summary>
        public void MoldForceUploadManifest()
        {
            logger.TraceFormat("MoldForceUploadManifest molding force manifest");

            // Fetched before any progress state exists, using the machine version of the
            // container's ServerCvd. The delta below is taken against this manifest instead of
            // PvdManifest.
            IStreamingManifest serverManifest =
                    this.gofer.GetMachineManifest(this.container.ServerCvd.MachineVersion);

            // Creates the tracker whose token MoldLocalManifest and PruneEmptySignatures use, so
            // it must come before both.
            InitializeStateAndProgressToken(DesktopState.UploadChanges_Initializing);
            MoldLocalManifest();

            // Runs after the local manifest is molded and before marking. An exception here ends
            // the mold before either catalog manifest is set.
            T.Self.ValidateVssHives();

            // calculating
            progressTracker.SetCalculatingState(CalculatingSteps.Upload.Total);

            // mark images
            progressTracker.SetInitializingStep(CalculatingSteps.Upload.MarkForBi);
            IStreamingManifest unprunedMarkedForBiManifest =
                    T.Self.MarkManifestImages(this.localManifestMolder.LocalManifest, this.container.LocalCvd);

            // Still carries entries with empty signatures. That pruning is applied only to the
            // upload manifest, never to the next server manifest.
            IStreamingManifest unprunedMarkedForBiAndConditionalToUploadManifest =
                PruneEfsFilesIfNeeded(unprunedMarkedForBiManifest);

            // delta
            progressTracker.SetInitializingStep(CalculatingSteps.Upload.Delta);
            IStreamingManifest uploadManifest = T.Self.DeltaForUploadManifest(
                unprunedMarkedForBiAndConditionalToUploadManifest,
                serverManifest);

            // prune before set
            this.catalog.SetUploadManifest(PruneEmptySignatures(uploadManifest));

            // The expected server state becomes the whole marked local manifest, not the delta,
            // because the delta was taken against the server's own manifest.
            this.catalog.SetNextServerManifest(unprunedMarkedForBiAndConditionalToUploadManifest);

            // reset current step to mark it as 100%
            progressTracker.SetInitializingStep(CalculatingSteps.Upload.Total);
        }

        /// <summary>
        /// Regular sync patches the upload manifest with one through delta
        /// computation against the last known consolidated manifest.
        /// </summary>
        public void MoldUploadManifest()
        {
            logger.TraceFormat("MoldUploadManifest molding manifest");

            InitializeStateAndProgressToken(DesktopState.UploadChanges_Initializing);
            MoldLocalManifest();

            T.Self.ValidateVssHives();

            // If the PVD doesn't exist we need to compute the entire upload manifest by using all of the local files.
            if (this.container.PvdManifest == null)
            {
                MoldUploadManifestWithoutPrevious();
            }
            else
            {
                // Deltas against PvdManifest, then sums the result back onto it.
                MoldUploadManifestWithPrevious();
            }

        }

        private void MoldLocalManifest()
        {
            // Reads the token of the current tracker, so progressTracker must already be set;
            // otherwise dereferencing it throws NullReferenceException.
            T.Self.GetLocalManifestMolder().Mold(this.progressTracker.progressToken);
        }

        private void InitializeStateAndProgressToken(DesktopState state)
        {
            this.progressTracker = new ProgressTracker();
            // Passes the given state together with the new tracker's token to the marquee, so the
            // steps set later are reported against that token.
            T.Self.GetMarquee().Update(state, this.progressTracker.progressToken);
        }

        private void MoldUploadManifestWithPrevious()
        {
            // calculating
            progressTracker.SetCalculatingState(CalculatingSteps.Upload.Total);

            // mark images
            progressTracker.SetInitializingStep(CalculatingSteps.Upload.MarkForBi);
            IStreamingManifest unprunedMarkedForBiManifest = // a
                    T.Self.MarkManifestImages(this.localManifestMolder.LocalManifest, this.container.LocalCvd);

            IStreamingManifest unprunedMarkedForBiAndConditionalToUploadManifest = // b
                PruneEfsFilesIfNeeded(unprunedMarkedForBiManifest);

            // delta
            progressTracker.SetInitializingStep(CalculatingSteps.Upload.Delta);
            // delta = b - consolidated
            IStreamingManifest unprunedDeltaManifest = T.Self.DeltaForUploadManifest(
                unprunedMarkedForBiAndConditionalToUploadManifest,
                this.container.PvdManifest);

            // Only the upload manifest loses empty-signature entries. PruneEmptySignatures also
            // moves the progress step.
            this.catalog.SetUploadManifest(PruneEmptySignatures(unprunedDeltaManifest));

            // sum
            progressTracker.SetInitializingStep(CalculatingSteps.Upload.Sum);
            // Reads UploadManifest back from the catalog, so the sum uses the pruned delta: next
            // server = PvdManifest + pruned delta.
            this.catalog.SetNextServerManifest(
                    T.Self.SumManifestStreaming(this.container.PvdManifest, this.catalog.UploadManifest));

            // reset current step to mark it as 100%
            progressTracker.SetInitializingStep(CalculatingSteps.Upload.Total);
        }

        private void MoldUploadManifestWithoutPrevious()
        {
            // calculating
            progressTracker.SetCalculatingState(CalculatingSteps.Upload.Total);

            // mark images
            progressTracker.SetInitializingStep(CalculatingSteps.Upload.MarkForBi);
            IStreamingManifest unprunedMarkedForBiManifest =
                    T.Self.MarkManifestImages(this.localManifestMolder.LocalManifest, this.container.LocalCvd);

            // prune before set
            this.catalog.SetUploadManifest(PruneEmptySignatures(PruneEfsFilesIfNeeded(unprunedMarkedForBiManifest)));

            // reset current step to mark it as 100%
            progressTracker.SetInitializingStep(CalculatingSteps.Upload.Total);
            // The server is expected to hold exactly what is uploaded, so both catalog entries are
            // set from the same pruned manifest.
            this.catalog.SetNextServerManifest(this.catalog.UploadManifest);
        }

        private IStreamingManifest PruneEfsFilesIfNeeded(IStreamingManifest manifest)
        {
            // When ProtectEfsFiles is set, the manifest is returned as is. Otherwise, entries for
            // which EfsUtils.IsEncryptedFile is true are pruned.
            if(T.Self.GetContainer().Policy.Configuration.ProtectEfsFiles)
            {
                return manifest;
            } 

            return T.Self.PruneWithLineage(manifest, EfsUtils.IsEncryptedFile, true);
        }

        private IStreamingManifest PruneEmptySignatures(IStreamingManifest manifest)
        {
            // Moves progress to the PruneEmptySignatures step, which needs progressTracker already
            // created. The predicate comes from a fresh CreateNoSignaturePredicateWithDeleteSanity
            // call on every use.
            this.progressTracker.SetInitializingStep(CalculatingSteps.Upload.PruneEmptySignatures);
            INoSignaturePredicateWithDeleteSanity noSignature = T.Self.CreateNoSignaturePredicateWithDeleteSanity();
            return T.Self.PruneWithLineage(manifest, noSignature.NoSignatureWithDeleteSanity, true);
        }

        private void MoldLocalManifestIfNeeded()
        {
            // If the agent is a branch reflector it cannot replicate from the container but rather from the
            // local files, therefore we need to mold the local manifest.
            if (T.Self.GetAgent().ShouldBranchReflectorFeedOnLocalFiles)
            {
                logger.DebugFormat("Agent is branch reflector which relies local files, molding local manifest");
                
                // In MoldEmptyUploadManifest, only this branch creates a tracker. Otherwise
                // progressTracker keeps whatever an earlier mold left in it.
                InitializeStateAndProgressToken(DesktopState.UploadChanges_Initializing);
                MoldLocalManifest();
            }
        }

        //If next server failures were discovered, we need to eliminate them from the nextServerManifest,
        //Therefore upcoming commits won't include them (See OGB-4448).
        public void FixNextServerManifest(IList<UploadPartiallySucceededInfo> failures)
        {
            // Ordinal, case-insensitive comparison, so C:\Data\a.txt and c:\data\A.TXT count as
            // one path and duplicate failures collapse.
            HashSet<string> failedPaths =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A null failures list throws here. An empty list leaves the set empty, and the
            // manifest is still rebuilt with nothing pruned.
            foreach (UploadPartiallySucceededInfo failure in failures)
            {
                failedPaths.Add(failure.FilePath);
            }

            this.catalog.SetNextServerManifest(T.Self.PruneFromManifestStreaming(this.catalog.NextServerManifest,
                                                (ManifestNode node) =>
                                                {
                                                    // Nodes of type Manifest are always kept, whatever
                                                    // their path.
                                                    if (node.Type == EntryType.Manifest)
                                                    {
                                                        return false;
                                                    }

                                                    // Only nodes whose path matches a failed path,
                                                    // ignoring case, are pruned.
                                                    if (!failedPaths.Contains(node.Path))
                                                    {
                                                        return false;
                                                    }

                                                    logger.DebugFormat("Pruning node from manifest ({0})", node.Path);
                                                    return true;
                                                }));
        }

        #endregion
    }
}
