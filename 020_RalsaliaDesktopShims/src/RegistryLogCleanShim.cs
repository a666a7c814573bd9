/*
 * Before a commit, schedules the companion files of each registry hive for deletion after boot.
 * These are the files in the hive's folder whose names start with the hive file's name, excluding
 * the hive itself and any directory. OnPreCommit stores the pivot drafter and operation, then
 * cleans the computer hives and a user hive set chosen by the operation. A failure on one hive is
 * logged and the remaining hives are still processed.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using PathUtils = Ralsalia.Common.PathUtils;

namespace Ralsalia.Desktop.Shims
{
    public class RegistryLogCleanShim : IOnPreCommit
    {
        private static readonly ILogger logger =
            LogFactory.GetLogger(typeof (RegistryLogCleanShim));

        /// <summary>
        /// Both helpers are obtained once per instance, when it is constructed. pivotDrafter and
        /// commitOperation come from each OnPreCommit call, so Initialize must run before Go,
        /// because cleaning uses the stored drafter.
        /// </summary>
        private IBeeKeeper beeKeeper = T.Self.CreateBeeKeeper();
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();

        private IPivotDrafter pivotDrafter;

        private CommitOperation commitOperation;

        public void OnPreCommit(CommitParameters parameters)
        {
            Initialize(parameters);
            Go();
        }

        private void Initialize(CommitParameters parameters)
        {
            pivotDrafter = parameters.PivotDrafter;
            commitOperation = parameters.Operation;
        }

        private void Go()
        {
            CleanHives(beeKeeper.GetComputerHivePaths());
            CleanRelevantUserHives();
        }

        /// <summary>
        /// A migration cleans the built-in user profile hives; every other operation cleans the
        /// regular user hives.
        /// </summary>
        private void CleanRelevantUserHives()
        {
            switch (commitOperation)
            {
                case CommitOperation.Migration:
                    CleanHives(beeKeeper.GetBuiltinUserProfileHivePaths());
                    break;
                default:
                    CleanHives(beeKeeper.GetUserHivePaths());
                    break;
            }
        }

        /// <summary>
        /// Directories and the hive file itself are skipped, with the name compared ignoring case.
        /// </summary>
        private static bool IgnoredEntry(Win32Defs.FileSystemEntryInfo info, string fileName)
        {
            return FileInformation.IsDirectory(info) || String.Compare(info.cFileName, fileName, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private void CleanHives(string[] hives)
        {
            foreach (var hive in hives)
            {
                SafeCleanHive(hive);
            }
        }

        /// <summary>
        /// Missing hive paths are skipped. Any exception is caught here, so one failing hive does
        /// not stop the loop in CleanHives.
        /// </summary>
        private void SafeCleanHive(string path)
        {
            try
            {
                if (!win32FileSystem.FileExists(path))
                {
                    logger.TraceFormat("Skipping SafeCleanHive for {0} because it does not exist", path);
                    return;
                }
                T.Self.CleanHiveLogs(path, pivotDrafter);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("SafeCleanHive error {0}", ex.Message);
                logger.Trace(ex.ToString());
            }
        }

        /// <summary>
        /// Example: for a hive at ...\config\SOFTWARE the pattern is SOFTWARE*, so SOFTWARE.LOG1 is
        /// scheduled for deletion after boot, while SOFTWARE itself is skipped by IgnoredEntry.
        /// </summary>
        public static void CleanHiveLogs(string path, IPivotDrafter pivotDrafter)
        {
            var directoryPath = PathUtils.DirName(path);
            var fileName = PathUtils.FileName(path);
            var pattern = fileName + "*";
            foreach (var info in T.Self.GetDirectoryEnumerable(directoryPath, pattern))
            {
                if (IgnoredEntry(info, fileName))
                {
                    continue;
                }
                var fullPath = PathUtils.FullPath(directoryPath, info.cFileName);
                logger.TraceFormat("Deleting after boot: {0}", fullPath);
                pivotDrafter.DeleteAfterBoot(fullPath);
            }
        }
    }
}
