/*
 * Copies a directory tree to a new location. Each directory is recreated with its security and
 * attributes, and each file is copied with its metadata. CloneDir creates the destination
 * directory first, then walks the source entries, recursing into subdirectories and copying files.
 * Before each entry it checks the quit event and throttles I/O, so a long copy can be stopped
 * between entries and is paced. A failure to copy a single file or to set a directory's security
 * is logged and the walk continues. Other failures, such as creating a directory or copying
 * attributes, propagate to the caller.
 */
using System.IO;
using System.Security.Principal;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.Win32Defs;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class DirectoryCloner : IDirectoryCloner
    {
        public DirectoryCloner()
        {
            // The machine SID is read once and given to every ACL copy, which specializes the
            // copied security with it.
            localMachineSid = T.Self.GetMachineSid();
            win32Security = T.Self.GetWin32Security();
            win32FileSystem = T.Self.GetWin32FileSystem();
        }

        public void CloneDir(string source, string dest)
        {
            CloneDirectoryNonRecursive(source, dest);

            foreach (var entry in T.Self.GetDirectoryEnumerable(source, "*"))
            {
                // The quit check runs once per entry at every level of recursion, so a quit
                // request takes effect between entries.
                T.Self.GetQuitEvent().CheckQuitEvent();
                T.Self.GetThrottler().ThrottleIo();
                HandleFileSystemEntry(source, dest, entry);
            }
        }

        private void HandleFileSystemEntry(string source, string dest, FileSystemEntryInfo entry)
        {
            var entryName = entry.cFileName;
            if (IsDirectory(entry))
            {
                // Directories with the reparse-point bit set are neither followed nor recreated in
                // the destination; reparse-point files still go through SafeCloneFile.
                if ((entry.dwFileAttributes & (uint) FileAttributes.ReparsePoint) == 0)
                {
                    CloneDir(PathUtils.FullPath(source, entryName), PathUtils.FullPath(dest, entryName));
                }
            }
            else
            {
                SafeCloneFile(source, dest, entryName);
            }
        }

        private void SafeCloneFile(string source, string dest, string entryName)
        {
            try
            {
                CloneFile(source, dest, entryName);
            }
            catch (System.Exception e)
            {
                logger.WarnFormat("Failed to clone to {0}, error: {1}", dest, e.Message);
                logger.Trace(e.ToString());
            }
        }

        private static bool IsDirectory(FileSystemEntryInfo entry)
        {
            return !((entry.dwFileAttributes & (uint) FileAttributes.Directory) == 0);
        }

        private void CloneDirectoryNonRecursive(string source, string dest)
        {
            win32FileSystem.CreateDirectory(dest);
            // ACL failures are caught inside CopyAcls, so attributes are still copied even when
            // the security could not be set.
            CopyAcls(source, dest);
            CopyAttributes(source, dest);
        }

        private void CopyAttributes(string source, string dest)
        {
            var attributes = win32FileSystem.GetFileAttributes(source);
            win32FileSystem.SetFileAttributes(dest, attributes);
        }

        private void CopyAcls(string source, string dest)
        {
            try
            {
                win32Security.CopyAndSpecializeFileSecurity(source, dest, localMachineSid);
            }
            catch (System.Exception e)
            {
                logger.WarnFormat("Failed to set file security for {0}, error: {1}", dest, e.Message);
                logger.Trace(e.ToString());
            }
        }

        private void CloneFile(string source, string dest, string fileName)
        {
            var sourceFilePath = PathUtils.FullPath(source, fileName);
            var destFilePath = PathUtils.FullPath(dest, fileName);
            win32FileSystem.CloneFileWithMeta(sourceFilePath, destFilePath);
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DirectoryCloner));
        private SecurityIdentifier localMachineSid;
        private IWin32FileSystem win32FileSystem;
        private IWin32Security win32Security;
    }
}
