/*
 * When the system partition holds EFI\Microsoft\Boot\BCD, edits a copy of that store and schedules
 * the copy to replace the original after boot. FixBcdForUefi builds an instance that locates the
 * system partition and file system, and RemoveIsolatedContext then unloads the live store and
 * copies the file to MirageBcd on the same partition. The copy is loaded under the hive name
 * "MirageBcd", and NukeMatchingBcdElement is asked to act on element 16000060 for objects whose
 * 12000002 element maps to "winload". Finally the pivot drafter is asked to move the copy over the
 * original after boot. If the EFI store file is missing, nothing is changed.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    public class FixBcdForUefi
    {
        public static void FixBcdUefi(IPivotDrafter pivotDrafter, IPreCommitReport preCommitReport, OSVersion futureOsVersion)
        {
            var fixer = new FixBcdForUefi(preCommitReport, pivotDrafter);
            fixer.RemoveIsolatedContext();
        }

        private void RemoveIsolatedContext()
        {
            var efiBcdPath = GlobalRootSystemPartitionPath(@"EFI\Microsoft\Boot\BCD");
            if (!win32FileSystem.FileExists(efiBcdPath))
            {
                // A missing file is treated as a non-EFI target and is logged at debug level only.
                logger.DebugFormat("Didn't find EFI bcd, target is probably not EFI (path: {0})", efiBcdPath);
                return;
            }

            T.Self.GetBcdUtils().UnloadLiveBcd();

            var newEfiBcdPathForPrepared = GlobalRootSystemPartitionPath("MirageBcd");
            CopyBcdFile(efiBcdPath, newEfiBcdPathForPrepared);
            LoadNewBcdAndFix(newEfiBcdPathForPrepared);
            MoveNewBcdFileOnBoot();
        }

        private void LoadNewBcdAndFix(string newEfiBcdPath)
        {
            // The copy is loaded under "MirageBcd" because
            // RemoveIsolatedContextForAllWinloadObjects builds its Objects path from that name; it
            // stays loaded only for the edit.
            using (var newBcd = T.Self.CreateLoadedHive("MirageBcd", newEfiBcdPath))
            {
                RemoveIsolatedContextForAllWinloadObjects();
            }
        }

        private void CopyBcdFile(string efiBcdPath, string newEfiBcdPath)
        {
            logger.TraceFormat("Copying {0} -> {1}", efiBcdPath, newEfiBcdPath);
            win32FileSystem.CopyFile(efiBcdPath, newEfiBcdPath, false);
        }

        private void MoveNewBcdFileOnBoot()
        {
            // Unlike the copy step, these paths lack the \\?\GLOBALROOT prefix; they are not
            // opened here but are handed to the pivot drafter for the move after boot.
            var newEfiBcdPath = PathUtils.FullPath(systemPartitionPathVistaOrHigher, "MirageBcd");
            var efiBcdPath = PathUtils.FullPath(systemPartitionPathVistaOrHigher, @"EFI\Microsoft\Boot\BCD");

            pivotDrafter.MovePriorityFileAfterBootNotPrepended(newEfiBcdPath, efiBcdPath);
        }

        private void RemoveIsolatedContextForAllWinloadObjects()
        {
            var objectsPrefix = PathUtils.FullPath("MirageBcd", "Objects");
            var oldApplicationPathToOsLoaderMapping = new Dictionary<string, string>();
            // The mapping key 12000002 with value "winload" and the target element 16000060 are
            // passed together, so only objects matching that mapping are affected.
            oldApplicationPathToOsLoaderMapping["12000002"] = "winload";
            T.Self.GetBcdUtils().NukeMatchingBcdElement(objectsPrefix, "16000060", oldApplicationPathToOsLoaderMapping);
        }

        private string GlobalRootSystemPartitionPath(string path)
        {
            // Example: "EFI\Microsoft\Boot\BCD" becomes \\?\GLOBALROOT, then the system partition
            // path, then EFI\Microsoft\Boot\BCD, which addresses the partition by device path
            // without a drive letter.
            return PathUtils.FullPath(@"\\?\GLOBALROOT", systemPartitionPathVistaOrHigher, path);
        }

        private FixBcdForUefi(IPreCommitReport reporter, IPivotDrafter pivotDrafter)
        {
            systemPartitionPathVistaOrHigher = T.Self.SeekSystemPartitionPath();
            win32FileSystem = T.Self.GetWin32FileSystem();
            this.pivotDrafter = pivotDrafter;
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(FixBcdForUefi));

        private IWin32FileSystem win32FileSystem;
        private string systemPartitionPathVistaOrHigher;
        private IPivotDrafter pivotDrafter;
    }
}
