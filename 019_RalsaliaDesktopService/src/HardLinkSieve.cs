/*
 * Builds a filtered copy of a hard-link volume map that keeps only the paths the machine-area
 * sieve does not claim. Sieve creates a one-use instance, Go walks each volume, SieveVolume walks
 * each file index, and SievePaths filters that index's paths into a new set. AddToResult stores
 * only non-empty sets, so a volume appears in the result only if at least one group survives.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures.Utf8Dictionary;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// This class is tasked with filtering machine area files out of a hard-link volume map,
    /// and reconstitutes a new one with only the remaining files.
    /// </summary>
    public class HardLinkSieve
    {
        private ISieve machineAreaSieve;
        
        public static HardLinkVolumeMap Sieve(HardLinkVolumeMap map, IMacroExpander macroExpander, MachineSieveType sieveType)
        {
            return new HardLinkSieve(macroExpander, sieveType).Go(map);
        }

        private HardLinkSieve(IMacroExpander macroExpander, MachineSieveType sieveType)
        {
            // The sieve is built once from the container's policy and reused for every path in the
            // map.
            this.machineAreaSieve = T.Self.CreateMachineAreaSieve(T.Self.GetContainer().Policy, macroExpander, sieveType);
        }

        private HardLinkVolumeMap Go(HardLinkVolumeMap map)
        {
            HardLinkVolumeMap result = new HardLinkVolumeMap();
            foreach (char volume in map.Keys)
            {
                this.SieveVolume(result, volume, map[volume]);
            }
            return result;
        }

        public void SieveVolume(HardLinkVolumeMap result, char volume, HardLinkIndexMap indexMap)
        {
            foreach (long fileIndex in indexMap.Keys)
            {
                HashSet<string> sievedPaths = SievePaths(indexMap[fileIndex]);
                // Skipping empty sets keeps emptied groups out of the result. For example, a group
                // of two paths that are both sieved out leaves no index entry.
                if (sievedPaths.Count > 0)
                {
                    AddToResult(result, volume, fileIndex, sievedPaths);
                }
            }
        }

        public HashSet<string> SievePaths(HashSet<string> paths)
        {
            HashSet<string> result = new HashSet<string>();
            foreach (string path in paths)
            {
                if (IsFileNotInSieve(path))
                {
                    result.Add(path);
                }
            }
            return result;
        }

        public void AddToResult(HardLinkVolumeMap result, char volume, long index, HashSet<string> paths)
        {
            if (!result.ContainsKey(volume))
            {
                // The index map for a volume is created lazily, on the first surviving group of
                // that volume.
                result[volume] = new HardLinkIndexMap();
            }
            result[volume][index] = paths;
        }

        private bool IsFileNotInSieve(string path)
        {
            string dirName = PathUtils.DirName(path);
            string fileName = PathUtils.FileName(path);
            // The sieve is asked about the directory and file name separately rather than about
            // the full path.
            return machineAreaSieve.IsFileNotInSieve(dirName, fileName);
        }
    }
}
