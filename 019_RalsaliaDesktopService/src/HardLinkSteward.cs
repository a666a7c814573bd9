using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures.Utf8Dictionary;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Enumerable = System.Linq.Enumerable;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// This class manages a <see cref="IRepoIndex">repo index</see> of files that are hard-linked.
    /// It is given a manifest, updates the manifest, and changes the hard-linked files to prepare
    /// for downloading hard-linked files
    /// </summary>
    public class HardLinkSteward : IHardLinkSteward
    {
        private class FileInfo
        {
            public FileAttributes Attributes;
            public FILETIME CreationTime;
            public FILETIME LastWriteTime;
        }

        /// <summary>
        /// The mapping from volume letters to volume index maps
        /// </summary>
        private HardLinkVolumeMap volumeMap;
        /// <summary>
        /// The name to file-index mapping
        /// </summary>
        private Utf8Dictionary<long> nameToIndexMap;
        
        private Dictionary<string, FileInfo> processedFiles = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase); 
        private Dictionary<string, FileInfo> changedFiles = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> filesInManifest;

        /// <summary>
        /// Creates a new steward with no hard link file groups
        /// </summary>
        public HardLinkSteward()
        {
            volumeMap = new HardLinkVolumeMap();
            nameToIndexMap = new Utf8Dictionary<long>(false);
        }

        /// <summary>
        /// Creates a new instance from a serialized <see cref="HardLinkStore"/> at a certain path.
        /// </summary>
        /// <param name="storePath">path of the serialized object</param>
        public HardLinkSteward(string storePath)
            : this(T.Self.XmlDeserializeObject<HardLinkStore>(storePath))
        {
        }

        /// <summary>
        /// Creates a new instance from a serialized <see cref="HardLinkStore"/> object.
        /// </summary>
        public HardLinkSteward(HardLinkStore store)
            : this(T.Self.HardLinkStoreToMap(store))
        {
        }

        /// <summary>
        /// Creates a new instance of the steward, with a given volume map, presumably
        /// extracted from a serialized file. 
        /// </summary>
        /// <param name="map">a volume map</param>
        public HardLinkSteward(HardLinkVolumeMap map)
        {
            volumeMap = map;
            BuildNameToIndexMap();
        }

        /// <summary>
        /// Indicates whether a certain path is in the steward's index
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool HasHardLinkGroup(string path)
        {
            return nameToIndexMap.ContainsKey(path);
        }

        /// <summary>
        /// Builds the name to index map.
        /// </summary>
        private void BuildNameToIndexMap()
        {
            // Rebuilt from scratch, so a path listed under two indexes maps to whichever one is
            // visited last.
            nameToIndexMap = new Utf8Dictionary<long>(false);
            foreach (char volumeLetter in volumeMap.Keys)
            {
                foreach (long fileIndex in volumeMap[volumeLetter].Keys)
                {
                    foreach (string path in volumeMap[volumeLetter][fileIndex])
                    {
                        // Paths are assumed unique across volumes; the map holds only the index,
                        // not the volume, and the volume is worked out again from the path.
                        nameToIndexMap[path] = fileIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Processes a file entry
        /// </summary>
        /// <param name="entry">an entry from the local manifest</param>
        public void ProcessFile(FileEntry entry)
        {
            string path = entry.Path;

            long fileIndex;
            int numberOfLinks;
            FileAttributes attributes;
            FILETIME creationTime, lastWriteTime;
            // The lookup reads the shadow-copy path, but the group is keyed by the original path,
            // so every index stays in the user's own names.
            T.Self.GetWin32FileSystem().GetHardLinkInfo(
                this.TranslatePath(path),
                out fileIndex,
                out numberOfLinks,
                out attributes,
                out creationTime,
                out lastWriteTime);

            // Drop any earlier membership first so that a file whose link count fell below two, or
            // that moved to another file index, leaves its old group instead of sitting in two.
            RemoveHardLink(path);
            if (numberOfLinks < 2)
            {
                // no hard links
                return;
            }

            // There are multiple links
            HardLinkIndexMap indexMap = this.GetHardLinkIndexMap(path);
            AddHardLink(indexMap, path, fileIndex);
            // Only multiply-linked files are recorded here; ProcessManifest spreads these
            // attributes and times to every other name in the same group.
            processedFiles[path] = new FileInfo()
            {
                Attributes = attributes,
                CreationTime = creationTime,
                LastWriteTime = lastWriteTime
            };
        }
        /// <summary>
        /// Removes a certain path from the CVD.
        /// </summary>
        /// <param name="path">path to remove</param>
        private void RemoveHardLink(string path)
        {
            // Assumes volume letter is constant in paths in set
            if (!nameToIndexMap.ContainsKey(path))
            {
                // not a candidate for removal
                return;
            }

            long fileIndex = nameToIndexMap[path];
            HardLinkIndexMap indexMap = this.GetHardLinkIndexMap(path);
            // Removing the name can leave the group's set empty; empty groups are dropped later by
            // ClearUnusedIndexes, through PurgePaths.
            RemoveFromHashSet(indexMap[fileIndex], path);
            nameToIndexMap.Remove(path);
        }

        /// <summary>
        /// Removes a certain path with case-insensitive equals
        /// </summary>
        /// <param name="hashSet"></param>
        /// <param name="path"></param>
        private void RemoveFromHashSet(HashSet<string> hashSet, string path)
        {
            // The sets are built with default, case-sensitive comparison, so a plain Remove would
            // miss a name that differs only in case.
            hashSet.RemoveWhere(x => StringComparer.OrdinalIgnoreCase.Equals(x, path));
        }

        /// <summary>
        /// Converts a certain path to a shadow path name in the currently-running shadow
        /// </summary>
        /// <param name="path">the path to convert</param>
        /// <returns>the converted path</returns>
        private string TranslatePath(string path)
        {
            return T.Self.GetVssSnapshot().VssPath(path);
        }

        /// <summary>
        /// Adds a certain hard link group to the CVD
        /// </summary>
        /// <param name="indexMap"></param>
        /// <param name="path"></param>
        /// <param name="fileIndex"></param>
        private void AddHardLink(HardLinkIndexMap indexMap, string path, long fileIndex)
        {
            if (!indexMap.ContainsKey(fileIndex))
            {
                indexMap[fileIndex] = new HashSet<string>();
            }
            indexMap[fileIndex].Add(path);
            nameToIndexMap[path] = fileIndex;
        }

        /// <summary>
        /// Gets the <see cref="HardLinkIndexMap"/> from a volume that contains a path.
        /// The volume will be created lazily if it does not already exist.
        /// </summary>
        /// <param name="path">the path we want the volume for</param>
        /// <returns>the corresponding hard link index map</returns>
        private HardLinkIndexMap GetHardLinkIndexMap(string path)
        {
            // Volume keys are stored in lower case so that "C:" and "c:" paths share one index
            // map; BuildNameToIndexMap trusts the stored keys as they are.
            char volume = char.ToLowerInvariant(PathUtils.PathVolumeLetter(path));
            if (!volumeMap.ContainsKey(volume))
            {
                volumeMap[volume] = new HardLinkIndexMap();
            }
            return volumeMap[volume];
        }

        /// <summary>
        /// Writes the conglomerated data in this steward to disk.
        /// </summary>
        /// <param name="path"></param>
        public void Write(string path)
        {
            HardLinkStore store = T.Self.HardLinkMapToStore(volumeMap);
            T.Self.XmlSerializeObject(store, path);
        }

        /// <summary>
        /// Gets the names of all files that are hard-linked with a certain path.
        /// If the path does not have hard links, an empty collection is returned.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public IEnumerable<string> GetHardLinks(string path)
        {
            if (!nameToIndexMap.ContainsKey(path))
            {
                // A fresh empty set is returned each time, while a path that is found returns the
                // live internal set, which callers must not change.
                return new HashSet<string>();
            }

            long fileIndex = nameToIndexMap[path];
            HardLinkIndexMap indexMap = this.GetHardLinkIndexMap(path);
            return indexMap[fileIndex];
        }

        /// <summary>
        /// Processes a given manifest given as input and returns a new manifest with hard link groups
        /// consolidated into single files. Additionally, hard links that do not appear in the manifest
        /// are remobed from the steward.
        /// 
        /// This method has the effect of purging all files that are hard-linked from the client.
        /// </summary>
        /// <param name="futureLocalManifest"></param>
        /// <returns></returns>
        public IStreamingManifest ProcessManifest(IStreamingManifest futureLocalManifest)
        {
            // This must run before the manifest walk, because ProcessManifestNode only checks
            // changedFiles and never looks at processedFiles.
            CollectChangedHardLinkFiles();

            // Filled as a side effect of ProcessManifestNode while the manifest is walked, so it
            // is complete only after ModifyManifest returns.
            filesInManifest = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = T.Self.ModifyManifest(futureLocalManifest, ProcessManifestNode);
            // Any path still indexed but not seen in the manifest is purged, so groups shrink to
            // the files the manifest lists.
            var pathsToPurge = CollectPathsToPurge(filesInManifest);

            PurgePaths(pathsToPurge);
            // Per-pass state is cleared so that a file processed in this pass does not mark its
            // group as changed again in the next one.
            processedFiles.Clear();
            changedFiles.Clear();
            filesInManifest.Clear();

            return result;
        }

        /// <summary>
        /// Collects all paths in the steward that are not in the newly loaded manifest
        /// </summary>
        /// <param name="filesInManifest"></param>
        /// <returns></returns>
        private List<string> CollectPathsToPurge(HashSet<string> filesInManifest)
        {
            var result = new List<string>();
            foreach (var path in nameToIndexMap.Keys)
            {
                if (!filesInManifest.Contains(path))
                {
                    result.Add(path);
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the changed files processed by the steward to derive and add to 
        /// the set of changed files also the rest of the files which have hard
        /// links with the changed files.
        /// </summary>
        private void CollectChangedHardLinkFiles()
        {
            foreach (var processedFile in processedFiles.Keys)
            {
                foreach (var hardLink in GetHardLinks(processedFile))
                {
                    // It could be that that processedFiles[processedFile] is from a different
                    // indexed group than before, but this is bad enough that it is useful. If the
                    // names rarely change, it is a small overhead. If the names do change often,
                    // it is outweighed by the benefits. 
                    changedFiles[hardLink] = processedFiles[processedFile];
                }
            }
        }

        private void ProcessManifestNode(ManifestNode node)
        {
            if (node.Type != EntryType.File)
            {
                return;
            }

            FileEntry entry = (FileEntry)node;
            string path = node.Path;
            filesInManifest.Add(path);
            if (changedFiles.ContainsKey(path))
            {
                FileInfo info = changedFiles[path];
                // Setting the empty signature marks the content as unknown, so every linked name
                // is treated as changed even if only one name was processed.
                entry.DataSignature = Ralsalia.Common.Signatures.Signature.EmptySignature;
                entry.Attributes = info.Attributes;
                entry.CreateTime = info.CreationTime;
                entry.ModifyTime = info.LastWriteTime;
            }
        }

        /// <summary>
        /// Clears hard-link groups that have become empty for various reasons.
        /// </summary>
        private void ClearUnusedIndexes()
        {
            foreach (var volume in volumeMap.Keys)
            {
                // Indexes are gathered first and removed afterwards, because removing keys while
                // enumerating a Dictionary throws.
                List<long> emptyIndexes = new List<long>();
                foreach (long fileIndex in volumeMap[volume].Keys)
                {
                    if (volumeMap[volume][fileIndex].Count == 0)
                    {
                        emptyIndexes.Add(fileIndex);
                    }
                }
                foreach (long fileIndex in emptyIndexes)
                {
                    volumeMap[volume].Remove(fileIndex);
                }
            }
        }


        public HardLinkStore GetCvdObject()
        {
            return T.Self.HardLinkMapToStore(volumeMap);
        }

        public HardLinkVolumeMap GetHardLinkVolumeMap()
        {
            return volumeMap;
        }

        /// <summary>
        /// Adds all paths to the group with the given index.  The volume of the group is taken from
        /// one of its paths.  In normal scenarios, all files will be in the same
        /// volume since hard links cannot span volumes.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="paths"></param>
        public void AddToIndex(long index, IEnumerable<string> paths)
        {
            // The first path decides the volume for the whole group; an empty paths list yields
            // null here.
            string representativePath = AxiomOfChoice(paths);
            HardLinkIndexMap indexMap = this.GetHardLinkIndexMap(representativePath);
            foreach (var path in paths)
            {
                this.AddHardLink(indexMap, path, index);
            }
        }

        /// <summary>
        /// Picks an element from a given set
        /// </summary>
        /// <param name="strings"></param>
        /// <returns></returns>
        public string AxiomOfChoice(IEnumerable<string> strings)
        {
            // Returns the first element in enumeration order, or null when the sequence is empty.
            foreach (var result in strings)
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Removes the given paths each from their file index and clear empty file indices from the volume maps
        /// </summary>
        /// <param name="paths"></param>
        public void PurgePaths(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                RemoveHardLink(path);
            }
            ClearUnusedIndexes();
        }
    }
}
