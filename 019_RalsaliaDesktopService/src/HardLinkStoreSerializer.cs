/*
 * Converts between the in-memory per-volume hard link map and the HardLinkStore object form of
 * nested arrays. MapToStore writes one VolumeMapType per volume letter, each holding one
 * IndexMapType per group with its file index and path array. StoreToMap rebuilds the map. When
 * given a manifest, it drops each path the manifest has no node for, but keeps the group even if
 * it ends up empty.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Turns a HardLinkStore to a HardLinkVolumeMap and vice versa
    /// </summary>
    public class HardLinkStoreSerializer
    {
        private HardLinkStore store;
        /// <summary>
        /// Null when deserializing without a manifest, in which case BuildHashSet keeps every path.
        /// </summary>
        private IManifest manifest;
        private readonly ILogger logger = LogFactory.GetLogger(typeof(HardLinkStoreSerializer));

        public static HardLinkStore MapToStore(HardLinkVolumeMap map)
        {
            return new HardLinkStore
                       {
                           Volume = CreateVolumeArray(map)   
                       };
        }

        public static HardLinkVolumeMap StoreToMap(HardLinkStore store, IManifest manifest)
        {
            var serializer = new HardLinkStoreSerializer(store, manifest);

            return serializer.ConvertToMap();
        }

        public static HardLinkVolumeMap StoreToMap(HardLinkStore store)
        {
            var serializer = new HardLinkStoreSerializer(store);

            return serializer.ConvertToMap();
        }

        private HardLinkStoreSerializer(HardLinkStore store, IManifest manifest)
        {
            this.manifest = manifest;
            this.store = store;
        }

        private HardLinkStoreSerializer(HardLinkStore store)
        {
            manifest = null;
            this.store = store;
        }
        private HardLinkVolumeMap ConvertToMap()
        {
            var map = new HardLinkVolumeMap();
            // A store with no volume array yields an empty map rather than failing.
            if (store.Volume == null)
            {
                return map;
            }

            foreach (var volume in store.Volume)
            {
                ParseVolume(volume, map);
            }

            return map;
        }

        private void ParseVolume(VolumeMapType volume, HardLinkVolumeMap volumeMap)
        {
            // Only the first character is used, so "c" becomes 'c'. If two entries share a letter,
            // the later one replaces the earlier.
            char volumeChar = volume.Volume[0];
            var indexMap = new HardLinkIndexMap();
            // Registered before the null check, so a volume with no index entries still appears
            // with an empty index map.
            volumeMap[volumeChar] = indexMap;
            if (volume.IndexMap == null)
            {
                return;
            }

            foreach (var index in volume.IndexMap)
            {
                var paths = BuildHashSet(index.Path);
                // A repeated FileIndex within one volume overwrites the earlier group.
                indexMap[index.FileIndex] = paths;
            }
        }

        private HashSet<string> BuildHashSet(string[] paths)
        {
            // A missing path array gives an empty group rather than dropping the index.
            if (paths == null)
            {
                return new HashSet<string>();
            }

            if (manifest == null)
            {
                return new HashSet<string>(paths);
            }

            // Built with the default case-sensitive comparer, whatever comparer the serialized
            // sets originally had.
            var result = new HashSet<string>();

            foreach (var path in paths)
            {
                // A path is kept only if the manifest resolves it to a node.
                if (manifest.GetNode(path) != null)
                {
                    result.Add(path);
                }
                else
                {
                    logger.DebugFormat("Removing ({0}) from hardlink map", path);
                }
            }
            return result;
        }

        private static VolumeMapType[] CreateVolumeArray(HardLinkVolumeMap volumeMap)
        {
            List<VolumeMapType> result = new List<VolumeMapType>();

            foreach (var volume in volumeMap.Keys)
            {
                var volumeMapType = new VolumeMapType();
                // The letter is written as is, keeping its case, so StoreToMap reads the same key
                // back.
                volumeMapType.Volume = volume.ToString();
                volumeMapType.IndexMap = CreateIndexMapArray(volumeMap[volume]);
                result.Add(volumeMapType);
            }
            return result.ToArray();
        }

        private static IndexMapType[] CreateIndexMapArray(HardLinkIndexMap hardLinkIndexMap)
        {
            List<IndexMapType> result = new List<IndexMapType>();

            foreach (var index in hardLinkIndexMap.Keys)
            {
                var indexMapType = new IndexMapType();
                indexMapType.FileIndex = index;
                indexMapType.Path = CreatePathArray(hardLinkIndexMap[index]);
                result.Add(indexMapType);
            }
            return result.ToArray();
        }

        private static string[] CreatePathArray(HashSet<string> paths)
        {
            // Paths are copied in the set's enumeration order, which is the order they appear in
            // the stored array.
            var result = new string[paths.Count];
            paths.CopyTo(result);
            return result;
        }
    }
}
