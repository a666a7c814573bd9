/*
 * Builds the manifests for three flows, restore, user-data restore and rebase, and stores them in
 * the shared manifest catalog. Each public Mold entry point starts a new progress tracker and
 * marquee state, then molds the local manifest and gathers ingredients. It then runs sieving,
 * delta, hard-link, new-local and prefetch steps in a fixed order. These steps pass intermediate
 * manifests to each other through instance fields and the catalog, so a later step reads what an
 * earlier one stored. FreeManifests drops those intermediate fields. GatherStreamingIngredients
 * separately loads a certificate bundle into the catalog.
 */
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using static Ralsalia.Common.Manifest.ManifestOperations;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using PathUtils = Ralsalia.Common.PathUtils;
using T = Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public partial class RestoreManifestMolder : IRestoreManifestMolder
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(RestoreManifestMolder));

        private ILocalManifestMolder localManifestMolder;
        private IContainer container;
        private IManifestCatalog catalog;

        /// <summary>
        /// Local manifest after volume and restore sieving. CalculateSievedManifestsForRestore sets
        /// it; delta, driver-library injection and AddLocalResidue read it.
        /// </summary>
        private IStreamingManifest localSievedManifest;
        /// <summary>
        /// Server manifest after sieving. In restore, AddDriverLibraryToServerManifest replaces it
        /// before the delta, so the driver library takes part in the delta and the new local
        /// manifest.
        /// </summary>
        private IStreamingManifest serverSievedManifest;
        /// <summary>
        /// Rebase only: the part of the total rebase prefetch that lies outside
        /// serverSievedManifest. SplitImageDownloadManifest splits it per image.
        /// </summary>
        private IStreamingManifest prefetchBiManifest;
        /// <summary>
        /// Built by the hard-link step and passed into SelectPrefetch, so every flow calculates
        /// hard links before it selects prefetch.
        /// </summary>
        private IHardLinkSteward allGroupsHardLinkSteward;
        private IStreamingManifest totalRebasePrefetchManifest;
        /// <summary>
        /// Stays null unless streamingPrioritiesEnabled is set. While it is null, MarkStreamingNode
        /// leaves node priorities untouched.
        /// </summary>
        private Ralsalia.Desktop.Service.IStreamingConductor streamingConductor;

        /// <summary>
        /// Taken from the restore inventory for restore and rebase, and from T.Self.GetMachineSid
        /// for user-data restore.
        /// </summary>
        private System.Security.Principal.SecurityIdentifier futureMachineSid;
        /// <summary>
        /// Replaced at the start of every Mold entry point. MoldLocalManifest reads its token, so
        /// InitializeStateAndProgressToken must run first.
        /// </summary>
        private ProgressTracker progressTracker;

        /// <summary>
        /// Molder, container and catalog are fetched once here and reused by every flow on this
        /// instance.
        /// </summary>
        public RestoreManifestMolder()
        {
            localManifestMolder = T.Self.GetLocalManifestMolder();
            container = T.Self.GetContainer();
            catalog = T.Self.GetManifestCatalog();
        }

        /// <summary>
        /// Restore order: local manifest, ingredients, then manifest calculation. Setting the
        /// initializing step to Total at the end marks the calculation as finished.
        /// </summary>
        public void MoldRestoreManifests()
        {
            InitializeStateAndProgressToken(DesktopState.Restore_Initializing);
            MoldLocalManifest();
            progressTracker.SetCalculatingState(CalculatingSteps.Restore.Total);
            progressTracker.SetInitializingStep(CalculatingSteps.Restore.GatherIngredients);
            GatherIngredientsForRestore();
            CalculateManifestsForRestore();
            progressTracker.SetInitializingStep(CalculatingSteps.Restore.Total);
            T.Self.LogManifestCatalogAndMolder(catalog, localManifestMolder, "Restore");
        }

        /// <summary>
        /// Unlike restore, this flow gathers its own ingredients, exports the prefetch manifests
        /// here rather than inside the calculation, and logs the catalog before reaching Total.
        /// </summary>
        public void MoldRestoreUserDataManifests()
        {
            InitializeStateAndProgressToken(DesktopState.RestoreUserData_Initializing);
            MoldLocalManifest();
            progressTracker.SetCalculatingState(CalculatingSteps.RestoreUserData.Total);
            progressTracker.SetInitializingStep(CalculatingSteps.RestoreUserData.GatherIngredients);
            GatherIngredientsForRestoreUserData();
            progressTracker.SetInitializingStep(CalculatingSteps.RestoreUserData.CalculateManifests);
            CalculateManifestsForRestoreUserData();
            ExportRestorePrefetchManifest();
            T.Self.LogManifestCatalogAndMolder(catalog, localManifestMolder, "RestoreUserData");
            progressTracker.SetInitializingStep(CalculatingSteps.RestoreUserData.Total);
        }

        /// <summary>
        /// Rebase sieves as soon as ingredients are in, because CalculateManifestsForRebase reads
        /// both sieved manifests from its first step on.
        /// </summary>
        public void MoldRebaseManifests()
        {
            InitializeStateAndProgressToken(DesktopState.Rebase_Initializing);
            MoldLocalManifest();
            progressTracker.SetCalculatingState(CalculatingSteps.Rebase.Total);
            progressTracker.SetInitializingStep(CalculatingSteps.Rebase.GatherIngredients);
            GatherIngredientsForRebase();
            progressTracker.SetInitializingStep(CalculatingSteps.Rebase.Sieve);
            CalculateSievedManifestsForRestore();
            CalculateManifestsForRebase();
            T.Self.LogManifestCatalogAndMolder(catalog, localManifestMolder, "Rebase");
            progressTracker.SetInitializingStep(CalculatingSteps.Rebase.Total);
        }

        public void GatherStreamingIngredients()
        {
            CertificateBundle certificateBundle;
            var certificateBundlePath = T.Self.GetPathLore().GetPath(SpecialPath.CertificateBundlePath);

            try
            {
                // Any exception while reading the bundle falls back to an empty bundle, so this
                // step never stops on a bad or missing file.
                certificateBundle = T.Self.XmlDeserializeObject<CertificateBundle>(certificateBundlePath);
            }
            catch (System.Exception ex)
            {
                certificateBundle = CertificateBundle.CreateEmptyBundle();
                logger.WarnFormat("Couldn't deserialize CertificateBundle reverting to empty bundle (path={0}) {1}", certificateBundlePath, ex.Message);
            }

            // Replaces the catalog's restore ingredients with ones that carry only the certificate
            // map; the other six arguments are null.
            catalog.SetRestoreIngredients(new ImageIngredients(null, null, null, null, null, null, T.Self.CreateCertificateBundleMap(certificateBundle)));
            T.Self.ImportCertificatesToTrusted(certificateBundle.Certificates);
        }

        private void MoldLocalManifest()
        {
            T.Self.GetLocalManifestMolder().Mold(progressTracker.progressToken);
        }

        private void InitializeStateAndProgressToken(DesktopState state)
        {
            // A new tracker, and so a new progress token, is created before the marquee gets it,
            // so each flow reports progress on its own token.
            progressTracker = new ProgressTracker();
            T.Self.GetMarquee().Update(state, progressTracker.progressToken);
        }

        private ImageInfo CvdImageInfo()
        {
            // The server CVD is identified as image ID 0 at the server's machine version. Restore
            // and rebase both use this identifier to key the CVD's prefetch manifest.
            var cvdImageIdentifier = new ImageIdentifier()
            {
                ID = 0,
                Version = container.ServerCvd.MachineVersion
            };

            return new ImageInfo(cvdImageIdentifier, ImageType.Machine);
        }

        private HardLinkVolumeMap SieveCvdHardLinkMapForRestore()
        {
            HardLinkVolumeMap inMap = catalog.RestoreIngredients.HardLinkMap;
            IMacroExpander macroExpander = catalog.RestoreIngredients.MacroExpander;
            // The hard-link map is sieved with the same server sieve type that sieves the server
            // manifest, so links and files agree on what is kept.
            return T.Self.SieveHardLinks(inMap, macroExpander, ServerMachineSieveTypeForRestore());
        }

        private void CalculateHardLinksForRestore()
        {
            var sievedFileGroupMap = SieveCvdHardLinkMapForRestore();
            allGroupsHardLinkSteward = T.Self.CreateHardLinkSteward(sievedFileGroupMap);
            T.Self.CalculateHardLinkDelta(sievedFileGroupMap, "Restore");
        }

        private void CalculatePrefetchManifestForRestore()
        {
            progressTracker.SetInitializingStep(CalculatingSteps.Restore.SelectPrefetch);
            // Nodes that NotDownloadNode matches are pruned first, so prefetch is chosen only
            // among nodes that need downloading.
            var goalWithoutLocalOnDemands = T.Self.PruneFromManifestStreaming(catalog.DeltaManifest, new NodeTestPredicate(ManifestHelper.NotDownloadNode));
            SelectPrefetch(goalWithoutLocalOnDemands);
            progressTracker.SetInitializingStep(CalculatingSteps.Restore.PruneManifest);
        }

        private void CalculateNewLocalManifestForRestore()
        {
            // The new local manifest is the sieved server content plus the local residue left
            // outside the sieve.
            catalog.SetNewLocalManifest(AddLocalResidue(serverSievedManifest));
        }

        private void AddDriverLibraryToServerManifest()
        {
            // Must run after sieving and before the delta, because it replaces
            // serverSievedManifest and uses localSievedManifest.
            serverSievedManifest = T.Self.InjectDriverLibraryToManifest(serverSievedManifest, catalog.DriverLibraryManifest, localSievedManifest);
        }

        private void CalculateManifestsForRestore()
        {
            progressTracker.SetInitializingStep(CalculatingSteps.Restore.CalcSievedManifest);
            CalculateSievedManifestsForRestore();
            AddDriverLibraryToServerManifest();

            progressTracker.SetInitializingStep(CalculatingSteps.Restore.Delta);
            CalculateDeltaForRestore();

            progressTracker.SetInitializingStep(CalculatingSteps.Restore.HardLinks);
            CalculateHardLinksForRestore();

            progressTracker.SetInitializingStep(CalculatingSteps.Restore.CalcNewLocal);
            CalculateNewLocalManifestForRestore();

            CalculatePrefetchManifestForRestore();
            ExportRestorePrefetchManifest();
            // The old local manifest is set to the server restore manifest only after everything
            // above has read the catalog.
            catalog.SetOldLocalManifest(catalog.RestoreIngredients.Manifest);
        }

        /// <summary>
        /// The local manifest and the server CVD are each cut down to what the restore sieves
        /// take, the local side to the volumes the CVD holds.
        /// </summary>
        private void CalculateSievedManifestsForRestore()
        {
            // Local nodes on volumes that the restore manifest does not cover are pruned before
            // the local sieve. The server side instead uses the sieve type from
            // ServerMachineSieveTypeForRestore.
            IVolumeSievePredicate relevantVolumes = CreateRelevantVolumesPredicate();
            IStreamingManifest localOnRelevantVolumes = T.Self.PruneFromManifestStreaming(localManifestMolder.LocalManifest,
                new NodeTestPredicate(relevantVolumes.IsIrrelevant));
            localSievedManifest = T.Self.PruneFromManifestStreaming(localOnRelevantVolumes,
                new NodeTestPredicate(CreateRestoreLocalSievePredicate().IsFileNotInSieve));
            serverSievedManifest = T.Self.PruneFromManifestStreaming(catalog.RestoreIngredients.Manifest,
                new NodeTestPredicate(CreateRestoreServerSievePredicate().IsFileNotInSieve));
        }

        /// <summary>
        /// What turns the sieved local content into the sieved server content; the server's nodes
        /// that always override are copied in even where they match.
        /// </summary>
        private void CalculateDeltaForRestore()
        {
            // The plain delta is stored first because ConditionalCopyNodes reads it back from
            // catalog.DeltaManifest. The copy result then replaces it.
            catalog.SetDeltaManifest(T.Self.DeltaManifest(serverSievedManifest, localSievedManifest));
            ISievePredicate alwaysOverride = CreateAlwaysOverridePredicate(catalog.CvdMacroExpander);
            catalog.SetDeltaManifest(T.Self.ConditionalCopyNodes(catalog.DeltaManifest, serverSievedManifest,
                new NodeTestPredicate(alwaysOverride.IsFileInSieve)));
        }

        /// <summary>
        /// What turns the sieved local content into the new local manifest; where the server CVD
        /// and the images both bring a node, the CVD's wins.
        /// </summary>
        private void CalculateDeltaForRebase()
        {
            // Reads catalog.NewLocalManifest, which CalculateNewCvdManifestForRebase must have
            // set, and runs before the local residue is added, so the residue stays out of the
            // delta.
            catalog.SetDeltaManifest(T.Self.DeltaManifest(catalog.NewLocalManifest, localSievedManifest));
            catalog.SetDeltaManifest(T.Self.ConditionalCopyNodes(catalog.DeltaManifest, serverSievedManifest,
                new NodeTestPredicate(HighestWinsPredicate().IsFileInSieve)));
        }

        /// <summary>
        /// The part of the rebase download that comes from the server CVD is split into prefetch
        /// and streaming like a restore's.
        /// </summary>
        private void MoldCvdManifestsForRebase(IStreamingManifest totalPrefetchManifest, IStreamingManifest cvdManifest)
        {
            // ExtractSubset keeps only the prefetch nodes that also appear in cvdManifest.
            SelectPrefetch(ExtractSubset(totalPrefetchManifest, cvdManifest));
        }

        /// <summary>
        /// Follows the restore steps except driver-library injection. The caller does the export
        /// and only the prefetch step reports progress here.
        /// </summary>
        private void CalculateManifestsForRestoreUserData()
        {
            CalculateSievedManifestsForRestore();
            CalculateDeltaForRestore();
            CalculateHardLinksForRestore();
            CalculateNewLocalManifestForRestore();

            progressTracker.SetInitializingStep(CalculatingSteps.RestoreUserData.SelectPrefetch);
            SelectPrefetch(T.Self.PruneFromManifestStreaming(catalog.DeltaManifest, new NodeTestPredicate(ManifestHelper.NotDownloadNode)));
            catalog.SetOldLocalManifest(catalog.RestoreIngredients.Manifest);
        }

        private ISievePredicate CreateAlwaysOverridePredicate(IMacroExpander macroExpander)
        {
            // Always-override uses its own sieve type with the given expander;
            // CalculateDeltaForRestore passes the CVD expander.
            return T.Self.CreateSievePredicate(macroExpander, MachineSieveType.AlwaysOverride, container.Policy);
        }

        private IVolumeSievePredicate CreateRelevantVolumesPredicate()
        {
            return T.Self.CreateVolumeSievePredicate(catalog.RestoreIngredients.Manifest);
        }

        /// <summary>
        /// The local sieve gets a new expander from T.Self.CreateMacroExpander instead of the
        /// CVD's, so macros resolve for the local side.
        /// </summary>
        private ISievePredicate CreateRestoreLocalSievePredicate()
        {
            IMacroExpander expander = T.Self.CreateMacroExpander();
            return T.Self.CreateSievePredicate(expander, LocalMachineSieveTypeForRestore(), container.Policy);
        }

        private ISievePredicate CreateRestoreServerSievePredicate()
        {
            return T.Self.CreateSievePredicate(catalog.RestoreIngredients.MacroExpander, ServerMachineSieveTypeForRestore(), container.Policy);
        }

        private void CalculateHardLinksForRebase()
        {
            HardLinkVolumeMap inMap = catalog.RestoreIngredients.HardLinkMap;
            IMacroExpander macroExpander = catalog.RestoreIngredients.MacroExpander;

            // CVD links are sieved like a restore's. Image links come from the total image map,
            // and AddDisjointHardLinks combines the two sets using the change-set image.
            var futureCvdHardLinkMap = T.Self.SieveHardLinks(inMap, macroExpander, ServerMachineSieveTypeForRestore());
            HardLinkVolumeMap futureBiHardLinkMap = T.Self.CalculateTotalImageHardLinkMap(catalog.ImageIngredients, false);

            var sievedFileGroupMap = T.Self.AddDisjointHardLinks(futureBiHardLinkMap, futureCvdHardLinkMap, catalog.ImageIngredients.ChangeSetImage);
            // The steward must exist before FutureHardLinkMapForRebase, which may feed it the new
            // local manifest.
            allGroupsHardLinkSteward = T.Self.CreateHardLinkSteward(sievedFileGroupMap);

            HardLinkVolumeMap actualMap = FutureHardLinkMapForRebase(sievedFileGroupMap);
            T.Self.CalculateHardLinkDelta(actualMap, "Rebase");

            T.Self.LogHardLinkMap(futureCvdHardLinkMap, "Rebase_HardLinks_CVD");
            T.Self.LogHardLinkMap(futureBiHardLinkMap, "Rebase_HardLinks_Image");
        }

        private MachineSieveType ServerMachineSieveTypeForRestore()
        {
            // System-only is checked first, so when both conditions hold the result is
            // SystemOnlyRestoreServer, not RestoreUserData.
            if (ContainerLore.SystemOnlyRestoreNeeded(container))
                return MachineSieveType.SystemOnlyRestoreServer;

            if (ContainerLore.NeedRestoreUserData(container))
                return MachineSieveType.RestoreUserData;

            return MachineSieveType.RestoreServer;
        }

        private MachineSieveType LocalMachineSieveTypeForRestore()
        {
            if (ContainerLore.SystemOnlyRestoreNeeded(container))
                return MachineSieveType.SystemOnlyRestoreLocal;

            return MachineSieveType.RestoreLocal;
        }

        private HardLinkVolumeMap FutureHardLinkMapForRebase(HardLinkVolumeMap sievedServerAndImageMap)
        {
            // With no previous image manifest the merged map is used as is. Otherwise the steward
            // processes the new local manifest and its resulting map is used.
            if (catalog.ImageIngredients.PreviousImage.Manifest == null)
            {
                return sievedServerAndImageMap;
            }

            allGroupsHardLinkSteward.ProcessManifest(catalog.NewLocalManifest);
            return allGroupsHardLinkSteward.GetHardLinkVolumeMap();
        }

        private void CalculateDownloadManifestsForRebase()
        {
            // Total rebase prefetch is the delta without nodes that NotDownloadNode matches. The
            // image part is then whatever lies outside serverSievedManifest.
            totalRebasePrefetchManifest = T.Self.PruneFromManifestStreaming(catalog.DeltaManifest, new NodeTestPredicate(ManifestHelper.NotDownloadNode));
            prefetchBiManifest = ExtractComplement(totalRebasePrefetchManifest, serverSievedManifest);
            progressTracker.SetInitializingStep(CalculatingSteps.Rebase.SelectPrefetch);
            MoldCvdManifestsForRebase(totalRebasePrefetchManifest, serverSievedManifest);
        }

        private void CalculateManifestsForRebase()
        {
            progressTracker.SetInitializingStep(CalculatingSteps.Rebase.NewLocal);
            CalculateNewCvdManifestForRebase();

            progressTracker.SetInitializingStep(CalculatingSteps.Rebase.Delta);
            CalculateDeltaForRebase();

            // The residue is added after the delta so that unsieved local content reaches the new
            // local manifest but is not downloaded.
            catalog.SetNewLocalManifest(AddLocalResidue(catalog.NewLocalManifest));
            progressTracker.SetInitializingStep(CalculatingSteps.Rebase.HardLinks);
            CalculateHardLinksForRebase();

            progressTracker.SetInitializingStep(CalculatingSteps.Rebase.ExtractBiManifest);
            CalculateDownloadManifestsForRebase();
            ExportPrefetchImagesForRebase();
            catalog.SetOldLocalManifest(catalog.RestoreIngredients.Manifest);
        }

        private void ExportPrefetchImagesForRebase()
        {
            // The images' prefetch manifests are set first, then the CVD's prefetch manifest is
            // added under CvdImageInfo. Only after that are skip marks made across all of them.
            SplitImageDownloadManifest(prefetchBiManifest);
            ImageInfo cvdImageInfo = CvdImageInfo();
            catalog.PrefetchManifests[cvdImageInfo] = catalog.PrefetchManifest;
            catalog.PrefetchImages.Add(cvdImageInfo);
            MarkSkipPrefetchManifests(totalRebasePrefetchManifest);
        }

        public void SplitImageDownloadManifest(IStreamingManifest totalImageDownload)
        {
            IDownloadCarver downloadCarver = T.Self.CreateDownloadCarverWithImages(totalImageDownload, catalog.ImageIngredients, catalog.ImageMolder, catalog.DriverLibraryManifest, true);
            // The carver's result replaces both the catalog's prefetch dictionary and its image
            // list.
            catalog.SetPrefetchManifestsDictionaryAndImages(downloadCarver);
        }

        public void MarkSkipPrefetchManifests(IStreamingManifest totalPrefetchManifest)
        {
            logger.DebugFormat("Creating SkipSuture for {0} manifests.", catalog.PrefetchManifests.Count);
            // Each prefetch manifest is passed with the total prefetch to SutureAndBoost, and the
            // returned set replaces the dictionary and image list.
            catalog.SetPrefetchManifestsDictionaryAndImages(T.Self.SutureAndBoost(catalog.PrefetchManifests, totalPrefetchManifest));
        }

        private IStreamingManifest AddLocalResidue(IStreamingManifest manifest)
        {
            // Residue is the local content that the sieve removed. CompleteNopEntries fills it
            // against the sieved local manifest before it is summed onto the given manifest.
            IStreamingManifest localResidue = ExtractComplement(localManifestMolder.LocalManifest, localSievedManifest);
            IStreamingManifest completeResidue = T.Self.CompleteNopEntries(localResidue, localSievedManifest);
            return T.Self.SumManifestStreaming(manifest, completeResidue);
        }

        private void CalculateNewCvdManifestForRebase()
        {
            ImageIdentifier id = null;
            HardLinkVolumeMap hardLinkVolumeMap = null;
            // The CVD is handed to the image molder with a null identifier and no hard-link map,
            // together with the restore ingredients' expander, inventory and product-ID map.
            ImageIngredients imageIngredients = new ImageIngredients(id, serverSievedManifest, catalog.RestoreIngredients.MacroExpander, hardLinkVolumeMap,
                                                                     catalog.RestoreIngredients.Inventory, catalog.RestoreIngredients.DllProductIdsMap);
            catalog.SetImageMolder(T.Self.CreateImageMolder(imageIngredients, catalog.ImageIngredients.PreviousImage, catalog.ImageIngredients.PreviousLayers,
                                                             catalog.ImageIngredients.NewImage, catalog.ImageIngredients.NewLayers, catalog.ImageIngredients.ChangeSetImage,
                                                             catalog.ImageIngredients.ChangeSetLayers, container.Policy));
            // Mold must run before NewCvdManifest and UnfilteredDeletionManifest are read below.
            catalog.ImageMolder.Mold();

            catalog.SetNewLocalManifest(T.Self.InjectDriverLibraryToManifest(catalog.ImageMolder.NewCvdManifest, catalog.DriverLibraryManifest,
                                                                             localSievedManifest));
            catalog.SetUnfilteredDeletionManifest(catalog.ImageMolder.UnfilteredDeletionManifest);
        }

        private ISievePredicate HighestWinsPredicate()
        {
            // Uses the RestoreServer sieve type with the CVD expander. Server nodes it accepts
            // overwrite what the rebase delta holds.
            return T.Self.CreateSievePredicate(catalog.CvdMacroExpander, MachineSieveType.RestoreServer, container.Policy);
        }

        private static IStreamingManifest ExtractComplement(IStreamingManifest totalManifest, IStreamingManifest borderManifest)
        {
            ISubsetPredicate predicate = T.Self.CreateSubsetPredicate(borderManifest);
            // Prunes nodes present in borderManifest. Example: total {a,b,c} and border {b} leaves
            // {a,c}.
            return T.Self.PruneFromManifestStreaming(totalManifest, new NodeTestPredicate(predicate.IsInManifest));
        }

        private static IStreamingManifest ExtractSubset(IStreamingManifest totalManifest, IStreamingManifest borderManifest)
        {
            ISubsetPredicate predicate = T.Self.CreateSubsetPredicate(borderManifest);
            // Prunes nodes absent from borderManifest. Example: total {a,b,c} and border {b}
            // leaves {b}.
            return T.Self.PruneFromManifestStreaming(totalManifest, new NodeTestPredicate(predicate.IsNotInManifest));
        }

        private void SelectPrefetch(IStreamingManifest prunedManifest)
        {
            // The hard-link steward goes into selection, so a hard-link step must have set it
            // before this call.
            catalog.SetPrefetchManifest(T.Self.SelectPrefetch(prunedManifest, catalog.CvdMacroExpander, allGroupsHardLinkSteward));

            // The streaming manifest is the prefetch manifest with working-set nodes pruned,
            // leaving file nodes whose content is offline.
            catalog.SetStreamingManifest(T.Self.PruneFromManifest(catalog.PrefetchManifest, new NodeTestPredicate(IsWorkingSetNode)));

            // The conductor is built from the streaming manifest just set, before marking, so that
            // priorities can be assigned during the visit.
            CreateStreamingConductor(catalog.CvdMacroExpander);
            T.Self.VisitManifest(catalog.StreamingManifest, MarkStreamingNode);
            // Signing comes after marking, so it covers the updated operation, content and
            // priority values.
            catalog.StreamingManifest.SignManifest();
        }

        private void GatherIngredientsForRebase()
        {
            GatherIngredientsForRestore();
            progressTracker.SetInitializingStep(CalculatingSteps.Rebase.GetBiIngredients);
            // Base image ingredients are derived from the restore ingredients, so restore
            // gathering must come first.
            catalog.SetImageIngredients(T.Self.GetBaseImageIngredientsForDownloadImage(catalog.RestoreIngredients));
        }

        private void GatherIngredientsForRestore()
        {
            catalog.SetRestoreIngredients(T.Self.CreateRestoreIngredients());
            catalog.SetCvdMacroExpander(catalog.RestoreIngredients.MacroExpander);
            var inventory = catalog.RestoreIngredients.Inventory;
            futureMachineSid = inventory.GetSid();
            T.Self.CreateFutureSystem(catalog.CvdMacroExpander, futureMachineSid);
            catalog.SetDriverLibraryManifest(T.Self.GetDriverLibraryManifest());
        }

        private void GatherIngredientsForRestoreUserData()
        {
            IMacroExpander macroExpander = T.Self.CreateMacroExpander();
            futureMachineSid = T.Self.GetMachineSid();
            catalog.SetRestoreIngredients(T.Self.CreateRestoreIngredients());
            catalog.SetCvdMacroExpander(catalog.RestoreIngredients.MacroExpander);
            // The future system is built with a new expander, while the catalog's CVD expander
            // comes from the restore ingredients.
            T.Self.CreateFutureSystem(macroExpander, futureMachineSid);
            catalog.SetDriverLibraryManifest(T.Self.GetDriverLibraryManifest());
        }

        public static bool IsWorkingSetNode(ManifestNode node)
        {
            // Example: a directory or an online file is working set; a file whose content is
            // offline is not.
            return !IsStreamingNode(node);
        }

        private static bool IsStreamingNode(ManifestNode node)
        {
            return node.Type == EntryType.File && node.IsContentOffline();
        }

        public void MarkStreamingNode(ManifestNode node)
        {
            if (IsNonFileNode(node))
            {
                // Non-file nodes are marked as holding both kinds of content and keep their
                // operation.
                node.Content = ManifestContent.Both;
                return;
            }

            node.Operation = ManifestOperation.Update;
            node.Content = ManifestContent.Offline;

            if (streamingConductor != null)
            {
                // The cast to FileEntry depends on the file-type check above, which returned early
                // for every non-file node.
                node.Priority = streamingConductor.GetFilePriority((FileEntry)node);
            }
        }

        private bool IsNonFileNode(ManifestNode node)
        {
            return (node.Type != EntryType.File);
        }

        private void ExportRestorePrefetchManifest()
        {
            // Restore has a single CVD image, so the carver gets only the prefetch manifest,
            // CvdImageInfo and the driver library. The same prefetch manifest is then used as the
            // total for skip marking.
            IDownloadCarver downloadCarver = T.Self.CreateDownloadCarverNoImages(catalog.PrefetchManifest, CvdImageInfo(), catalog.DriverLibraryManifest);
            catalog.SetPrefetchManifestsDictionaryAndImages(downloadCarver);
            MarkSkipPrefetchManifests(catalog.PrefetchManifest);
        }

        private void CreateStreamingConductor(IMacroExpander macroExpander)
        {
            var streamingPrioritiesEnabled = T.Self.GetConfiguration().GetConfigBool("streamingPrioritiesEnabled");

            if (streamingPrioritiesEnabled)
            {
                streamingConductor = T.Self.CreateStreamingConductor(catalog.StreamingManifest, macroExpander);
            }
        }

        public void FreeManifests()
        {
            // Only the intermediate fields are cleared; the catalog keeps its results, and the
            // next Mold call rebuilds these fields.
            totalRebasePrefetchManifest = null;
            streamingConductor = null;
            prefetchBiManifest = null;
            localSievedManifest = null;
            serverSievedManifest = null;
            allGroupsHardLinkSteward = null;
        }
    }
}
