/*
 * Holds every manifest, hard-link helper, macro expander, ingredient set and image molder produced
 * while a scan or migration is calculated, so later steps can read what earlier steps stored. Each
 * value is written through its own setter and read through a property with a private setter, and
 * two setters also persist their manifest through the persistent VSS solidifier. FreeManifests
 * drops almost everything between runs but rebuilds the restore ingredients around the saved
 * certificate bundle map, while ClearPreviousState drops only the streaming manifest and the
 * restore ingredients. Prefetch state is kept as a dictionary from image to manifest plus a
 * separately sorted list of those images.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Contains all the manifest metadata relevant to the local and image manifests and all supporting data
    /// </summary>
    public class ManifestCatalog : IManifestCatalog
    {
        #region members

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ManifestCatalog));
        /// <summary>
        /// Backing field for PrefetchImages; holds the very list given to SetPrefetchImages,
        /// already sorted, or null before any images are set and after FreeManifests.
        /// </summary>
        private List<ImageInfo> prefetchImages;

        #endregion

        #region ctor

        public ManifestCatalog()
        {
            // Starts with empty restore ingredients so RestoreIngredients is non-null until
            // ClearPreviousState runs, which lets FreeManifests carry the certificate map forward.
            SetRestoreIngredients(new ImageIngredients());
        }

        #endregion

        #region property getters and setters

        //----------------------------------------  Manifests

        public IStreamingManifest DeltaManifest { get; private set; }

        public IStreamingManifest PrefetchManifest { get; private set; }

        public IStreamingManifest NewLocalManifest { get; private set; }

        public IStreamingManifest OldMachineManifest { get; private set; }

        public IStreamingManifest NextServerManifest { get; private set; }

        public IStreamingManifest UploadManifest { get; private set; }

        //Deletion manifest (+data hack) without the filtration done to remove items that the user doesn't intend to backup 
        public IStreamingManifest UnfilteredDeletionManifest { get; private set; }

        public IStreamingManifest DriverLibraryManifest { get; private set; }

        /// <summary>
        /// Typed as the plain manifest interface, unlike the streaming manifests above; it is
        /// dropped by FreeStreamingManifest and ClearPreviousState, not by FreeManifests.
        /// </summary>
        public IManifest StreamingManifest { get; private set; }
        
        //---------------------------------------- HardLink support

        public IHardLinkSteward DeltaHardLinkSteward { get; private set; }

        public IHardLinkBouncer DeltaHardLinkBouncer { get; private set; }

        //---------------------------------------- Cvd support

        public IMacroExpander CvdMacroExpander { get; private set; }

        public IBaseImageIngredients ImageIngredients { get; private set; }

        //---------------------------------------- Backup support

        public IImageIngredients RestoreIngredients { get; private set; }

        //---------------------------------------- image molder

        public IImageMolder ImageMolder { get; private set; }

        //---------------------------------------------- Prefetch

        public List<ImageInfo> PrefetchImages
        {
            get { return prefetchImages; }
        }

        /// <summary>
        /// Maps each prefetch image to its own manifest; null until a setter stores one, and
        /// FreeManifests empties it in place rather than dropping it, so any other holder of the
        /// same dictionary sees it emptied too.
        /// </summary>
        public Dictionary<ImageInfo, IStreamingManifest> PrefetchManifests { get; private set; }

        #endregion

        #region public interface

        /// <summary>
        /// Return a particular prefetch manifest
        /// </summary>
        /// <param name="info">Image to retrieve</param>
        /// <returns>A prefetch manifest for a particular ImageInfo</returns>
        public IStreamingManifest GetPrefetchManifest(ImageInfo info)
        {
            // Indexes the dictionary directly, so an image without an entry raises
            // KeyNotFoundException and a null dictionary raises NullReferenceException.
            return PrefetchManifests[info];
        }
        
        /// <summary>
        /// Retrieve a particular image
        /// </summary>
        /// <param name="imageId">Image to retrieve</param>
        /// <returns>A manifest for a particular ImageIdentifier</returns>
        public IStreamingManifest GetImageManifest(ImageIdentifier imageId)
        {
            // Needs SetImageMolder to have run first; after FreeManifests ImageMolder is null and
            // this call fails.
            return ImageMolder.GetSievedManifest(imageId);
        }

        public void FreeManifests()
        {
            logger.Trace("Freeing all manifests from ManifestCatalog");
            DeltaManifest = null;
            PrefetchManifest = null;
            NewLocalManifest = null;
            OldMachineManifest = null;
            NextServerManifest = null;
            UploadManifest = null;
            UnfilteredDeletionManifest = null;
            DriverLibraryManifest = null;
            DeltaHardLinkSteward = null;
            DeltaHardLinkBouncer = null;
            CvdMacroExpander = null;
            ImageIngredients = null;

            if (RestoreIngredients != null)
            {
                // Everything in the restore ingredients except the certificate bundle map is
                // discarded: a fresh ImageIngredients gets null in its first six slots and the
                // saved map in the last, so certificates survive across runs. If
                // ClearPreviousState already nulled them, they stay null.
                var backupCertificates = RestoreIngredients.CertificateBundleMap; 
                RestoreIngredients = new ImageIngredients(null, null, null, null, null, null, backupCertificates);
            }

            ImageMolder = null;
            prefetchImages = null;
            if (PrefetchManifests != null)
            {
                // Cleared in place, not replaced; the empty dictionary remains, so a later lookup
                // gets KeyNotFoundException rather than a null reference.
                PrefetchManifests.Clear();
            }
        }

        public void FreeStreamingManifest()
        {
            StreamingManifest = null;
        }

        /// <summary>
        /// Release all memory associated with a previous state, before calling any scan functions.
        /// The restore ingredients are cleared as well.
        /// </summary>
        public void ClearPreviousState()
        {
            FreeStreamingManifest();
            // Unlike FreeManifests, this drops the restore ingredients entirely, certificate map
            // included.
            RestoreIngredients = null;
        }

        public void SetDeltaManifest(IStreamingManifest delta)
        {
            DeltaManifest = delta;
        }

        public void SetStreamingManifest(IManifest manifest)
        {
            StreamingManifest = manifest;
        }

        public void SetPrefetchManifest(IStreamingManifest manifest)
        {
            PrefetchManifest = manifest;
        }

        public void SetNewLocalManifest(IStreamingManifest manifest)
        {
            NewLocalManifest = manifest;
        }

        public void SetOldLocalManifest(IStreamingManifest manifest)
        {
            OldMachineManifest = manifest;
        }

        public void SetNextServerManifest(IStreamingManifest manifest)
        {
            NextServerManifest = manifest;
            // Besides storing the manifest, writes it to the current next-server path when the
            // solidifier allows saving; a failed write is logged by the solidifier rather than
            // thrown.
            T.Self.GetPersistentVssSolidifier().SaveManifestIfNeeded(manifest,
                                                 T.Self.GetPathLore().GetPath(SpecialPath.CurrentNextServerManifestPath));
        }

        public void SetUploadManifest(IStreamingManifest manifest)
        {
            UploadManifest = manifest;
            // Same persistence as SetNextServerManifest but to the current upload path; these two
            // files are what the solidifier reloads at construction to resume an upload.
            T.Self.GetPersistentVssSolidifier().SaveManifestIfNeeded(manifest,
                                                 T.Self.GetPathLore().GetPath(SpecialPath.CurrentUploadManifestPath));
        }

        public void SetUnfilteredDeletionManifest(IStreamingManifest manifest)
        {
            UnfilteredDeletionManifest = manifest;
        }

        public void SetDriverLibraryManifest(IManifest manifest)
        {
            DriverLibraryManifest = manifest;
        }
        
        public void SetDeltaHardLinkSteward(IHardLinkSteward steward)
        {
            DeltaHardLinkSteward = steward;
        }

        public void SetDeltaHardLinkBouncer(IHardLinkBouncer bouncer)
        {
            DeltaHardLinkBouncer = bouncer;
        }

        public void SetCvdMacroExpander(IMacroExpander expander)
        {
            CvdMacroExpander = expander;
        }

        public void SetImageIngredients(IBaseImageIngredients ingredients)
        {
            ImageIngredients = ingredients;
        }

        public void SetRestoreIngredients(IImageIngredients ingredients)
        {
            RestoreIngredients = ingredients;
        }

        public void SetImageMolder(IImageMolder imageMolder)
        {
            ImageMolder = imageMolder;
        }

        public void SetPrefetchImages(List<ImageInfo> images)
        {
            // Sorts the caller's list in place by image identifier and then keeps that same list
            // by reference, so the caller sees it reordered; null is stored as is.
            if (images != null)
            {
                // We sort the images so that they are uploaded by revision order unless explicitly chosen by the user
                images.Sort(ImageInfo.CompareImageInfoByImageIdentifier);
            }

            prefetchImages = images;
        }

        public void SetPrefetchManifestsDictionary(Dictionary<ImageInfo, IStreamingManifest> manifestsDictionary)
        {
            PrefetchManifests = manifestsDictionary;
        }

        public void SetPrefetchManifestsDictionaryAndImages(Dictionary<ImageInfo, IStreamingManifest> manifestsDictionary)
        {
            SetPrefetchManifestsDictionary(manifestsDictionary);
            // Builds the image list from the dictionary keys, so both views hold the same images;
            // the new list is then sorted by SetPrefetchImages.
            SetPrefetchImages(new List<ImageInfo>(manifestsDictionary.Keys));
        }

        public void SetPrefetchManifestsDictionaryAndImages(IDownloadCarver carver)
        {
            // Takes both views from the carver; the carver's own image list is sorted in place as
            // it is stored.
            SetPrefetchManifestsDictionary(carver.PrefetchManifests);
            SetPrefetchImages(carver.PrefetchImages);
        }

        /// <summary>
        /// Injects the loaded manifests from a previous upload + service run for persistent VSS support.
        /// </summary>
        /// <param name="uploadManifest">Loaded upload manifest from a previous run or null if not present</param>
        /// <param name="nextServerManifest">Loaded next server manifest from a previous run or null if not present</param>
        public void InjectLoadedManifestsForPersistentVss(IStreamingManifest uploadManifest, IStreamingManifest nextServerManifest)
        {
            // Assigns the properties directly instead of going through SetUploadManifest and
            // SetNextServerManifest, so manifests just read from disk are not written back again.
            UploadManifest = uploadManifest;
            NextServerManifest = nextServerManifest;
        }

        #endregion
    }
}
