/*
 * Turns a folder path into the name the Windows shell displays for it, and falls back to the last
 * path component when the shell lookup fails.
 */
namespace Ralsalia.Desktop.Notification
{
    using System;
    using Microsoft.WindowsAPICodePack.Shell;
    using Ralsalia.Common;
    using Ralsalia.Common.Logger;

    public class LocalizedShellFolder
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(LocalizedShellFolder));

        public static string GetLocalizedShellFolderName(string path)
        {
            // Any exception from the shell lookup is logged as a warning and never reaches the
            // caller.
            try
            {
                return ShellFileSystemFolder.FromFolderPath(path).GetDisplayName(DisplayNameType.Default);
            }
            catch (Exception e)
            {
                logger.WarnFormat(@"Couldn't get display name for {0}, returning folder name (error: {1})", path, e.Message);
                return PathUtils.FileName(path);
            }
        }
    }
}
