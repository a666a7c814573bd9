/*
 * Chooses one master path per hard link group and answers membership questions about it. From a
 * volume map it builds a case-insensitive path-to-index lookup and, per volume and index, the
 * master: the group path that sorts lowest under string.CompareTo. IsHardLinkSlave reports paths
 * that belong to a group but are not masters. The GetHardLinkGroupMaster overloads return the
 * master by volume and index or by member path. The parameterless constructor leaves an empty path
 * lookup, so IsHardLinkSlave then returns false for every path.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Determines which hard link group path is the master one.
    /// </summary>
    public class HardLinkBouncer : Common.IHardLinkBouncer
    {
        private HardLinkVolumeMap volumeMap;
        /// <summary>
        /// An etrnal map of all hard link names to their respective index
        /// </summary>
        private Dictionary<string, long> nameToIndexMap;
        /// <summary>
        /// External map of a volume to its respective map which holds a master path per hard link group
        /// </summary>
        private Dictionary<char, Dictionary<long, string>> volumeMastersMap;
        /// <summary>
        /// Both lookups are built once from the given map. Later changes to that map are not
        /// reflected.
        /// </summary>
        public HardLinkBouncer(HardLinkVolumeMap volumeMap)
        {
            this.volumeMap = volumeMap;
            BuildNameToIndexMap();
            BuildMastersMap();
        }

        public HardLinkBouncer()
        {
            nameToIndexMap = new Dictionary<string, long>();
        }
        private void BuildNameToIndexMap()
        {
          nameToIndexMap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
          foreach (char volume in volumeMap.Keys)
          {
              foreach (long index in volumeMap[volume].Keys)
              {
                  foreach (string path in volumeMap[volume][index])
                  {
                      // A path found in more than one group keeps the index of the last one
                      // visited.
                      nameToIndexMap[path] = index;
                  }
              }
          }
        }

        private void BuildMastersMap()
        {
            volumeMastersMap = new Dictionary<char, Dictionary<long, string>>();

            foreach (char volume in volumeMap.Keys)
            {
                // Volume keys are stored as given, but every lookup lower-cases the letter, so
                // only volumes keyed in lower case can be found.
                volumeMastersMap[volume] = new Dictionary<long, string>();
                foreach (long index in volumeMap[volume].Keys)
                {
                    volumeMastersMap[volume][index] = GetFirst(volumeMap[volume][index]);
                }
            }
        }

        /// <summary>
        /// Returns the lowest path by culture-sensitive CompareTo, or null for an empty group. For
        /// {"c:\b", "c:\a"} the result is "c:\a".
        /// </summary>
        private string GetFirst(IEnumerable<string> paths)
        {
            string first = null;
            foreach (string path in paths)
            {
                if (first == null || path.CompareTo(first) < 0)
                {
                    first = path;
                }
            }
            return first;
        }
        public bool IsHardLinkSlave(string path)
        {
            // Paths in no group are never slaves. The check ignores case, like the lookup's
            // comparer.
            if (!nameToIndexMap.ContainsKey(path))
            {
                return false;
            }

            return !IsMaster(path);
        }

        private bool IsMaster(string path)
        {
            char volume = char.ToLower(PathUtils.PathVolumeLetter(path));

            // Linear scan over every master on the volume, compared ignoring case.
            foreach (string masterPath in volumeMastersMap[volume].Values)
            {
                if (string.Compare(path, masterPath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }

            return false;

        }

        public string GetHardLinkGroupMaster(char volume, long index)
        {
            return volumeMastersMap[char.ToLower(volume)][index];
        }

        public string GetHardLinkGroupMaster(string slavePath)
        {
            // The Dictionary indexer throws KeyNotFoundException for a path that is in no group.
            long index = nameToIndexMap[slavePath];
            var volume = PathUtils.PathVolumeLetter(slavePath);
            return GetHardLinkGroupMaster(volume, index);
        }
    }
}
