/*
 * Helpers for finding and mounting BI images. The image ids are read from a manifest that cvdUtils
 * builds, and each id is resolved to an ImageIdentifier through a BaseImage database row. For
 * mounting, the volume is located, its dedup file system is mounted, a view is narrowed to the BI
 * version path, and that view is wrapped as a BiFileSystem. The MountBiFileSystem overloads chain
 * into each other, so callers can enter with a locator, a volume or an already mounted file
 * system.
 */
using System.Collections.Generic;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Common.FileSystem
{
    public static class MountingUtils
    {
        #region BI mounting

        public static Volume GetVolume(IBiLocator biLocator, ImageIdentifier biIdentifier)
        {
            return biLocator.GetBiLocation(biIdentifier);
        }

        /// <summary>
        /// A null or empty id list returns a new empty list without opening a database session.
        /// </summary>
        public static IList<ImageIdentifier> GetBiImageIdentifiers(IServerCommonEnvironment serverCommonEnvironment, ICvdUtils cvdUtils, ICvdAccessor cvdAccess)
        {
            var baseImageIds = cvdUtils.CreateManifestStream(cvdAccess).BaseImageIds;
            if (baseImageIds == null || baseImageIds.Count == 0)
            {
                return new List<ImageIdentifier>();
            }
            return ResolveIds(serverCommonEnvironment, baseImageIds);
        }

        /// <summary>
        /// Same as the overload above, but the manifest is read for the given archive.
        /// </summary>
        public static IList<ImageIdentifier> GetBiImageIdentifiers(IServerCommonEnvironment serverCommonEnvironment, ICvdUtils cvdUtils,
                                                                   ICvdAccessor cvdAccess, ArchiveInfo archiveInfo)
        {
            var baseImageIds = cvdUtils.CreateManifestStream(cvdAccess, archiveInfo).BaseImageIds;
            if (baseImageIds == null || baseImageIds.Count == 0)
            {
                return new List<ImageIdentifier>();
            }
            return ResolveIds(serverCommonEnvironment, baseImageIds);
        }

        public static IReadOnlyFileSystem MountBiFileSystem(IVolumeMounter volumeMounter, IBiLocator biLocator, ImageIdentifier biIdentifier)
        {
            Volume volume = GetVolume(biLocator, biIdentifier);
            return MountBiFileSystem(volumeMounter, biIdentifier, volume);
        }

        public static IReadOnlyFileSystem MountBiFileSystem(IVolumeMounter volumeMounter, ImageIdentifier biIdentifier, Volume volume)
        {
            IFileSystem dedupFileSystem = volumeMounter.MountDedupFileSystem(volume);
            return MountBiFileSystem(dedupFileSystem, biIdentifier);
        }

        public static IReadOnlyFileSystem MountBiFileSystem(IFileSystem dedupFileSystem, ImageIdentifier biIdentifier)
        {
            // The dedup file system is narrowed to the path built from the identifier, so the
            // BiFileSystem sees only that version's tree.
            IFileSystem mountedFileSystem = new MountedFileSystem(dedupFileSystem, StaticUtils.ConstructBiVersionPath(biIdentifier));
            return new BiFileSystem(mountedFileSystem);
        }

        /// <summary>
        /// The server environment is passed here as an IDatabaseEnvironment. Results keep the order
        /// of the input ids.
        /// </summary>
        private static IList<ImageIdentifier> ResolveIds(IDatabaseEnvironment databaseEnvironment, IEnumerable<int> baseImageIds)
        {
            IList<ImageIdentifier> result = new List<ImageIdentifier>();

            // All lookups share one RunUpdate session. The result list is filled inside the
            // callback, so it is complete only once RunUpdate returns.
            databaseEnvironment.Storage.RunUpdate(
                session =>
                {
                    foreach (int bi in baseImageIds)
                    {
                        BaseImage base4Image = databaseEnvironment.CommonStorageOperations.GetBaseImage(session, bi);
                        result.Add(base4Image.GetImageIdentifier());
                    }
                });
            return result;
        }

        #endregion
    }
}
