/*
 * Reads the target of a shortcut file through the Windows Script Host COM object. An empty target
 * returns null, and a failure to load is logged as a warning and also returns null. The shortcut
 * is never saved.
 */
using System;
using IWshRuntimeLibrary;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Shims
{
    public class ShortcutInfo
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (ShortcutInfo));

        public static string ReadShortcutTarget(string shortcutPath)
        {
            try
            {
                var wshShell = new WshShell();
                var shortcut = (IWshShortcut) wshShell.CreateShortcut(shortcutPath);
                if (String.IsNullOrEmpty(shortcut.TargetPath))
                {
                    return null;
                }
                return shortcut.TargetPath;
            }
            catch (Exception e)
            {
                logger.Warn(String.Format("Failed getting shortcut information for '{0}'.", shortcutPath), e);
                return null;
            }
        }
    }
}
