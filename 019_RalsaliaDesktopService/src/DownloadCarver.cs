/*
 * Divides one total download manifest into per-image prefetch manifests. Each split step takes the
 * current remainder and stores the part covered by one image under that image's ImageInfo in
 * PrefetchManifests. It then passes the rest on, so the order is the base image, then each new
 * layer, then the driver library. The factories run the whole carve at construction and leave
 * PrefetchImages as a copy of the dictionary keys. SplitPrefetchByImage builds both halves of one
 * step from subset and complement pruning, plus conditional copies of hive and sieve nodes taken
 * from the image's manifest.
 */
using System;
using System.Collections.Generic;
using log4net.Core;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using static Ralsalia.Common.Manifest.ManifestOperations;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using ImageIdentifier = Ralsalia.Common.SerializedObjects.ImageIdentifier;
using ImageInfo = Ralsalia.Common.SerializedObjects.ImageInfo;
using ImageType = Ralsalia.Common.SerializedObjects.ImageType;

namespace Ralsalia.Desktop.Service
{
    public class DownloadCarver : IDownloadCarver
    {
        /// <summary>
        /// Keyed by ImageInfo. A split whose key equals an earlier key replaces that earlier entry.
        /// </summary>
        public Dictionary<ImageInfo, IStreamingManifest> PrefetchManifests { get; private set; }        
        public List<ImageInfo> PrefetchImages { get; private set; }
        /// <summary>
        /// Set only on the image path, where SplitImageManifestForBi needs it to fetch sieved
        /// manifests.
        /// </summary>
        IImageMolder imageMolder;
        IStreamingManifest newDriverLibrary;

        /// <summary>
        /// Creates a carver that splits the download by the new image, its layers and the driver library.
        /// </summary>
        public static IDownloadCarver CreateCarverWithImages(IStreamingManifest totalDownload, 
            IBaseImageIngredients ingredients, 
            IImageMolder imageMolder, 
            IStreamingManifest newDriverLibrary, 
            bool sieveBaseImage)
        {
            DownloadCarver carver = new DownloadCarver();
            carver.CarveWithImages(totalDownload, ingredients, imageMolder, newDriverLibrary, sieveBaseImage);
            return carver;
        }

        /// <summary>
        /// Creates a carver that keeps the download for the machine, apart from the driver library.
        /// </summary>
        public static IDownloadCarver CreateCarverNoImages(IStreamingManifest totalDownload, 
            ImageInfo machineInfo, 
            IStreamingManifest newDriverLibrary)
        {
            DownloadCarver carver = new DownloadCarver();
            carver.CarveNoImages(totalDownload, machineInfo, newDriverLibrary);
            return carver;
        }

        private DownloadCarver()
        {
            PrefetchManifests = new Dictionary<ImageInfo, IStreamingManifest>();
        }

        /// <summary>
        /// Each call to SplitImageManifestForBi narrows carvedManifest, so nodes claimed by the
        /// base image are not offered to the layers. The driver library split runs last on what
        /// remains, and the remainder it returns is not stored in PrefetchManifests.
        /// </summary>
        public void CarveWithImages(IStreamingManifest totalImageDownload, IBaseImageIngredients ingredients,
            IImageMolder imageMolder, 
            IStreamingManifest newDriverLibrary,
            bool sieveBaseImage)
        {
            this.imageMolder = imageMolder;
            this.newDriverLibrary = newDriverLibrary;

            IStreamingManifest carvedManifest = totalImageDownload;
            carvedManifest = SplitImageManifestForBi(carvedManifest, ingredients.NewImage, sieveBaseImage);
            // Layers are always sieved, whatever sieveBaseImage says for the base image.
            bool sievePhotoalbumPuzzle = true;
            foreach (IImageIngredients layer in ingredients.NewLayers)
            {
                carvedManifest = SplitImageManifestForBi(carvedManifest, layer, sievePhotoalbumPuzzle);                
            }

            if (newDriverLibrary != null)
            {
                CarveDriverLibraryManifest(carvedManifest);
            }

            // Built after all splits, so it lists every key recorded, including the driver library
            // key when a driver library was given.
            PrefetchImages = new List<ImageInfo>(PrefetchManifests.Keys);            
        }

        /// <summary>
        /// Without a driver library, the whole manifest is stored under machineInfo. With one, the
        /// driver library's share goes under its own key and only the remainder is stored under
        /// machineInfo.
        /// </summary>
        private void CarveNoImages(IStreamingManifest prefetchManifest, ImageInfo machineInfo, IStreamingManifest newDriverLibrary)
        {
            this.newDriverLibrary = newDriverLibrary;
            IStreamingManifest carvedManifest = prefetchManifest;

            if (newDriverLibrary != null)
            {
                carvedManifest = CarveDriverLibraryManifest(prefetchManifest);
            }

            PrefetchManifests[machineInfo] = carvedManifest;                                    
            PrefetchImages = new List<ImageInfo>(PrefetchManifests.Keys);
        }

        IStreamingManifest CarveDriverLibraryManifest(IStreamingManifest remainderManifest)
        {
            ImageInfo driverImageInfo = DriverLibraryImageInfo();
            return SplitImageManifest(remainderManifest, driverImageInfo, null, newDriverLibrary);
        }

        /// <summary>
        /// Uses the invalid identifier with the Drivers type, rooted at the local driver library
        /// path. The type and root are what set this key apart from the image keys.
        /// </summary>
        private static ImageInfo DriverLibraryImageInfo()
        {
            ImageInfo driverImageInfo = new ImageInfo(
                ImageIdentifier.InvalidImageIdentifier,
                ImageType.Drivers)
                {
                    ImageRoot = T.Self.GetPathLore().GetPath(SpecialPath.LocalDriverLibraryPath)
                };
            return driverImageInfo;
        }

        private IStreamingManifest SplitImageManifestForBi(IStreamingManifest prefetchManifest, IImageIngredients ingredients,
            bool sieveBaseImage)
        {
            // When sieving, the manifest comes from the image molder for this identifier.
            // Otherwise the ingredients' own manifest is used as is.
            IStreamingManifest sievedManifest = sieveBaseImage ? imageMolder.GetSievedManifest(ingredients.Identifier) : ingredients.Manifest;

            ImageInfo imageInfo = new ImageInfo(
                ingredients.Identifier,
                ImageType.BI);

            return SplitImageManifest(prefetchManifest, imageInfo, ingredients.MacroExpander, sievedManifest);                                    
        }

        private IStreamingManifest SplitImageManifest(IStreamingManifest prefetchManifest,
            ImageInfo imageInfo,
            IMacroExpander expander, 
            IStreamingManifest sievedManifest)
        {
            IStreamingManifest innerManifestRes;
            IStreamingManifest borderManifestRes;
            // Stays null when no macro expander is given, as for the driver library. In that case
            // only base-image hives are copied beyond the subset.
            ISievePredicate highestWins = null;

            if (expander != null)
            {
                highestWins = T.Self.CreateSievePredicate(expander, MachineSieveType.HighestWins,
                    T.Self.GetContainer().Policy);
            }

            // The first out value becomes this image's stored manifest. The second is returned as
            // the input for the next split.
            T.Self.SplitPrefetchByImage(prefetchManifest, sievedManifest, highestWins,
                out innerManifestRes,
                out borderManifestRes);

            PrefetchManifests[imageInfo] = innerManifestRes;
            return borderManifestRes;
        }      

        /// <summary>
        /// Directory nodes lose their content flags; every other node type is left unchanged.
        /// </summary>
        public static void SetDirsToContentNone(ManifestNode node)
        {
            if (node.Type == EntryType.Directory)
            {
                node.Content = ManifestContent.None;
            }
        }

        /// <summary>
        /// Splits the total manifest by the border manifest of one image.<br/>
        /// The prefetch manifest holds the nodes of the total manifest that are in the border manifest,
        /// together with the base image hives and, when a predicate is given, the nodes in the sieve.<br/>
        /// The remainder manifest holds the nodes of the total manifest that are not in the border manifest.
        /// </summary>
        public static void SplitPrefetchByImage(IStreamingManifest totalManifest, IStreamingManifest borderManifest,
            ISievePredicate highestWinsPredicate,
            out IStreamingManifest prefetchManifest, out IStreamingManifest remainderManifest)
        {
            IHivePredicate hivePredicate = T.Self.CreateHivePredicate();
            // Extracts from the total manifest only the nodes that are in the border manifest.
            IStreamingManifest imagesOfTotal = ExtractSubset(totalManifest, borderManifest);
            // Copies the hives from the border manifest into imagesOfTotal.
            imagesOfTotal = T.Self.ConditionalCopyNodes(imagesOfTotal, borderManifest,
                new NodeTestPredicate(hivePredicate.IsBaseImageHive));
            if (highestWinsPredicate != null)
            {
                imagesOfTotal = T.Self.ConditionalCopyNodes(imagesOfTotal, borderManifest,
                    new NodeTestPredicate(highestWinsPredicate.IsFileInSieve));
            }

            // The remainder below is computed from the untouched totalManifest. Hive and sieve
            // nodes copied into the prefetch side therefore do not change it.
            prefetchManifest = imagesOfTotal;            
            remainderManifest = ExtractComplement(totalManifest, borderManifest);
        }

        /// <summary>
        /// Prunes the nodes for which IsInManifest holds against the border manifest, leaving the
        /// nodes that lie outside it.
        /// </summary>
        static IStreamingManifest ExtractComplement(IStreamingManifest totalManifest, IStreamingManifest borderManifest)
        {
            ISubsetPredicate subsetPredicate = T.Self.CreateSubsetPredicate(borderManifest);
            return T.Self.PruneFromManifest(totalManifest, new NodeTestPredicate(subsetPredicate.IsInManifest));
        }

        /// <summary>
        /// Mirror of ExtractComplement using IsNotInManifest, so only nodes also present in the
        /// border manifest remain.
        /// </summary>
        static IStreamingManifest ExtractSubset(IStreamingManifest totalManifest, IStreamingManifest borderManifest)
        {
            ISubsetPredicate subsetPredicate = T.Self.CreateSubsetPredicate(borderManifest);
            return T.Self.PruneFromManifest(totalManifest, new NodeTestPredicate(subsetPredicate.IsNotInManifest));
        }
    }
}
