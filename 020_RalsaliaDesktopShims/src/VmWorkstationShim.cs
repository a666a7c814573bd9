/*
 * Runs before a commit and applies only to an image download that carries a change-set image. For
 * such a download it restores one driver's service key and file when the merged software hive
 * shows the workstation install and the new BI software hive shows the tools install. OnPreCommit
 * filters the operation, and Initialize copies the hive paths and the pivot drafter from the
 * commit parameters. Go then checks both installs before cloning services\vmci from the original
 * system hive over the merged one and undoing the pending after-boot move of drivers\vmci.sys. Any
 * exception is logged as a warning and does not stop the commit.
 */
using System;
using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Common;
using Microsoft.Win32;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Shims
{
    public class VmWorkstationShim : IOnPreCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VmWorkstationShim));

        /// <summary>
        /// Filled by Initialize on each qualifying OnPreCommit call and read by the helper methods,
        /// so Initialize must run before Go.
        /// </summary>
        private string mergedSystemHive;
        private string origSystemHive;
        private string mergedSoftwareHive;
        private string newBiSoftwareHive;

        private string systemPath;

        private IPivotDrafter pivotDrafter;


        public void OnPreCommit(CommitParameters commitParameters)
        {
            // Every other operation, and a download without a change-set image, returns without
            // touching any hive.
            if (commitParameters.Operation != CommitOperation.DownloadImage)
            {
                return;
            }
            if (commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage == null)
            {
                return;
            }

            try
            {
                Initialize(commitParameters);
                Go();
            }
            catch (Exception ex)
            {
                // Failures are downgraded to a warning so the commit goes on.
                logger.WarnFormat("OnPreCommit failed: {0}", ex.ToString());
            }
        }

        private void Initialize(CommitParameters commitParameters)
        {
            newBiSoftwareHive = commitParameters.LoadedNewBiSoftwareHive;
            mergedSystemHive = commitParameters.LoadedMergedSystemHive;
            mergedSoftwareHive = commitParameters.LoadedMergedSoftwareHive;
            origSystemHive = commitParameters.LoadedOrigSystemHive;
            pivotDrafter = commitParameters.PivotDrafter;
            systemPath = T.Self.GetFutureSystem().SystemDirectory;
        }

        private void Go()
        {
            if (!VmWorkstationInstalledInMerged())
            {
                logger.Trace("VMware Workstation is not installed in merged machine, doing nothing");
                return;
            }

            if (!VmToolsInstalledInBi())
            {
                logger.Trace("VMware Tools is not installed in the new BI, doing nothing");
                return;
            }

            // The key is cloned before the file move is undone; both steps run only when both
            // install checks passed.
            MergeKeys("services\\vmci");
            UndoMove("drivers\\vmci.sys");
        }

        private void MergeKeys(string keyPath)
        {
            string origKeyPath = PathUtils.FullPath(origSystemHive, keyPath);
            string mergedKeyPath = PathUtils.FullPath(mergedSystemHive, keyPath);
            T.Self.CloneSubtree(origKeyPath, mergedKeyPath);
        }

        private void UndoMove(string targetSuffix)
        {
            // systemPath is the future system directory, so the target becomes that directory
            // joined with drivers\vmci.sys.
            string target = PathUtils.FullPath(systemPath, targetSuffix);
            logger.TraceFormat("Undo move file: {0}", target);
            pivotDrafter.UndoMoveFileAfterBoot(target);
        }

        private bool VmWorkstationInstalledInMerged()
        {
            return KeyExistsIn32or64(mergedSoftwareHive, @"VMware, Inc.\VMware Workstation");
        }

        private bool VmToolsInstalledInBi()
        {
            // Since vmci.sys always has the same specific version as the VmTools (plugins/common/services),
            // if *one* in BI is installed - we can assume it will have vmci.sys removed from drivers and
            // that its VMware-drivers.inf and VMware-drivers.xml will be available to us at C:\Windows\System32\DriverStore\FileRepository
            // if we need to deal with those files.
            return KeyExistsIn32or64(newBiSoftwareHive, @"VMware, Inc.\VMware Tools");
        }

        private bool KeyExistsIn32or64(string prefix, string suffix)
        {
            // Checks the plain path first and then the Wow6432Node copy, so either registry layout
            // counts as installed.
            return KeyExists(prefix, suffix) ||
                   KeyExists(prefix, PathUtils.FullPath(@"\Wow6432Node", suffix));
        }

        private bool KeyExists(string prefix, string suffix)
        {
            string path = PathUtils.FullPath(prefix, suffix);
            try
            {
                using (INativeKey instance = OpenKey(path))
                {
                    // A null key counts as absent, and so does any exception, after a warning.
                    return instance != null;
                }
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to open key {0}, error {1}", path, ex);
                return false;
            }
        }

        private INativeKey OpenKey(string keyPath)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.Read);
        }
    }
}
