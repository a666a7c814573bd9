using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// This class is tasked with deriving a changeset of hard-link groups. This is the final part of
    /// the changeset creation process. The newly generated changeset acts like the KnownUpdatedChanges
    /// between the new hard-link (CVD) store and the local data, so that when it is applied it will
    /// shortcircuit hard links by replacing version indexes for hard-link files with the new indexes.
    /// </summary>
    public class HardLinkSubtractor
    {
        private HardLinkVolumeMap futureMap;
        private HardLinkVolumeMap localMap;
        private HardLinkVolumeMap result;
        private IManifest deltaManifest;
        private Dictionary<long, int> localGroupSizes;
        
        /// <summary>
        /// The subtractor algorithm implementation
        /// </summary>
        /// <returns>
        /// Returns a hard-link volume map for hard-link groups that are known to be changed 
        /// (or new) based on the delta manifest and the local map.
        /// </returns>
        public static HardLinkVolumeMap Subtract(HardLinkVolumeMap futureMap, HardLinkVolumeMap localMap, IStreamingManifest deltaManifest)
        {
            return new HardLinkSubtractor(futureMap, localMap, deltaManifest).Go();
        }

        private HardLinkSubtractor(HardLinkVolumeMap futureMap, HardLinkVolumeMap localMap, IStreamingManifest deltaManifest)
        {
            this.futureMap = futureMap;
            this.localMap = localMap;
            this.result = new HardLinkVolumeMap();
            this.deltaManifest = T.Self.ConvertManifest(deltaManifest);
        }

        /// <summary>
        /// Executes the algorithm on the given maps
        /// </summary>
        private HardLinkVolumeMap Go()
        {
            foreach (var volume in futureMap.Keys)
            {
                AddGroupsFromVolume(volume);
            }
            return result;
        }

        private void AddGroupsFromVolume(char volume)
        {
            // A local name to hash code map; the goal is to know if a group that has
            // new file names but the same content actually has the same content.
            var localHashesMap = BuildNameToHashCodeMap(localMap, volume);
            localGroupSizes = localHashesMap.Values.GroupBy(h => h).ToDictionary(g => g.Key, g => g.Count());

            foreach (var futureGroupId in futureMap[volume].Keys)
            {
                var group = futureMap[volume][futureGroupId];

                // In addition to this test there is a test in the overload of SievePaths between 
                // the delta manifest and the CVD. The results should be equivalent. In principle, 
                // the current test helps keep the numbers of deltas down.
                if (ShouldAddGroup(localHashesMap, group))
                {
                    // group is either new or has content changes
                    AddGroupToResult(volume, futureGroupId, group);
                    // A group that is added skips the remaining checks; a group that is not added
                    // is left out of the result.
                    continue;
                }
                // group is hash-equivalent across local and remote
            }
        }

        private bool ShouldAddGroup(Dictionary<string, long> localHashesMap, HashSet<string> group)
        {
            // If some file of the group is in the delta manifest, then it's a sure bet that the group has changed
            bool anyInDeltaManifest = AnyFileInDeltaManifestWithContent(group);
            if (anyInDeltaManifest)
            {
                return true;
            }

            // With no content change, a group is still sent when its membership differs from any
            // single local group.
            return LocalGroupMissing(localHashesMap, group);
        }

        private bool AnyFileInDeltaManifestWithContent(HashSet<string> group)
        {
            foreach (string path in group)
            {
                if (InDeltaManifestWithContent(path))
                {
                    return true;
                }
            }
            return false;
        }

        private bool InDeltaManifestWithContent(string path)
        {
            // If the node does not exist in the manifest, it is filtered out by the sieve, and in this sense it is
            // in the manifest, albeit in a different form.
            ManifestNode node = deltaManifest.GetNode(path);
            // No content implies filtering by the sieve, see the comment above.
            return node != null && node.Content != ManifestContent.None;
        }

        private bool LocalGroupMissing(Dictionary<string, long> localHashesMap, HashSet<string> group)
        {
            string containedPath = AxiomOfChoice(@group);
            if (containedPath == null)
            {
                // Empty group, nothing to link
                return false;
            }
            // Only the chosen path is checked here; the other members are checked in
            // AreAllInALocalGroup.
            if (!localHashesMap.ContainsKey(containedPath))
            {
                // Completely missing locally
                return true;
            }
            return !AreAllInALocalGroup(@group, containedPath, localHashesMap);
        }

        private bool AreAllInALocalGroup(HashSet<string> group, string chosenOne, Dictionary<string, long> localHashesMap)
        {
            long chosenOneHash = localHashesMap[chosenOne];
            foreach (var path in @group)
            {
                // Compare to hash of arbitrary existent file from newGroup
                if (!localHashesMap.ContainsKey(path))
                {
                    // Missing locally
                    return false;
                }

                // A different value means the path belongs to another local group, so the future
                // group was split or merged.
                if (localHashesMap[path] != chosenOneHash)
                {
                    // Wrong local group
                    return false;
                }
            }
            // Not missing, not wrong local hash, same size as the local group, must be the right one
            return localGroupSizes[chosenOneHash] == @group.Count;
        }

        private Dictionary<string, long> BuildNameToHashCodeMap(HardLinkVolumeMap localMap, char volume)
        {
            var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            if (!localMap.ContainsKey(volume))
            {
                // If there are no entries for a volume, there is no point in doing anything.
                return result;
            }

            // Not doing things elegantly for speed
            var indexMap = localMap[volume];
            foreach (long key in indexMap.Keys)
            {
                foreach (string containedName in indexMap[key])
                {
                    // We abuse the GetHashCode implementation to compute a set hash. We could create
                    // a .NET implementation of the MuHash set hash function and use it instead. The
                    // down-side of such a thing would be lower speed.
                    result[containedName] = indexMap[key].GetHashCode();
                }
            }

            return result;
        }

        private void AddGroupToResult(char volume, long futureGroupId, HashSet<string> group)
        {
            if (!result.ContainsKey(volume))
            {
                result[volume] = new HardLinkIndexMap();
            }
            // The group is copied so that later changes to futureMap do not reach the result.
            result[volume][futureGroupId] = new HashSet<string>(group);
        }

        /// <summary>
        /// Axiom of choice function for the context of this class
        /// </summary>
        private static string AxiomOfChoice(HashSet<string> set)
        {
            // System.Linq could just be used here, I suppose.
            foreach (string result in set)
            {
                return result;
            }
            return null;
        }
    }
}
