using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using System;
using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// This class implements the common query and storage into a manifest cache in a "pessimistic" manner.  That is
    /// if a caller stores something to/looks something up in the cache, any data not in the cache may be
    /// destroyed if it is not relevant to the current operation.
    /// </summary>
    public class ManifestCache : IManifestCache
    {
        /// <summary>
        /// Provides the special paths, such as the manifest cache path.
        /// </summary>
        private IPathLore pathLore = T.Self.GetPathLore();

        /// <summary>
        /// Our win32 file system abstraction, which makes this class easier to test.
        /// </summary>
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();

        /// <summary>
        /// Looks up the image in the cache.
        /// </summary>
        /// <param name="imageInfo">The image info.</param>
        /// <returns>Null on not found, or the fully qualified pathname of the cache entry on success</returns>
        public string Lookup(ImageInfo imageInfo)
        {
            string cachePathName = PathInCache(imageInfo);
            if (win32FileSystem.FileExists(cachePathName))
                return cachePathName;
            else
                return null;
        }
        
        /// <summary>
        /// Stores the manifest as a cache file.
        /// </summary>
        /// <param name="imageInfo">The image info.</param>
        /// <param name="manifestPath">The manifest path.</param>
        /// <returns>The fully qualified pathname of the cache entry.</returns>
        public string Store(ImageInfo imageInfo, string manifestPath)
        {
            // Store moves the file, so manifestPath no longer exists afterwards. The path returned
            // is the same one that Lookup builds.
            string cachePathName = PathInCache(imageInfo);

            // Ensure the cache directory exists.
            win32FileSystem.CreateDirectory(pathLore.GetPath(SpecialPath.ManifestCachePath));

            // Move the manifest into place.
            win32FileSystem.MoveFile(manifestPath, cachePathName);

            return cachePathName;
        }

        /// <summary>
        /// Evicts all other stale, unwanted manifests.
        /// </summary>
        public void Evict()
        {
            // Only manifests referenced by the server or local CVD survive. Every other file in
            // the cache directory is deleted, whatever its name.
            HashSet<string> fileNamesToKeep = FileNamesToKeep();
            foreach (var fileEntry in GetCacheDir())
            {
                // The names are compared exactly and with case, against the names built by
                // FileNameInCache.
                if (!fileNamesToKeep.Contains(fileEntry.cFileName))
                {
                    string fullPath = PathUtils.FullPath(
                        pathLore.GetPath(SpecialPath.ManifestCachePath),
                        fileEntry.cFileName);
                    win32FileSystem.DeletePath(fullPath);
                }
            }
        }

        /// <summary>
        /// Gets the entries of the cache dir, creating it if needed.
        /// </summary>
        /// <returns>The entries of the cache dir.</returns>
        private IEnumerable<Win32Defs.FileSystemEntryInfo> GetCacheDir()
        {
            // The directory is created first so that enumerating it works on a first run, when
            // there is no cache yet.
            win32FileSystem.CreateDirectory(pathLore.GetPath(SpecialPath.ManifestCachePath));
            return T.Self.GetDirectoryEnumerable(pathLore.GetPath(SpecialPath.ManifestCachePath));
        }

        /// <summary>
        /// Collects the cache file names of the images of the server and the local CVD.
        /// </summary>
        /// <returns>The cache file names to keep.</returns>
        private HashSet<string> FileNamesToKeep()
        {
            HashSet<string> fileNamesToKeep = new HashSet<string>();
            IContainer container = T.Self.GetContainer();

            AddCacheFilesForCvdInfo(fileNamesToKeep, container.ServerCvd);
            AddCacheFilesForCvdInfo(fileNamesToKeep, container.LocalCvd);
            
            return fileNamesToKeep;
        }

        private void AddCacheFilesForCvdInfo(HashSet<string> fileNamesToKeep, PvdInfo pvdInfo)
        {
            // Pending and actual identifiers are both kept, so a manifest for an update in
            // progress is not deleted before the switch.
            AddCacheFileName(fileNamesToKeep, pvdInfo.PendingBaseImageIdentifier, ImageType.BI);
            AddCacheFileName(fileNamesToKeep, pvdInfo.ActualBaseImageIdentifier, ImageType.BI);

            AddCacheFileNames(fileNamesToKeep, pvdInfo.PendingLayers, ImageType.BI);
            AddCacheFileNames(fileNamesToKeep, pvdInfo.ActualLayers, ImageType.BI);

            AddCacheFileNames(fileNamesToKeep, GetArchiveIds(pvdInfo), ImageType.Machine);
        }

        private ImageIdentifier[] GetArchiveIds(PvdInfo pvdInfo)
        {
            // A null archive list means there are no archive manifests to keep.
            if (pvdInfo.Archives == null)
                return new ImageIdentifier[0];

            List<ImageIdentifier> ids = new List<ImageIdentifier>();
            foreach (var archive in pvdInfo.Archives)
                ids.Add(ImageIdFromArchiveItem(pvdInfo, archive));

            return ids.ToArray();
        }

        private ImageIdentifier ImageIdFromArchiveItem(PvdInfo pvdInfo, ArchiveItem item)
        {
            // The archive image id pairs the PVD id, cast to int, with the archive item's version.
            return new ImageIdentifier((int)pvdInfo.PvdId.Id, item.imageVersion);
        }

        private void AddCacheFileNames(HashSet<string> target, ImageIdentifier[] identifiers, ImageType imageType)
        {
            if (identifiers == null)
                return;

            foreach (ImageIdentifier id in identifiers)
                AddCacheFileName(target, id, imageType);
        }

        private void AddCacheFileName(HashSet<string> target, ImageIdentifier identifier, ImageType imageType)
        {
            // Invalid or null identifiers are skipped, so empty slots in the CVD info keep no
            // file.
            if (ImageIdentifier.IsInvalidOrNull(identifier))
                return;

            ImageInfo imageInfo = new ImageInfo(identifier, imageType);
            string filename = FileNameInCache(imageInfo);
            target.Add(filename);
        }

        /// <summary>
        /// The name of the file in ImageManifestCache, that is the manifest for the given image
        /// </summary>
        /// <param name="imageInfo">The image info.</param>
        /// <returns>File name</returns>
        private string FileNameInCache(ImageInfo imageInfo)
        {
            // For example, the image path plus ".bin". This is the single place that sets the
            // naming used by Lookup, Store and Evict.
            return imageInfo.AsPath() + ".bin";
        }

        /// <summary>
        /// The fully qualified path to the requested image info, in the ImageManifestCache folder
        /// </summary>
        /// <param name="imageInfo">The image info.</param>
        /// <returns>Path</returns>
        private string PathInCache(ImageInfo imageInfo)
        {
            return PathUtils.FullPath(
                pathLore.GetPath(SpecialPath.ManifestCachePath),
                FileNameInCache(imageInfo));
        }
    }
}
