using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Gives a file a chosen short name, first moving that name off any other file in the same
    /// directory that already holds it.
    /// </summary>
    public class ShortNameEnforcer
    {
        public static void ForceShortName([SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string")] string path, string shortName)
        {
            new ShortNameEnforcer().Go(path, shortName);
        }

        public ShortNameEnforcer()
        {
            win32FileSystem = Self.GetWin32FileSystem();
        }

        public void Go(string path, string shortName)
        {
            // The comparison ignores case, so a name that differs only in letter case counts as
            // already set.
            if (AlreadyHasShortName(path, shortName))
            {
                logger.VerboseFormat("Path {0} already has short name {1}, doing nothing.", path, shortName);
                return;
            }
            // Setting a short name that another file already holds would fail, so the holder must
            // give it up first.
            VacateShortName(path, shortName);
            win32FileSystem.SetShortName(path, shortName);
        }

        #region Private members

        private static ILogger logger = LogFactory.GetLogger(typeof(ShortNameEnforcer));
        private const string miragePostfix = "_MIRAGE_POSTFIX";

        private const uint FileGenericWrite = 0x00120116;
        private const uint NoSharing = 0;
        private const uint CreateAlways = 2;
        private const uint FileFlagBackupSemantics = 0x02000000;

        private IWin32FileSystem win32FileSystem;

        private bool AlreadyHasShortName(string path, string shortName)
        {
            string currentShortName = win32FileSystem.GetShortName(path);
            return string.Equals(currentShortName, shortName, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is awful, but better than changing the sacred Win32FileStream so soon before release.
        /// 
        /// We should really be able to set the name on a handle of the file, but we don't currently have such an API.
        /// </summary>
        /// <param name="shortName"></param>
        private void VacateShortName(string targetPath, string shortName)
        {
            // We have to make sure the short name is free before we set it on the target

            // Maybe the path that already has the desired short name is any file in the parent directory...
            string conflictingPath = PathUtils.FullPath(PathUtils.DirName(targetPath), shortName);

            if (!win32FileSystem.Exists(conflictingPath))
            {
                logger.VerboseFormat("Path {0} doesn't exist, don't need to vacate.", conflictingPath);
                return;
            }

            string shortNameToFree;
            // Create our own private copy
            string path = targetPath + miragePostfix;
            // Creating a scratch file next to the target makes the file system generate a fresh
            // short name. That unused name is then handed to the conflicting file.
            using (SafeFileHandle handle = CreateFile(path))
            {
                shortNameToFree = win32FileSystem.GetShortNameByHandle(handle.DangerousGetHandle());
            }
            // You have to close the handle before deleting the file, right?
            win32FileSystem.DeleteFile(path);
            // Free the original short name
            logger.VerboseFormat("Setting short name {0} on file {1} to vacate the conflicting short name for the benefit of {2}.",
                shortNameToFree, conflictingPath, targetPath);
            win32FileSystem.SetShortName(conflictingPath, shortNameToFree);
        }

        private SafeFileHandle CreateFile(string path)
        {
            // CreateAlways overwrites a leftover scratch file from an earlier run. Backup
            // semantics allows the handle to be opened on a directory path as well.
            return win32FileSystem.CreateFile(path,
                            FileGenericWrite,
                            NoSharing, System.IntPtr.Zero, CreateAlways,
                            FileFlagBackupSemantics);
        }

        #endregion
    }
}
