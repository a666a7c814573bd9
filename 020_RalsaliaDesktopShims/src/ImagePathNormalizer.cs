/*
 * Turns a service image path into an absolute path. A path whose second character is ':' is
 * returned unchanged, and a native prepended path is unprepended. Anything else has a leading
 * \SystemRoot\ removed and is joined to the future system's Windows directory.
 */
using Ralsalia.Common;

namespace Ralsalia.Desktop.Shims
{
    public class ImagePathNormalizer
    {
        private const string SystemRootSymLink = @"\SystemRoot\";

        public static string Normalize(string path)
        {
            if (IsNormalPath(path))
            {
                return path;
            }

            if (PathPrepender.IsNativePrependedPath(path))
            {
                return RemovePrepend(path);
            }

            // Example: \SystemRoot\system32\drivers\x.sys becomes system32\drivers\x.sys, and with
            // a Windows directory of C:\Windows it then becomes C:\Windows\system32\drivers\x.sys.
            path = RemoveSystemRootSymLink(path);
            return ToAbsolutePath(path);
        }

        private static bool IsNormalPath(string path)
        {
            return path[1] == ':';
        }

        private static string RemoveSystemRootSymLink(string path)
        {
            // The prefix test is case-sensitive, and a path without the prefix is passed on
            // unchanged and still made absolute.
            if (!path.StartsWith(SystemRootSymLink))
            {
                return path;
            }

            return path.Remove(0, SystemRootSymLink.Length);
        }

        private static string RemovePrepend(string path)
        {
            return PathPrepender.NativeUnprependPath(path);
        }

        private static string ToAbsolutePath(string relativePath)
        {
            return PathUtils.FullPath(GetWindowsPath(), relativePath);
        }

        private static string GetWindowsPath()
        {
            return T.Self.GetFutureSystem().WindowsDirectory;
        }
    }
}
