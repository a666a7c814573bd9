/*
 * Prepares the manifest catalog to apply only the driver library to this machine, with no image
 * ingredients. Mold reports the SetDriverLibrary state and molds the local manifest, then clears
 * the catalog. It injects the driver library manifest into the current local manifest and diffs
 * the result against the current manifest to get the delta. The pruned delta is then registered as
 * the only prefetch manifest, under a Drivers image info.
 */
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Tee;

using System.Security.Principal;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using static Ralsalia.Common.Manifest.ManifestOperations;
using Ralsalia.Common.Resources;

namespace Ralsalia.Desktop.Service
{
    public class DriverLibraryManifestMolder : IDriverLibraryManifestMolder
    {
        SecurityIdentifier futureMachineSid;
        IManifestCatalog catalog;
        private ILocalManifestMolder localManifestMolder;

        private ProgressTracker progressTracker;

        public DriverLibraryManifestMolder()
        {
            localManifestMolder = T.Self.GetLocalManifestMolder();
            catalog = T.Self.GetManifestCatalog();
        }

        public void Mold()
        {
            InitializeStateAndProgressToken(DesktopState.Initializing | DesktopState.SetDriverLibrary);
            MoldLocalManifest();

            catalog.ClearPreviousState();
            catalog.SetCvdMacroExpander(T.Self.CreateMacroExpander());

            futureMachineSid = T.Self.GetMachineSid();
            T.Self.CreateFutureSystem(catalog.CvdMacroExpander, futureMachineSid);

            catalog.SetDriverLibraryManifest(T.Self.GetDriverLibraryManifest());
            // The new manifest is the current local manifest with the driver library added, so the
            // delta on the next lines reflects what that injection adds.
            catalog.SetNewLocalManifest(T.Self.InjectDriverLibraryToManifest(localManifestMolder.LocalManifest, catalog.DriverLibraryManifest, null));

            catalog.SetDeltaManifest(T.Self.DeltaManifest(catalog.NewLocalManifest, localManifestMolder.LocalManifest));
            // Catalog readers see no image ingredients for this operation.
            catalog.SetImageIngredients(null);
            catalog.SetPrefetchManifest(T.Self.PruneFromManifestStreaming(catalog.DeltaManifest, ManifestHelper.NotDownloadNode));

            // Currently we always have a single prefetch image.
            catalog.SetPrefetchManifestsDictionary(new Dictionary<ImageInfo, IStreamingManifest>());
            catalog.PrefetchManifests[DriverLibraryImageInfo()] = catalog.PrefetchManifest;
            catalog.SetPrefetchImages(new List<ImageInfo>(catalog.PrefetchManifests.Keys));

            T.Self.LogManifestCatalogAndMolder(catalog, localManifestMolder, "DriverLibrary");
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

        private static ImageInfo DriverLibraryImageInfo()
        {
            // There is no real image here, so the identifier is the invalid one and the root is
            // the local driver library path.
            ImageInfo imageInfo = new ImageInfo(ImageIdentifier.InvalidImageIdentifier, ImageType.Drivers);
            imageInfo.ImageRoot = T.Self.GetPathLore().GetPath(SpecialPath.LocalDriverLibraryPath);
            return imageInfo;
        }
    }
}
