/*
 * Empties and deletes directory trees on disk, with a caller-supplied predicate that can spare
 * individual entries. Each entry checks the quit event and the I/O throttler before it is handled.
 * Files and reparse points are deleted where they are. Directories are first emptied through
 * T.Self.ClearDirectoryContents, then decrypted if encrypted, then deleted. Failures on single
 * entries are logged and skipped, while NukePath falls back to eviction when it cannot delete the
 * root.
 */
using System;
using System.ComponentModel;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.Win32Defs;

namespace Ralsalia.Desktop.Service
{
    public class DirectoryScrub
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(DirectoryScrub));
 
        public static void ClearDirectoryContents(string path, ShouldNotDeletePredicate shouldNotDeletePredicate)
        {
            try
            {
                // A path that does not exist is a no-op. A Win32Exception during the walk ends the
                // scrub for this path and is only logged; other exceptions propagate.
                if (T.Self.GetWin32FileSystem().Exists(path))
                {
                    UnsafeClearDirectoryContents(path, shouldNotDeletePredicate);
                }
            }
            catch (Win32Exception e)
            {
                logger.DebugFormat("Error while scrubbing: {0} ({1})", path, e.Message);
            }
        }

        public static void RecursiveDirectoryDelete(string directory)
        {
            ClearDirectoryContents(directory);
            // Contents are cleared before the root is deleted, so the final delete targets a
            // directory already emptied as far as possible.
            NukePath(directory);
        }

        public static void ClearDirectoryContents(string directory)
        {
            T.Self.ClearDirectoryContents(directory, ShouldAlwaysDelete);
        }

        public static bool ShouldAlwaysDelete(string translatedPath)
        {
            // This predicate answers "should not delete", so returning false means every entry is
            // deleted.
            return false;
        }

        public static void NukePath(string path)
        {
            try
            { 
                T.Self.GetWin32FileSystem().DeletePath(path);
            }
            catch (Exception e)
            {
                logger.DebugFormat("Failed deleting {0}: {1}. Trying to evict.", path, e.Message);
                // When deletion fails the path is evicted instead. Unlike SafeDeletePath, this
                // step is not caught here.
                T.Self.EvictPath(path);
            }
        }

        private static void UnsafeClearDirectoryContents(string path, ShouldNotDeletePredicate shouldNotDeletePredicate)
        {
            foreach (var info in T.Self.GetDirectoryEnumerable(path))
            {
                // Checked per entry, so a shutdown can interrupt a long scrub between items.
                T.Self.GetQuitEvent().CheckQuitEvent();
                T.Self.GetThrottler().ThrottleIo();
                ClearFileSystemEntry(path, shouldNotDeletePredicate, info);
            }
        }

        private static void ClearFileSystemEntry(string path, ShouldNotDeletePredicate shouldNotDeletePredicate,
            FileSystemEntryInfo info)
        {
            var fullPath = Ralsalia.Common.PathUtils.FullPath(path, info.cFileName); 
            // Reparse points are deleted as single entries, even when they are directories, so the
            // walk never descends through them.
            if (IsFile(info) || IsReparse(info))
            {
                DeleteIfNeeded(fullPath, shouldNotDeletePredicate);
            } else { 
                HandleDirectory(fullPath, shouldNotDeletePredicate, info);
            }
        }

        private static bool IsFile(FileSystemEntryInfo info)
        {
            return (info.dwFileAttributes & Win32Defs.FILE_ATTRIBUTE_DIRECTORY) == 0;
        }

        private static bool IsReparse(FileSystemEntryInfo entry)
        {
            return (entry.dwFileAttributes & Win32Defs.FILE_ATTRIBUTE_REPARSE_POINT) != 0;
        }

        private static void DeleteIfNeeded(string path, ShouldNotDeletePredicate shouldNotDeletePredicate)
        {
            if (shouldNotDeletePredicate.Invoke(path))
            {
                return;
            }

            SafeDeletePath(path);
        }

        private static void HandleDirectory(string path, ShouldNotDeletePredicate shouldNotDeletePredicate, 
            FileSystemEntryInfo info)
        {
            // Children go first so that the directory is empty by the time DeleteIfNeeded tries to
            // remove it.
            T.Self.ClearDirectoryContents(path, shouldNotDeletePredicate);
            if (IsEncrypted(info))
            {
                // An encrypted directory is decrypted before its deletion is attempted; a failed
                // decryption is only logged.
                SafeDecryptDir(path);
            }
            DeleteIfNeeded(path, shouldNotDeletePredicate);
        }

        private static bool IsEncrypted(FileSystemEntryInfo info)
        {
            return (info.dwFileAttributes & Win32Defs.FILE_ATTRIBUTE_ENCRYPTED) != 0;
        }

        private static void SafeDecryptDir(string path)
        {
            try
            {
                // decrypt dir
                T.Self.GetWin32FileSystem().DecryptFile(path);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to decrypt directory {0}: {1}", path, e.Message);
            }
        }

        private static void SafeDeletePath(string path)
        {
            try
            {
                T.Self.GetWin32FileSystem().DeletePath(path);
            }
            catch (Exception e)
            {
                // eviction would have been too aggressive
                logger.DebugFormat("Failed deleting {0}: {1}, skipping.", path, e.Message);
            }
        }
    }
}
