using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    /// <summary>
    /// The layers of a CVD seen as one: a path is looked up in the top layer first (the head, or
    /// the layer asked for) and then in each older one, until a layer holds it or a layer's
    /// deletion list names it or a folder above it (the layer deleted it, so the older layers no
    /// longer show it).
    /// </summary>
    public class LayeredFileSystem : ILayeredFileSystem
    {
        private readonly FlatteningFileSystem flatteningFileSystem;
        private readonly string topLayer;
        private readonly Dictionary<string, HashSet<string>> deletedPaths = new Dictionary<string, HashSet<string>>();

        public LayeredFileSystem(FlatteningFileSystem flatteningFileSystem)
            : this(flatteningFileSystem, null)
        {
        }

        /// <param name="topLayer">The newest layer seen, or null for the head.</param>
        public LayeredFileSystem(FlatteningFileSystem flatteningFileSystem, string topLayer)
        {
            this.flatteningFileSystem = flatteningFileSystem;
            this.topLayer = topLayer;
        }

        public IFileSystem UnderlyingFileSystem
        {
            get { return flatteningFileSystem.UnderlyingFileSystem; }
        }

        public bool TryFetchFileLayers(string path, ILayeredMultiFileFetcher fetcher, string topVersion)
        {
            return TryFetchFileLayers(new FileProperties { path = path, type = FileType.PlainData }, fetcher, topVersion);
        }

        /// <summary>
        /// Hands the fetcher the path in every layer from topVersion (null: the top of this view)
        /// down to the layer that deleted it; true when any layer gave it.
        /// </summary>
        public bool TryFetchFileLayers(FileProperties fileProperties, ILayeredMultiFileFetcher fetcher, string topVersion)
        {
            bool fetched = false;
            foreach (string layer in flatteningFileSystem.GetSortedVersions(topVersion ?? topLayer))
            {
                fetched |= fetcher.TryFetchFile(new LayerConnector(UnderlyingFileSystem, layer), fileProperties);
                if (IsDeletedIn(layer, fileProperties.path))
                {
                    break;
                }
            }
            return fetched;
        }

        public bool TryFetchFile(string path, ILayeredSignatureFetcher fetcher)
        {
            return TryFetchFile(new FileProperties { path = path, type = FileType.PlainData }, fetcher);
        }

        /// <summary>
        /// Without a dedup index (a CVD opened for its files alone) nothing is found.
        /// </summary>
        public bool TryFetchFile(FileProperties fileProperties, ILayeredSignatureFetcher fetcher)
        {
            IDedupIndex dedupIndex = flatteningFileSystem.GlobalDedupIndex;
            if (!HasDedupIndex)
            {
                return false;
            }
            foreach (string layer in Layers)
            {
                string root = string.IsNullOrEmpty(flatteningFileSystem.CvdRoot) ? layer : StringUtils.ConcatPath(flatteningFileSystem.CvdRoot, layer);
                if (fetcher.TryFetchFile(new MountedDedupIndex(dedupIndex, root), fileProperties))
                {
                    return true;
                }
                if (IsDeletedIn(layer, fileProperties.path))
                {
                    return false;
                }
            }
            return false;
        }

        public bool TryFetchFile(FileProperties fileProperties, ILayeredFileFetcher fetcher)
        {
            foreach (string layer in Layers)
            {
                if (fetcher.TryFetchFile(new LayerConnector(UnderlyingFileSystem, layer), fileProperties, layer))
                {
                    return true;
                }
                if (IsDeletedIn(layer, fileProperties.path))
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// The newest layer of this view that shows the path, or null.
        /// </summary>
        public string FindLayer(FileProperties fileProperties)
        {
            var fetcher = new ExistenceFetcher();
            return TryFetchFile(fileProperties, fetcher) ? fetcher.Layer : null;
        }

        /// <summary>
        /// The path as the underlying file system names it in the newest layer that shows it, or
        /// null.
        /// </summary>
        public string FindLayerPath(FileProperties fileProperties)
        {
            string layer = FindLayer(fileProperties);
            return layer == null ? null : PathUtils.BuildPath(layer, fileProperties.path);
        }

        /// <summary>
        /// False for a CVD opened without a dedup index.
        /// </summary>
        public bool HasDedupIndex
        {
            get { return flatteningFileSystem.GlobalDedupIndex != null; }
        }

        private IList<string> Layers
        {
            get { return flatteningFileSystem.GetSortedVersions(topLayer); }
        }

        private bool IsDeletedIn(string layer, string path)
        {
            HashSet<string> deleted;
            if (!deletedPaths.TryGetValue(layer, out deleted))
            {
                deleted = ReadDeletionList(layer);
                deletedPaths[layer] = deleted;
            }
            if (deleted.Count == 0 || path == null)
            {
                return false;
            }
            for (string current = StringUtils.CleanVolumeFromPath(path).Trim('\\'); current.Length > 0; current = ParentOf(current))
            {
                if (deleted.Contains(current))
                {
                    return true;
                }
            }
            return false;
        }

        private static string ParentOf(string path)
        {
            int index = path.LastIndexOf('\\');
            return index < 0 ? string.Empty : path.Substring(0, index);
        }

        private HashSet<string> ReadDeletionList(string layer)
        {
            var deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var properties = FileProperties.DiskOnly(StringUtils.ConcatPath(layer, FlatteningFileSystem.DeletionListFilename));
            if (!UnderlyingFileSystem.Exists(properties))
            {
                return deleted;
            }
            using (var reader = new DelListReader(UnderlyingFileSystem.OpenFileRead(properties)))
            {
                for (string path = reader.ReadNextPath(); path != null; path = reader.ReadNextPath())
                {
                    deleted.Add(StringUtils.CleanVolumeFromPath(path).Trim('\\'));
                }
            }
            return deleted;
        }

        private sealed class ExistenceFetcher : ILayeredFileFetcher
        {
            public string Layer { get; private set; }

            public bool TryFetchFile(IFileSystemConnector fsConnector, FileProperties fileProperties, string version)
            {
                if (!fsConnector.SrcFileSystem.Exists(fileProperties))
                {
                    return false;
                }
                Layer = version;
                return true;
            }
        }

        /// <summary>
        /// Paths inside one layer, which keeps a file of a device's volume under the volume letter
        /// without its colon (as PathUtils.BuildPath names it): "C:\a" in layer "3" is "3\C\a".
        /// </summary>
        private sealed class LayerPathConverter : IPathConverter
        {
            private readonly string layer;

            public LayerPathConverter(string layer)
            {
                this.layer = layer;
            }

            public string Encode(string path)
            {
                return PathUtils.BuildPath(layer, path).TrimEnd('\\');
            }

            public string Decode(string path)
            {
                return path.StartsWith(layer + "\\", StringComparison.OrdinalIgnoreCase) ? path.Substring(layer.Length + 1) : path;
            }

            public string Decode(string pathBase, string decodeTarget)
            {
                return Decode(decodeTarget);
            }
        }

        /// <summary>
        /// Joins one layer (the source) with the CVD's temp area (the destination) over the CVD's
        /// file system.
        /// </summary>
        private sealed class LayerConnector : IFileSystemConnector
        {
            private readonly IFileSystem fileSystem;
            private string src;
            private string dst = "tmp";

            public LayerConnector(IFileSystem fileSystem, string layer)
            {
                this.fileSystem = fileSystem;
                src = layer;
            }

            public IFileSystem SrcFileSystem
            {
                get { return new PathConvertingFileSystem(fileSystem, new LayerPathConverter(src)); }
            }

            public IFileSystem DstFileSystem
            {
                get { return new PathConvertingFileSystem(fileSystem, new LayerPathConverter(dst)); }
            }

            public void ChangeSrc(string newSrc)
            {
                src = newSrc;
            }

            public void ChangeDst(string newDst)
            {
                dst = newDst;
            }

            public void MoveFile(string srcPath, string dstPath)
            {
                fileSystem.MoveFile(FileProperties.DiskOnly(PathUtils.BuildPath(src, srcPath)), PathUtils.BuildPath(dst, dstPath));
            }

            public void MoveDir(string srcPath, string dstPath)
            {
                fileSystem.MoveDir(PathUtils.BuildPath(src, srcPath), PathUtils.BuildPath(dst, dstPath));
            }

            public void CopyFile(FileProperties srcProperties, string dstPath)
            {
                fileSystem.CopyFile(srcProperties.Clone(PathUtils.BuildPath(src, srcProperties.path)), PathUtils.BuildPath(dst, dstPath));
            }

            public void CopyMetaData(FileProperties srcProperties, string dstPath)
            {
                fileSystem.CopyMetaData(srcProperties.Clone(PathUtils.BuildPath(src, srcProperties.path)), PathUtils.BuildPath(dst, dstPath));
            }
        }
    }
}
