/*
 * Moves a path into the eviction directory for that path, under a new GUID as its name. The first
 * overload tolerates a missing source and rethrows other Win32 errors. The second catches
 * FileWin32Exception, schedules the move through the pivot drafter for after boot and reports
 * through shouldReboot that a reboot is needed.
 */
using System.ComponentModel;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class Evictor
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(Evictor));

        public static void EvictPath(string path)
        {
            string tempPath = EvictionPath(path);
            logger.TraceFormat("Evicting {0} to {1}", path, tempPath);
            IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();
            try
            {
                fileSystem.MoveFile(path, tempPath);
            }
            catch (Win32Exception ex)
            {
                // Error 2 or 3 means there was nothing to move. It is logged with file and
                // directory existence checks instead of thrown.
                if (ex.NativeErrorCode == 2 /*ERROR_FILE_NOT_FOUND*/ || ex.NativeErrorCode == 3 /*ERROR_PATH_NOT_FOUND*/)
                {
                    logger.DebugFormat("EvictPath: file {0} not found ({1}:{2}), File exists: {3}, Directory exists: {4}",
                                       path, ex.NativeErrorCode, ex.Message, fileSystem.FileExists(path), fileSystem.DirectoryExists(path));
                }
                else
                {
                    throw;
                }
            }
        }

        public static void EvictPath(string path, IPivotDrafter pivotDrafter, out bool shouldReboot)
        {
            // Stays false unless the move fails and is deferred to after boot.
            shouldReboot = false;
            string tempPath = EvictionPath(path);
            IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();
            try
            {
                fileSystem.MoveFile(path, tempPath);
            }
            catch (FileWin32Exception ex)
            {
                logger.WarnFormat("Failed to evict {0}, message: {1}", path, ex.Message);
                logger.TraceFormat("Stacktrace: {0}", ex);
                // The attributes are read after the failure to choose between a directory move and
                // a file move after boot.
                FileAttributes attributes = fileSystem.GetFileAttributes(path);
                MoveAfterBoot(path, tempPath, pivotDrafter, attributes);
                shouldReboot = true;
            }
        }

        private static string EvictionPath(string path)
        {
            // A new GUID is used as the name, so evicting two paths with the same name into one
            // eviction directory does not collide.
            return PathUtils.FullPath(T.Self.GetPathLore().EvictionDirForPath(path), T.Self.CreateGuid().ToString());
        }

        private static void MoveAfterBoot(string source, string target, IPivotDrafter pivotDrafter, FileAttributes attributes)
        {
            if ((attributes & FileAttributes.Directory) != 0)
            {
                pivotDrafter.MoveDirAfterBoot(source, target);
            }
            else
            {
                pivotDrafter.MoveFileAfterBoot(source, target);
            }
        }
    }
}
