/*
 * Merges two per-volume hard link maps into a new map. Every group from the left map is kept. A
 * group from the right map is added only when none of its paths is already in a left group and
 * none is among the files that a Windows 8.1 changeset image places under the future WinSxS
 * directory. The constructor handles the left side: it builds the WinSxS file set, copies each
 * left group into the result and records its paths. Go then filters and appends the right groups.
 * Groups are renumbered with a running counter, so neither map's file indexes survive.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Service
{
    public class HardLinkAdder
    {
        #region Fields

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(HardLinkAdder));

        /// <summary>
        /// Union of every path in every left group. It uses the default comparer, so the overlap
        /// test against right groups is case-sensitive, unlike the WinSxS set below.
        /// </summary>
        private HashSet<string> leftPaths = new HashSet<string>();
        private HardLinkVolumeMap right;
        private HardLinkVolumeMap result = new HardLinkVolumeMap();
        /// <summary>
        /// Shared counter for both sides, starting at 0 and bumped per added group. With three left
        /// groups they get 0, 1 and 2, and the first right group that survives gets 3.
        /// </summary>
        private long fakeIndexId;
        private string futureWinsxsPath;
        /// <summary>
        /// Stays empty when there is no changeset image or it is not Windows 8.1. In that case
        /// OverlapsWithChangesetImageWinsxs skips every group.
        /// </summary>
        private HashSet<string> changesetImageWinsxsFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Public Methods

        public static HardLinkVolumeMap AddDisjointHardLinks(
            HardLinkVolumeMap left, HardLinkVolumeMap right, IImageIngredients changesetImage)
        {
            // With no left map, the right map object itself is returned, without renumbering or
            // the WinSxS filter.
            if (left == null)
            {
                return right;
            }
            return new HardLinkAdder(left, right, changesetImage).Go();
        }

        #endregion

        #region Private Methods

        private HardLinkAdder(HardLinkVolumeMap left, HardLinkVolumeMap right, IImageIngredients changesetImage)
        {
            // Runs first so the WinSxS set is ready before Go filters the right groups.
            BuildChangesetImageWinsxsFiles(changesetImage);

            this.right = right;

            foreach (char volume in left.Keys)
            {
                foreach (HashSet<string> group in left[volume].Values)
                {
                    AddGroupToResult(volume, group);
                    leftPaths.UnionWith(group);
                }
            }
        }

        private void BuildChangesetImageWinsxsFiles(IImageIngredients changesetImage)
        {
            if (changesetImage == null)
            {
                return;
            }

            // The build is detected by "winblue" appearing anywhere in BuildLabEx, ignoring case.
            if (!IsWin81(changesetImage))
            {
                logger.DebugFormat(
                    "Not in Windows 8.1 ({0}), base layer WinSxS entries " +
                        "may be overridden by CVD hard link groups", 
                    changesetImage.Inventory.BuildLabEx);
                return;
            }

            // The prefix must be set before the manifest scan below, because IsChildFileOfWinsxs
            // compares against it.
            BuildFutureWinsxsPath();
            foreach (ManifestNode node in changesetImage.Manifest)
            {
                if (IsChildFileOfWinsxs(node))
                {
                    changesetImageWinsxsFiles.Add(node.Path);
                }
            }
        }

        private static bool IsWin81(IImageIngredients changesetImage)
        {
            return changesetImage.Inventory.BuildLabEx.IndexOf("winblue", StringComparison.OrdinalIgnoreCase) != -1;
        }

        private void BuildFutureWinsxsPath()
        {
            futureWinsxsPath = PathUtils.FullPath(T.Self.GetFutureSystem().WindowsDirectory, @"\winsxs");
        }

        private bool IsChildFileOfWinsxs(ManifestNode node)
        {
            if (node.Type != EntryType.File)
            {
                return false;
            }
            // A plain case-insensitive prefix test on the full path string. Directories were
            // already excluded above.
            return node.Path.StartsWith(
                futureWinsxsPath, StringComparison.OrdinalIgnoreCase);
        }

        private HardLinkVolumeMap Go()
        {
            foreach (char volume in right.Keys)
            {
                AddGroupsFromVolume(volume);
            }
            return result;
        }

        private void AddGroupsFromVolume(char volume)
        {
            foreach (HashSet<string> group in right[volume].Values)
            {
                // One shared path drops the whole group. Right group {a, b} with b in a left group
                // is skipped entirely, so a is not added either.
                if (leftPaths.Overlaps(group) || OverlapsWithChangesetImageWinsxs(group))
                {
                    continue;
                }
                AddGroupToResult(volume, group);
            }
        }

        private bool OverlapsWithChangesetImageWinsxs(HashSet<string> group)
        {
            if (changesetImageWinsxsFiles.Count == 0)
            {
                return false;
            }

            foreach (var path in group)
            {
                if (changesetImageWinsxsFiles.Contains(path))
                {
                    return true;
                }
            }

            return false;
        }

        private void AddGroupToResult(char volume, IEnumerable<string> group)
        {
            // Creates the per-volume index map on first use, so volumes appear in the result only
            // if at least one group is added for them.
            if (!result.ContainsKey(volume))
            {
                result[volume] = new HardLinkIndexMap();
            }

            // Stores a new set copied from the group, using the default comparer, so the result
            // does not share sets with either input map.
            result[volume][fakeIndexId] = new HashSet<string>(group);
            fakeIndexId++;
        }

        #endregion
    }
}
