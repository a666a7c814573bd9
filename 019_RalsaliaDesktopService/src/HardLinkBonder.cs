/*
 * Reconciles the future hard link steward with the groups recorded in the delta steward. For each
 * group it takes the master from the delta bouncer, purges the other paths (slaves) from the
 * future steward and re-registers them under the file index of the master's actual file. Unless
 * migrating, it also asks the pivot drafter to recreate each slave as a hard link to the master
 * after boot. A master counts as in VSS when no delta manifest node with content has its path. Its
 * index is then read from the snapshot copy. Otherwise it is read from the staging area copy. Go
 * builds this master set completely before bonding any group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class HardLinkBonder
    {
        #region Fields

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(HardLinkBonder));

        /// <summary>
        /// Filled with every group master, then trimmed of paths the delta manifest carries content
        /// for. Compared ignoring case.
        /// </summary>
        private readonly HashSet<string> mastersNotInDelta = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private IPivotDrafter pivotDrafter;
        private Desktop.Common.IHardLinkSteward futureSteward;
        private Desktop.Common.IHardLinkSteward deltaSteward;
        private IVssSnapshot vssSnapshot;
        private IPathTranslator stagingDemux;
        private IStreamingManifest deltaManifest;
        private Common.IHardLinkBouncer deltaBouncer;
        private Common.IWin32FileSystem win32FileSystem;
        private bool isMigration;

        #endregion

        #region Public Methods

        public static void Bond(IPivotDrafter pivotDrafter, Common.IHardLinkSteward futureSteward)
        {
            new HardLinkBonder(pivotDrafter, futureSteward, false).Go();
        }

        public static void BondForMigration(IPivotDrafter pivotDrafter, Common.IHardLinkSteward futureSteward)
        {
            new HardLinkBonder(pivotDrafter, futureSteward, true).Go();
        }

        #endregion

        #region Private Methods

        private HardLinkBonder(IPivotDrafter pivotDrafter, Common.IHardLinkSteward futureSteward, bool isMigration)
        {
            var t = T.Self;
            var catalog = t.GetManifestCatalog();
            this.pivotDrafter = pivotDrafter;
            this.futureSteward = futureSteward;
            deltaSteward = catalog.DeltaHardLinkSteward;
            deltaManifest = catalog.DeltaManifest;
            deltaBouncer = catalog.DeltaHardLinkBouncer;
            vssSnapshot = t.GetVssSnapshot();
            stagingDemux = t.CreateStagingAreaDemux();
            win32FileSystem = t.GetWin32FileSystem();
            this.isMigration = isMigration;
        }

        private void Go()
        { 
            // Without a delta steward there are no groups to bond and the future steward is left
            // untouched.
            if (deltaSteward == null)
            {
                logger.DebugFormat("Bond : DeltaHardLinkSteward is null, not bonding anything");
                return;
            }

            var deltaMap = deltaSteward.GetHardLinkVolumeMap();
            // Must finish before the bonding loop, because SafeCorrectFutureSteward decides VSS or
            // staging from this set.
            CollectMastersInDelta(deltaMap);

            foreach (char volume in deltaMap.Keys)
            {
                BondIndexMap(volume, deltaMap[volume]);
            }
        }

        private void CollectMastersInDelta(HardLinkVolumeMap map)
        {
            CollectAllMasters(map);
            // Order matters: masters are added first and only then removed, so a master with delta
            // content never stays in the set.
            FilterMastersWithDelta();
        }

        private void FilterMastersWithDelta()
        {
            foreach (ManifestNode node in deltaManifest)
            {
                // Nodes whose content is None leave the path in the set, so such a master is still
                // read from VSS.
                if (node.Content != ManifestContent.None)
                {
                    mastersNotInDelta.Remove(node.Path);
                }
            }
        }

        private void CollectAllMasters(HardLinkVolumeMap map)
        {
            foreach (char volume in map.Keys)
            {
                HardLinkIndexMap indexMap = map[volume];
                foreach (long index in indexMap.Keys)
                {
                    // The index here is the delta map's group key. The bouncer lower-cases the
                    // volume letter for the lookup.
                    string master = deltaBouncer.GetHardLinkGroupMaster(volume, index);
                    mastersNotInDelta.Add(master);
                }
            }
        }

        private void BondIndexMap(char volume, HardLinkIndexMap indexMap)
        {
            foreach (long index in indexMap.Keys)
            {
                BondHardLinkGroup(indexMap[index], volume, index);
            }
        }

        private void BondHardLinkGroup(HashSet<string> paths, char volume, long index)
        {
            string master = deltaBouncer.GetHardLinkGroupMaster(volume, index);

            // Slaves are the group minus its master. A one-path group, or an empty one, gives no
            // slaves and is skipped below.
            HashSet<string> slaves = CopyExceptOne(paths, master);
            if (slaves.Count == 0)
            {
                return;
            }

            // Slaves leave the future steward before being re-added under the master's real index,
            // so they do not remain under a stale index.
            futureSteward.PurgePaths(slaves);

            // If this correction fails with a Win32Exception, CreateSlaves below still runs.
            SafeCorrectFutureSteward(master, slaves, paths);
            CreateSlaves(master, slaves);
        }

        private HashSet<string> CopyExceptOne(HashSet<string> original, string exception)
        {
            var copy = new HashSet<string>(original);
            copy.Remove(exception);
            return copy;
        }

        private void SafeCorrectFutureSteward(string master, IEnumerable<string> slaves, IEnumerable<string> paths)
        {
            // True when the master has no delta content, meaning its file is read from the VSS
            // snapshot rather than the staging area.
            bool inVss = mastersNotInDelta.Contains(master);
            try
            {
                CorrectFutureSteward(inVss, master, slaves, paths);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                logger.ErrorFormat(
                    "Failed correcting future steward: {0}, master: {1}, inVss: {2}",
                    e.Message, master, inVss);
                T.Self.GetEventLogger().Log(
                    EventLogEntryType.Warning, EventCodes.MajorCode.FAILED_TO_PROCESS_HARDLINK,
                    EventCodes.MinorCode.NONE, master);
                // Only a VSS-sourced master is checked against the snapshot. Staging failures are
                // just logged.
                if (inVss)
                {
                    vssSnapshot.Validate(master);
                }
            }
        }

        private void CorrectFutureSteward(bool inVss, string master, IEnumerable<string> slaves, IEnumerable<string> paths)
        {
            if (inVss)
            {
                // The master keeps its existing future steward entry, and only the slaves join it
                // under the snapshot file's index.
                futureSteward.AddToIndex(GetVssFileIndex(master), slaves);
            }
            else
            {
                // The master's old entry is purged, and the whole group, master included, is added
                // under the staging file's index.
                futureSteward.PurgePaths(new[] { master });
                futureSteward.AddToIndex(GetStagingFileIndex(master), paths);
            }
        }

        private long GetVssFileIndex(string path)
        {
            var fullPath = vssSnapshot.VssPath(path);
            return GetFileIndex(fullPath);
        }

        private long GetStagingFileIndex(string path)
        {
            var fullPath = stagingDemux.TranslatePath(path);
            return GetFileIndex(fullPath);
        }

        private long GetFileIndex(string fullPath)
        {
            long index;
            int attributes;
            FileAttributes fileAttr;
            FILETIME writeTime, changeTime;
            // Only the file index output is used. Attributes and times are discarded.
            win32FileSystem.GetHardLinkInfo(fullPath, out index, out attributes, out fileAttr, out writeTime,
                out changeTime);
            return index;
        }

        private void CreateSlaves(string master, IEnumerable<string> slaves)
        {
            // Migration still corrects the future steward above but schedules no hard link
            // creation.
            if (isMigration)
            {
                return;
            }

            foreach (var slave in slaves)
            {
                logger.VerboseFormat("BondHardLinkGroup : depositing hard link creation from {0} to {1}", slave, master);
                pivotDrafter.MakeHardLinkAfterBoot(master, slave);
            }
        }
        #endregion
    }
}
