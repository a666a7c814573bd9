/*
 * Declares a catalog that holds the manifests, hard link steward and bouncer, macro expander,
 * ingredients, image molder and prefetch data for an operation. It adds lookups by image and
 * methods to free manifests and clear previous state. Most slots pair a SetX method with a
 * read-only X property, so writes through this interface go only through the setters.
 */
using System.Collections.Generic;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public interface IManifestCatalog
    {
        void SetDeltaManifest(IStreamingManifest delta);
        IStreamingManifest DeltaManifest { get; }

        /// <summary>
        /// This slot uses IManifest rather than IStreamingManifest, unlike most neighbouring slots.
        /// </summary>
        void SetStreamingManifest(IManifest manifest);
        IManifest StreamingManifest { get; }

        void SetPrefetchManifest(IStreamingManifest manifest);
        IStreamingManifest PrefetchManifest { get; }

        void SetNewLocalManifest(IStreamingManifest manifest);
        IStreamingManifest NewLocalManifest { get; }
        
        void SetOldLocalManifest(IStreamingManifest manifest);
        IStreamingManifest OldMachineManifest { get; }

        void SetNextServerManifest(IStreamingManifest manifest);
        IStreamingManifest NextServerManifest { get; }

        void SetUploadManifest(IStreamingManifest manifest);
        IStreamingManifest UploadManifest { get; }

        void SetUnfilteredDeletionManifest(IStreamingManifest manifest);
        IStreamingManifest UnfilteredDeletionManifest { get; }

        void SetDriverLibraryManifest(IManifest manifest);
        IStreamingManifest DriverLibraryManifest { get; }
        
        void SetDeltaHardLinkSteward(IHardLinkSteward steward);
        IHardLinkSteward DeltaHardLinkSteward { get; }

        void SetDeltaHardLinkBouncer(IHardLinkBouncer bouncer);
        IHardLinkBouncer DeltaHardLinkBouncer { get; }

        void SetCvdMacroExpander(IMacroExpander expander);
        IMacroExpander CvdMacroExpander { get; }

        void SetImageIngredients(IBaseImageIngredients ingredients);
        IBaseImageIngredients ImageIngredients { get; }

        /// <summary>
        /// RestoreIngredients holds Tee.IImageIngredients, a different type from the
        /// IBaseImageIngredients held by ImageIngredients.
        /// </summary>
        void SetRestoreIngredients(Tee.IImageIngredients ingredients);
        Tee.IImageIngredients RestoreIngredients { get; }

        /// <summary>
        /// GetImageManifest looks up by ImageIdentifier, while GetPrefetchManifest below looks up
        /// by ImageInfo.
        /// </summary>
        IStreamingManifest GetImageManifest(ImageIdentifier imageId);

        void SetPrefetchImages(List<ImageInfo> images);
        List<ImageInfo> PrefetchImages { get; }

        /// <summary>
        /// The prefetch dictionary is keyed by ImageInfo, so lookups depend on how that type
        /// defines equality and hash codes.
        /// </summary>
        void SetPrefetchManifestsDictionary(Dictionary<ImageInfo, IStreamingManifest> manifestsDictionary);
        Dictionary<ImageInfo, IStreamingManifest> PrefetchManifests { get; }
        IStreamingManifest GetPrefetchManifest(ImageInfo info);
        /// <summary>
        /// These overloads set the dictionary and the images together. One takes a dictionary; the
        /// other takes an IDownloadCarver, whose two properties match PrefetchManifests and
        /// PrefetchImages here by type.
        /// </summary>
        void SetPrefetchManifestsDictionaryAndImages(Dictionary<ImageInfo, IStreamingManifest> manifestsDictionary);
        void SetPrefetchManifestsDictionaryAndImages(IDownloadCarver carver);

        /// <summary>
        /// Takes the upload manifest first and the next-server manifest second. Both are
        /// IStreamingManifest, so swapped arguments still compile.
        /// </summary>
        void InjectLoadedManifestsForPersistentVss(IStreamingManifest uploadManifest, IStreamingManifest nextServerManifest);

        void SetImageMolder(IImageMolder imageMolder);
        IImageMolder ImageMolder { get; }

        void FreeManifests();
        void FreeStreamingManifest();
        void ClearPreviousState();
    }
}
