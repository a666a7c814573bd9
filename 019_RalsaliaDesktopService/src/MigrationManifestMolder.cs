/*
 * Computes what a migration needs to download and lays the results out in the shared manifest
 * catalog. Mold runs a fixed sequence: it creates a fresh progress tracker and publishes its token
 * to the marquee, molds the local manifest, clears leftover catalog state, gathers the image
 * ingredients, derives the hard-link map, and finally builds the image molder and the delta,
 * prefetch and per-image prefetch manifests. Each step reads what earlier ones stored in the
 * catalog: hard links and manifests both need catalog.ImageIngredients, and the per-image split
 * needs the driver library manifest and image molder. The private steps assume Mold has already
 * created the progress tracker.
 */
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using static Ralsalia.Common.Manifest.ManifestOperations;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// This class determines which data is required for a migration operation.
    /// After these files are determined, they must be downloaded and then copied to agreed locations in the system.
    /// </summary>
    public class MigrationManifestMolder : IMigrationManifestMolder
    {
        #region members

        private static ILogger logger = LogFactory.GetLogger(
            typeof (MigrationManifestMolder));

        private IManifestCatalog catalog;
        private IContainer container;
        private ILocalManifestMolder localManifestMolder;
        /// <summary>
        /// Created anew on every Mold call and null before the first, so MoldLocalManifest and the
        /// step updates depend on InitializeStateAndProgressToken having run.
        /// </summary>
        private ProgressTracker progressTracker;
        #endregion

        #region ctor
        public MigrationManifestMolder()
        {
            localManifestMolder = T.Self.GetLocalManifestMolder();
            catalog = T.Self.GetManifestCatalog();
            container = T.Self.GetContainer();
        }
        #endregion

        #region public interface

        /// <summary>
        /// Encapsulates the steps required to determine the operation to be performed
        /// </summary>
        public void Mold()
        {
            InitializeStateAndProgressToken(DesktopState.Migration_Initializing);
            // Runs before ClearPreviousState, which frees only the catalog's streaming manifest
            // and restore ingredients, so the local molder's result survives and is later read as
            // LocalManifest.
            MoldLocalManifest();
            
            // Switches the tracker to the calculating phase with the migration total; each
            // SetInitializingStep below marks the running step, ending on the total.
            progressTracker.SetCalculatingState(CalculatingSteps.Migration.Total);
            catalog.ClearPreviousState();

            progressTracker.SetInitializingStep(CalculatingSteps.Migration.GatherIngredients);
            GatherIngredientsForMigration();

            progressTracker.SetInitializingStep(CalculatingSteps.Migration.HardLinks);
            CalculateHardLinksForMigration();

            progressTracker.SetInitializingStep(CalculatingSteps.Migration.PrefetchManifest);
            CalculateManifestsForMigration();

            // Logged once every catalog entry for this migration has been set.
            T.Self.LogManifestCatalogAndMolder(catalog, localManifestMolder, "Migration");
            progressTracker.SetInitializingStep(CalculatingSteps.Migration.Total);
        }
        #endregion

        #region private methods

        private void MoldLocalManifest()
        {
            T.Self.GetLocalManifestMolder().Mold(progressTracker.progressToken);
        }

        private void InitializeStateAndProgressToken(DesktopState state)
        {
            progressTracker = new ProgressTracker();
            T.Self.GetMarquee().Update(state, progressTracker.progressToken);
        }

        #region Migration_PreMold
        private void GatherIngredientsForMigration()
        {
            logger.VerboseFormat("GatherIngredientsForMigration");
            // First we collect all the ingredients for the migration
            IImageIngredients localIngredients = T.Self.CreateLocalIngredients();
            // Only the macro expander of the local ingredients is kept, as the catalog's CVD
            // expander.
            catalog.SetCvdMacroExpander(localIngredients.MacroExpander);

            catalog.SetImageIngredients(T.Self.GetBaseImageIngredientsForMigration());

            // Create a future system based on the new image's macro expander and SID
            var sid = catalog.ImageIngredients.NewImage.Inventory.GetSid();
            // The future system is built from the new image's expander and the SID from its
            // inventory, not from the local ingredients gathered above.
            T.Self.CreateFutureSystem(catalog.ImageIngredients.NewImage.MacroExpander, sid);

            catalog.SetDriverLibraryManifest(T.Self.GetDriverLibraryManifest());
        }

        private void CalculateManifestsForMigration()
        {
            // The molder receives the base ingredients' images and layers plus the container
            // policy; Mold must run on it before NewCvdManifest and UnfilteredDeletionManifest are
            // read.
            catalog.SetImageMolder(T.Self.CreateImageMolder(catalog.ImageIngredients.NewImage, catalog.ImageIngredients.PreviousImage,
                                                                  catalog.ImageIngredients.PreviousLayers, catalog.ImageIngredients.NewImage,
                                                                  catalog.ImageIngredients.NewLayers, catalog.ImageIngredients.ChangeSetImage,
                                                                  catalog.ImageIngredients.ChangeSetLayers, container.Policy));
            catalog.ImageMolder.Mold();

            // The new local manifest is the molder's CVD manifest with the driver library
            // injected, with the current local manifest also passed in.
            catalog.SetNewLocalManifest(T.Self.InjectDriverLibraryToManifest(catalog.ImageMolder.NewCvdManifest, catalog.DriverLibraryManifest, localManifestMolder.LocalManifest));

            catalog.SetUnfilteredDeletionManifest(catalog.ImageMolder.UnfilteredDeletionManifest);

            // For migration the delta is the whole new local manifest; the old local manifest is
            // still recorded separately.
            catalog.SetDeltaManifest(catalog.NewLocalManifest);
            catalog.SetOldLocalManifest(localManifestMolder.LocalManifest);
            // The prefetch manifest is the delta with the nodes selected by
            // ManifestHelper.NotDownloadNode pruned out.
            catalog.SetPrefetchManifest(T.Self.PruneFromManifestStreaming(catalog.DeltaManifest, ManifestHelper.NotDownloadNode));
            // The prefetch manifest is ready at this point.
            // It is now split per image and marked for skipping where possible.

            ExportMigrationPrefetchManifest();
        }
        
        private void ExportMigrationPrefetchManifest()
        {
            // Splitting must come first: MarkSkipPrefetchManifests reads
            // catalog.PrefetchManifests, which the split sets for this run.
            SplitImageDownloadManifest(catalog.PrefetchManifest);
            MarkSkipPrefetchManifests(catalog.PrefetchManifest);
        }

        /// <summary>
        /// Splits the total image download manifest into per-image prefetch manifests.
        /// </summary>
        public void SplitImageDownloadManifest(IStreamingManifest totalImageDownload)
        {
            // The carver splits the total download by image using the ingredients, molder and
            // driver library manifest; its dictionary and image list are both stored in the
            // catalog.
            IDownloadCarver downloadCarver = T.Self.CreateDownloadCarverWithImages(totalImageDownload, catalog.ImageIngredients, catalog.ImageMolder, catalog.DriverLibraryManifest, false);
            catalog.SetPrefetchManifestsDictionaryAndImages(downloadCarver);
        }

        public void MarkSkipPrefetchManifests(IStreamingManifest totalPrefetchManifest)
        {
            // Reads Count on the dictionary the split stored, so calling this first on a fresh
            // catalog hits a null dictionary.
            logger.DebugFormat("Creating SkipSuture for {0} manifests.", catalog.PrefetchManifests.Count);
            // The sutured dictionary replaces the split one, and the image list is rebuilt from
            // its keys and re-sorted.
            catalog.SetPrefetchManifestsDictionaryAndImages(T.Self.SutureAndBoost(catalog.PrefetchManifests, totalPrefetchManifest));
        }

        private void CalculateHardLinksForMigration()
        {
            // One hard-link map covers all image ingredients, and the steward and bouncer are both
            // created from that same map instance.
            HardLinkVolumeMap hardLinkVolumeMap = T.Self.CalculateTotalImageHardLinkMap(catalog.ImageIngredients, true);
            catalog.SetDeltaHardLinkSteward(T.Self.CreateHardLinkSteward(hardLinkVolumeMap));
            catalog.SetDeltaHardLinkBouncer(T.Self.CreateHardLinkBouncer(hardLinkVolumeMap));
            T.Self.LogHardLinkMap(hardLinkVolumeMap, "Migration_HardLinks");
        }

        #endregion

        #endregion
    }
}
