/*
 * Turns an executable path into a display name and an icon. When reading the file fails, it falls
 * back to the file name, a localized unknown text or a stock icon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;

using Ralsalia.Common;

namespace Ralsalia.Desktop.Notification
{
    public class ExecutableInfo
    {
        private static readonly Dictionary<string, string> friendlyTranslations = new Dictionary<string, string> {
			{"COM Surrogate", NotifyResources.COMSurrogateFriendlyName}
		};

        public static string GetFriendlyNameForExecutable(string path)
        {
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(path);

                // Keys are compared case-insensitively by looping, because the dictionary's own
                // lookup uses its default case-sensitive comparer. A null FileDescription matches
                // nothing and is returned as null.
                foreach (string friendlyKey in friendlyTranslations.Keys) {
                    if (string.Equals(friendlyKey, versionInfo.FileDescription, StringComparison.OrdinalIgnoreCase)) {
                        return friendlyTranslations[friendlyKey];
                    }
                }

                return versionInfo.FileDescription;
            }
            catch(Exception)
            {
                // We can specify unknown because it needs to be translated and getting it from the sever seems wrong.
                return string.IsNullOrEmpty(path) ? NotifyResources.UnknownFriendlyName : PathUtils.FileName(path);
            }
        }

        public static Icon GetExecutableIcon(string path)
        {
            try
            {
                // Any failure, such as a missing file or a bad path, returns the stock "FileIcon"
                // resource instead.
                return Icon.ExtractAssociatedIcon(path);
            }
            catch(Exception)
            {
                return NotificationResources.GetIcon("FileIcon");
            }
        }
    }
}
