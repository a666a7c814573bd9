/*
 * Opens deduplicated storage volumes and finds which volume holds a given CVD or base image. The
 * volume table is read from the NonSis folder under any volume root. Each volume is wrapped in
 * layers: the native file system mounted at the volume root, a dedup file system built from a
 * creation context, a Vane layer that adds manifest-based caching, and a file-properties verifier
 * on the outside. Base-image lookups first flatten a CVD's machine path to learn its layers. They
 * then search every volume again, so a layer may live on a different volume from the CVD. All
 * paths rely on ToolsEntryPoint's shared CommonEnvironment and ThreadPool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Tools.Common
{
    public static class VolumeMountingUtils
    {
        /// <summary>
        /// Builds the full stack for one volume. The dedup context sees paths relative to
        /// volumeRoot, and the Volume record carries that same root path. The caching layer comes
        /// from the shared environment rather than from this volume.
        /// </summary>
        public static IDedupFileSystem MountVolume(IFileSystem fs, string volumeRoot)
        {
            IFileSystem mountedFs = new MountedFileSystem( fs, volumeRoot );
            var ctx = CreateDedupFileSystemContext( mountedFs, new Volume() { Path = volumeRoot } );

            IBatchFileSystem cachingFileSystem = new ManifestBasedCachingFileSystem(
                ToolsEntryPoint.CommonEnvironment.Sis2FileSystem, ToolsEntryPoint.CommonEnvironment.ThreadUtils );

            return new FilePropertiesVerifierFileSystem( new VaneFileSystem( new DedupFileSystem( ctx ), cachingFileSystem ) );
        }

        /// <summary>
        /// Gives a plain view of the volume with no dedup or caching layers. The only addition is
        /// the extension-adding path conversion when the volume config asks for it.
        /// </summary>
        public static IFileSystem MountVolumeRaw(IFileSystem fs, string volumeRoot)
        {
            IFileSystem mountedFs = new MountedFileSystem( fs, volumeRoot );
            
            return GetProperDedupBaseFs( mountedFs );
        }

        /// <summary>
        /// Loads both persistent caches from the mounted volume before building the ref-count
        /// updater, which needs the SIS cache. The updater gets both the unconverted fs and the
        /// possibly extension-converting base, while the context itself keeps only the converted
        /// base.
        /// </summary>
        public static IDedupFileSystemCreationContext CreateDedupFileSystemContext( IFileSystem fs, Volume volume )
        {
            RealServerCommonEnvironment commonEnv = ToolsEntryPoint.CommonEnvironment;

            IPersistentSisEntriesCache sisCache = commonEnv.LoadPersistentSisEntriesCache( fs );
            IPersistentSisEntriesCache metaCache = commonEnv.LoadPersistentMetaEntriesCache( fs );
            IFileSystem underlyingFs = GetProperDedupBaseFs( fs );
            IRefCountUpdater refCountUpdater = commonEnv.CreateRefCountUpdater( fs, underlyingFs, volume, sisCache );

            IDedupFileSystemCreationContext ctx = new DedupFileSystemCreationContext(volume, underlyingFs, commonEnv,
                refCountUpdater, sisCache, metaCache );

            return ctx;
        }

        /// <summary>
        /// Picks the base the dedup layer writes through. A missing config, any version other than
        /// 2, or a version-2 config with AddExtension false each return fs unchanged. Only a
        /// version-2 config with AddExtension true gets wrapped, so stored names gain c2.Extension.
        /// </summary>
        public static IFileSystem GetProperDedupBaseFs( IFileSystem fs )
        {
            SisConfig config = GetVolumeConfig( fs );
            if ( config == null || config.Version != 2 )
            {
                return fs;
            }

            var c2 = (SisV2Config) config;
            if ( !c2.AddExtension )
            {
                return fs;
            }

            return new PathConvertingFileSystem( fs,
                new ExtensionAddingPathConverter( c2.Extension ) );
        }

        public static SisConfig GetVolumeConfig( IFileSystem fs )
        {
            // The path is relative to fs, so for a mounted volume this reads
            // NonSis\VolumeConfig.xml under the volume root.
            var cfg =
                XmlUtils.XmlDeserializeObject<SisVolumeConfig>( fs, StringUtils.ConcatPath( "NonSis", "VolumeConfig.xml" ) );
            if ( cfg == null )
            {
                return null;
            }

            return cfg.Config;
        }

        /// <summary>
        /// Volumes are tried in table order, and each one is fully mounted before the CVD check.
        /// The first volume that reports the CVD wins. Stacks mounted for non-matching volumes are
        /// dropped, and null means no volume held it.
        /// </summary>
        public static IDedupFileSystem MountVolumeOfCvd( string anyVolumeRoot, PvdId cvdId )
        {
            var nativeFs = new NativeFileSystem( ToolsEntryPoint.ThreadPool );
            foreach ( Volume v in GetVolumes( nativeFs, anyVolumeRoot ) )
            {
                IDedupFileSystem dfs = MountVolume( nativeFs, v.Path );
                if ( CvdExists( dfs, cvdId ) )
                {
                    return dfs;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike MountVolumeOfCvd, only the named volume is checked. There is no fallback to other
        /// volumes in the table.
        /// </summary>
        public static IDedupFileSystem MountSpecificVolumeOfCvd( string volumeRoot, PvdId cvdId )
        {
            var nativeFs = new NativeFileSystem( ToolsEntryPoint.ThreadPool );
            var res = MountVolume( nativeFs, volumeRoot );
            if ( !CvdExists( res, cvdId ) )
            {
                return null;
            }

            return res;
        }

        public static IReadOnlyFileSystem MountBiFileSystem( string anyVolumeRoot, PvdId cvdId )
        {
            // If no volume holds the CVD, dfs is null here and null is returned.
            IDedupFileSystem dfs = MountVolumeOfCvd( anyVolumeRoot, cvdId );
            if ( dfs == null )
            {
                return null;
            }
            return MountBiFileSystem( anyVolumeRoot, dfs, cvdId );
        }

        /// <summary>
        /// Flattening the CVD's machine path yields its layer list, and only the core layer is used
        /// here. The base image is then searched for across all volumes, not just the CVD's own
        /// volume. A CVD without a core layer gives null.
        /// </summary>
        public static IReadOnlyFileSystem MountBiFileSystem( string anyVolumeRoot, IDedupFileSystem cvdDedupFs, PvdId cvdId )
        {
            IFlatteningFileSystem ffs = new FlatteningFileSystem( ToolsEntryPoint.CommonEnvironment, cvdDedupFs, cvdDedupFs, 
                StaticUtils.ConstructMachinePath( cvdId ), null );
            var res = ffs.GetLayersInfo( null );
            var biId = res.CoreLayer;
            if ( biId == null )
            {
                return null;
            }
            
            return MountBiFileSystem( anyVolumeRoot, biId );
        }

        /// <summary>
        /// Keys are layer Guids, so a Guid seen twice makes Dictionary.Add throw ArgumentException.
        /// A value can be null when no volume holds that layer's base-image version.
        /// </summary>
        public static IDictionary<int, IReadOnlyFileSystem> MountLayerFileSystems( string anyVolumeRoot, IDedupFileSystem cvdDedupFs, PvdId cvdId )
        {
            IDictionary<int, IReadOnlyFileSystem> layerFileSystems = new Dictionary<int, IReadOnlyFileSystem>();
            IFlatteningFileSystem ffs = new FlatteningFileSystem( ToolsEntryPoint.CommonEnvironment, cvdDedupFs, cvdDedupFs,
                StaticUtils.ConstructMachinePath( cvdId ), null );
            var res = ffs.GetLayersInfo( null );
            // Add core layer FS.
            if ( res.CoreLayer != null )
            {
                layerFileSystems.Add( res.CoreLayer.Guid, MountBiFileSystem( anyVolumeRoot, res.CoreLayer ) );
            }
            // Add app layers FS.
            if ( res.AppLayers != null )
            {
                foreach ( ImageIdentifier img in res.AppLayers )
                {
                    layerFileSystems.Add( img.Guid, MountBiFileSystem( anyVolumeRoot, img ) );
                }
            }
            
            return layerFileSystems;
        }

        /// <summary>
        /// Returns null when no volume holds this base-image version; otherwise the writable area
        /// is wrapped in a BiFileSystem.
        /// </summary>
        public static IReadOnlyFileSystem MountBiFileSystem( string anyVolumeRoot, ImageIdentifier biId )
        {
            IFileSystem biFs = MountWritableBiArea( anyVolumeRoot, biId );
            if ( biFs == null )
            {
                return null;
            }

            return new BiFileSystem( biFs );
        }

        /// <summary>
        /// Mounts each volume in turn and returns a view rooted at the base-image version path
        /// inside the first volume's dedup stack that has it.
        /// </summary>
        private static IFileSystem MountWritableBiArea( string anyVolumeRoot, ImageIdentifier biId )
        {
            var nativeFs = new NativeFileSystem( ToolsEntryPoint.ThreadPool );
            foreach ( Volume v in GetVolumes( nativeFs, anyVolumeRoot ) )
            {
                IDedupFileSystem dfs = MountVolume( nativeFs, v.Path );
                if ( BiExists( dfs, biId ) )
                {
                    return new MountedFileSystem( dfs, biId.ConstructBiVersionPath() );
                }
            }

            return null;
        }

        public static ICollection<Volume> GetVolumes( IFileSystem nativeFileSystem, string anyVolumeRoot )
        {
            // The volume table is stored under NonSis below the given root, so any single volume
            // root is enough to list every volume.
            IFileSystem volumesFs = new MountedFileSystem( nativeFileSystem,
                                                           StringUtils.ConcatPath( anyVolumeRoot, "NonSis" ) );

            return VolumeTableSerializer.Deserialize( volumesFs );
        }

        /// <summary>
        /// CVD folders are named by number. Folder names that Int64.Parse rejects as malformed are
        /// skipped, so a directory such as "tmp" just does not appear in the result.
        /// </summary>
        public static IList<long> ListCvds( IFileSystem nativeFileSystem, Volume volume )
        {
            IDedupFileSystem dfs = MountVolume( nativeFileSystem, volume.Path );
            var ls = new List<long>();

            var dirs = dfs.ListDirectories( "CVD\\" );

            foreach ( string dir in dirs )
            {
                try
                {
                    ls.Add( Int64.Parse( dir ) );
                }
                catch ( FormatException )
                {
                    // No valid long inside.
                }
            }
            return ls;
        }

        /// <summary>
        /// IO, access and remote-storage failures count as "not here", so a volume search moves on
        /// to the next volume instead of stopping. Any other exception propagates to the caller.
        /// </summary>
        private static bool BiExists(IDedupFileSystem dfs, ImageIdentifier biId)
        {
            try
            {
                return dfs.Exists( new FileProperties() { path = biId.ConstructBiVersionPath(), type = FileType.DiskOnlyData } );
            }
            catch ( IOException )
            {
                return false;
            }
            catch ( UnauthorizedAccessException )
            {
                return false;
            }
            catch ( Ralsalia.Common.Exceptions.RemoteStorageException )
            {
                return false;
            }
        }

        /// <summary>
        /// Same failure handling as BiExists, applied to the CVD path.
        /// </summary>
        private static bool CvdExists( IDedupFileSystem dfs, PvdId id )
        {
            try
            {
                return dfs.Exists( new FileProperties() { path = id.ConstructCvdPath(), type = FileType.DiskOnlyData } );
            }
            catch ( IOException )
            {
                return false;
            }
            catch ( UnauthorizedAccessException )
            {
                return false;
            }
            catch ( Ralsalia.Common.Exceptions.RemoteStorageException )
            {
                return false;
            }
        }
    }
}
