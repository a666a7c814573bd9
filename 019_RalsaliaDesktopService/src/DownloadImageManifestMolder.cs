/*
 * Computes the manifests needed to download a base image or to deliver a live app layer, and
 * stores them in the shared manifest catalog. Each public Mold method creates a new
 * ProgressTracker, reports the desktop state with its token, clears earlier catalog state, gathers
 * image ingredients and then fills the catalog's delta and prefetch entries. The download-image
 * path also molds the local manifest, computes hard-link deltas and splits the prefetch manifest
 * per image. Later steps read catalog values set by earlier ones, such as NewLocalManifest before
 * the delta and DeltaManifest before prefetch, so the order of calls in
 * CalculateManifestsForDownloadImage matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using static Ralsalia.Common.Manifest.ManifestOperations;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

using Ralsalia.Desktop.Tee;


using System.Security.Principal;



namespace Ralsalia.Desktop.Service
{
    public class DownloadImageManifestMolder : IDownloadImageManifestMolder
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(DownloadImageManifestMolder));

        private IContainer container;
        private IManifestCatalog catalog;
        private SecurityIdentifier futureMachineSid;
        private IImageIngredients localIngredients;
        /// <summary>
        /// Set while the new local manifest is computed and read when the delta is narrowed.
        /// FreeManifests clears it.
        /// </summary>
        private IStreamingManifest imageSievedManifest;

        private ILocalManifestMolder localManifestMolder;

        /// <summary>
        /// Replaced on each Mold call. Every private step that reports progress needs
        /// InitializeStateAndProgressToken to have run first.
        /// </summary>
        private ProgressTracker progressTracker;

        public DownloadImageManifestMolder()
        {
            localManifestMolder = T.Self.GetLocalManifestMolder();
            container = T.Self.GetContainer();
            catalog = T.Self.GetManifestCatalog();
        }

        public void MoldDownloadImageManifests()
        {
            // Runs before any state is reported, so BI hives exist before ingredients are
            // gathered.
            PrepareForLayersWithoutBiIfNeeded();

            InitializeStateAndProgressToken(DesktopState.Initializing | DesktopState.DownloadImage);
            // The local manifest is molded with the new progress token before the catalog is
            // cleared on the next lines.
            MoldLocalManifest();

            // Progress moves from this calculating state through the individual steps, and the
            // final SetInitializingStep with the same Total closes it.
            progressTracker.SetCalculatingState(CalculatingSteps.DownloadBaseImage.Total);

            catalog.ClearPreviousState();

            GatherIngredientsForDownloadImage();
            CalculateManifestsForDownloadImage();

            progressTracker.SetInitializingStep(CalculatingSteps.DownloadBaseImage.Total);

            T.Self.LogManifestCatalogAndMolder(catalog, localManifestMolder, "DownloadImage");
        }

        public void MoldLiveAppDeliveryManifests()
        {
            InitializeStateAndProgressToken(DesktopState.Initializing | DesktopState.LiveAppDelivery);
            catalog.ClearPreviousState();

            GatherIngredientsForLiveAppDelivery();
            // Only the layer at index 0 of ChangeSetLayers is delivered.
            var layerImageIngredients = catalog.ImageIngredients.ChangeSetLayers[0];

            var conditionalManifest = SieveLiveAppLayerManifest(layerImageIngredients);

            // No local diff is taken here: the sieved layer manifest serves as both the delta and
            // the prefetch manifest.
            catalog.SetDeltaManifest(conditionalManifest);
            catalog.SetPrefetchManifest(catalog.DeltaManifest);
            catalog.SetPrefetchManifestsDictionary(new Dictionary<ImageInfo, IStreamingManifest>());
            // The single prefetch entry is keyed by the layer's identifier with image type BI.
            ImageInfo liveAppImageInfo = new ImageInfo(layerImageIngredients.Identifier, ImageType.BI);
            catalog.PrefetchManifests[liveAppImageInfo] = catalog.PrefetchManifest;

            // Built from the dictionary keys, so the list holds exactly the one entry added above.
            catalog.SetPrefetchImages(new List<ImageInfo>(catalog.PrefetchManifests.Keys));

            progressTracker.SetInitializingStep(CalculatingSteps.DownloadBaseImage.Total);
            
            T.Self.LogManifestCatalogAndMolder(catalog, localManifestMolder, "LiveAppDelivery");
        }

        private void PrepareForLayersWithoutBiIfNeeded()
        {
            // Returns early unless old layers exist without an old base image or the container
            // asks for app-only download.
            if (!AlreadyHaveLayersWithoutBase() && !container.ShouldDownloadAppOnly())
            {
                return;
            }

            T.Self.GenerateBiHivesForLayersWithoutBi();
        }


        private bool AlreadyHaveLayersWithoutBase()
        {
            return ContainerLore.HasOldLayers(container) && !ContainerLore.HasOldBi(container);
        }

        private void MoldLocalManifest()
        {
            T.Self.GetLocalManifestMolder().Mold(progressTracker.progressToken);
        }

        private void InitializeStateAndProgressToken(DesktopState state)
        {
            progressTracker = new ProgressTracker();
            T.Self.GetMarquee().Update(state, progressTracker.progressToken);
        }


        private void GatherIngredientsForDownloadImage()
        {
            logger.VerboseFormat("GatherIngredientsForDownloadImage");
            progressTracker.SetInitializingStep(CalculatingSteps.DownloadBaseImage.GatherIngredients);

            localIngredients = T.Self.CreateLocalIngredients();
            catalog.SetCvdMacroExpander(localIngredients.MacroExpander);

            catalog.SetImageIngredients(T.Self.GetBaseImageIngredientsForDownloadImage(localIngredients));

            futureMachineSid = localIngredients.Inventory.GetSid();

            T.Self.CreateFutureSystem(catalog.ImageIngredients.NewImage.MacroExpander, futureMachineSid);

            catalog.SetDriverLibraryManifest(T.Self.GetDriverLibraryManifest());
        }


        private void CalculateDeltaManifestForDownloadImage()
        {
            // Compares the newly computed local manifest with the current one.
            // CalculateNewLocalManifestForDownloadImage must have set NewLocalManifest first.
            catalog.SetDeltaManifest(T.Self.DeltaManifest(catalog.NewLocalManifest, localManifestMolder.LocalManifest));

            // Without a change-set base image, the plain delta stays as it is.
            if (!IsBiInChangeSet())
            {
                return;
            }

            var alwaysOverridePredicate = CreateAlwaysOverridePredicate(catalog.ImageIngredients.NewImage.MacroExpander);

            // Rebuilds the delta with nodes from imageSievedManifest, using the DownloadBi sieve
            // predicate as the condition for each file.
            catalog.SetDeltaManifest(T.Self.ConditionalCopyNodes(catalog.DeltaManifest, imageSievedManifest, alwaysOverridePredicate.IsFileInSieve));
        }

        private bool IsBiInChangeSet()
        {
            return (catalog.ImageIngredients.ChangeSetImage != null);
        }

        private ISievePredicate CreateAlwaysOverridePredicate(IMacroExpander macroExpander)
        {
            return T.Self.CreateSievePredicate(macroExpander, MachineSieveType.DownloadBi, container.Policy);
        }

        private void CalculateNewLocalManifestForDownloadImage()
        {
            catalog.SetImageMolder(T.
                Self.CreateImageMolder(
                    localIngredients,
                    catalog.ImageIngredients.PreviousImage,
                    catalog.ImageIngredients.PreviousLayers,
                    catalog.ImageIngredients.NewImage,
                    catalog.ImageIngredients.NewLayers,
                    catalog.ImageIngredients.ChangeSetImage,
                    catalog.ImageIngredients.ChangeSetLayers,
                    container.Policy)
                );
            catalog.ImageMolder.Mold();

            // Needs DriverLibraryManifest, which GatherIngredientsForDownloadImage sets, so
            // gathering must come first.
            catalog.SetNewLocalManifest(T.Self.InjectDriverLibraryToManifest(catalog.ImageMolder.NewCvdManifest, catalog.DriverLibraryManifest, null));
            catalog.SetUnfilteredDeletionManifest(catalog.ImageMolder.UnfilteredDeletionManifest);
            imageSievedManifest = catalog.ImageMolder.SievedImageManifest;

        }

        private void CalculatePrefetchManifestForDownloadImage()
        {
            // Drops from the delta every node that ManifestHelper.NotDownloadNode matches, leaving
            // only what must be fetched.
            catalog.SetPrefetchManifest(T.Self.PruneFromManifestStreaming(catalog.DeltaManifest, ManifestHelper.NotDownloadNode));
        }

        private void CalculateHardLinksForDownloadImage()
        {
            HardLinkVolumeMap totalImageHardLinkMap = T.Self.CalculateTotalImageHardLinkMap(catalog.ImageIngredients, false);
            T.Self.CalculateHardLinkDelta(totalImageHardLinkMap, "DownloadImage");
        }

        private void CalculateManifestsForDownloadImage()
        {
            logger.VerboseFormat("CalculateManifestsForDownloadImage");

            // Two steps are reported back to back with no work between them.
            progressTracker.SetInitializingStep(CalculatingSteps.DownloadBaseImage.CalculateMWins);
            progressTracker.SetInitializingStep(CalculatingSteps.DownloadBaseImage.CalculateManifests);

            CalculateNewLocalManifestForDownloadImage();

            progressTracker.SetInitializingStep(CalculatingSteps.DownloadBaseImage.Delta);
            CalculateDeltaManifestForDownloadImage();

            progressTracker.SetInitializingStep(CalculatingSteps.DownloadBaseImage.CalculateHardLinks);
            CalculateHardLinksForDownloadImage();

            progressTracker.SetInitializingStep(CalculatingSteps.DownloadBaseImage.CalculatePrefetch);
            CalculatePrefetchManifestForDownloadImage();

            ExportPrefetchManifestsForDownloadImage();

            // Recorded last, after the delta has already used the current local manifest.
            catalog.SetOldLocalManifest(localManifestMolder.LocalManifest);
        }

        private void ExportPrefetchManifestsForDownloadImage()
        {
            // Splitting fills PrefetchManifests, and MarkSkipPrefetchManifests reads that
            // dictionary, so this order is required.
            SplitImageDownloadManifest(catalog.PrefetchManifest);
            MarkSkipPrefetchManifests(catalog.PrefetchManifest);
        }

        public void SplitImageDownloadManifest(IStreamingManifest totalImageDownload)
        { 
            var carver = T.
                Self.CreateDownloadCarverWithImages(
                    totalImageDownload,
                    catalog.ImageIngredients,
                    catalog.ImageMolder,
                    catalog.DriverLibraryManifest,
                    true);
            catalog.SetPrefetchManifestsDictionaryAndImages(carver);
        }

        public void MarkSkipPrefetchManifests(IStreamingManifest totalPrefetchManifest)
        {
            logger.DebugFormat("Creating SkipSuture for {0} manifests.", catalog.PrefetchManifests.Count);
            // The dictionary and image list are replaced by the result of SutureAndBoost.
            catalog.SetPrefetchManifestsDictionaryAndImages(T.Self.SutureAndBoost(catalog.PrefetchManifests, totalPrefetchManifest));
        }

        private IStreamingManifest SieveLiveAppLayerManifest(IImageIngredients layerImageIngredients)
        {
            var appLayerSievePredicate = CreateAppLayerSievePredicate(layerImageIngredients);

            // Keeps only the layer manifest entries that pass the DownloadLayer sieve for the
            // container policy.
            return T.Self.PruneFromManifestStreaming(layerImageIngredients.Manifest, appLayerSievePredicate.IsFileInSieve);
        }

        private ISievePredicate CreateAppLayerSievePredicate(IImageIngredients layerImageIngrediants)
        {
            return T.Self.CreateSievePredicate(layerImageIngrediants.MacroExpander, MachineSieveType.DownloadLayer, container.Policy);
        }

        /// <summary>
        /// Same as gathering for a download, except that no driver library manifest is loaded.
        /// </summary>
        private void GatherIngredientsForLiveAppDelivery()
        {
            logger.VerboseFormat("GatherIngredientsForLiveAppDelivery");
            progressTracker.SetInitializingStep(CalculatingSteps.DownloadBaseImage.GatherIngredients);

            localIngredients = T.Self.CreateLocalIngredients();
            catalog.SetCvdMacroExpander(localIngredients.MacroExpander);
            catalog.SetImageIngredients(T.Self.GetBaseImageIngredientsForDownloadImage(localIngredients));
            futureMachineSid = localIngredients.Inventory.GetSid();
            T.Self.CreateFutureSystem(catalog.ImageIngredients.NewImage.MacroExpander, futureMachineSid);
        }

        /// <summary>
        /// Only the fields are cleared; whatever these manifests set in the catalog stays there.
        /// </summary>
        public void FreeManifests()
        {
            imageSievedManifest = null;
            localIngredients = null;
        }
    }
}
