/*
 * Adds and strips the Win32 "\\?\" and native "\??\" path prefixes. Each public wrapper only picks
 * the prefix and whether relative names are allowed, then passes to the private PrependFilePath,
 * which returns null for null, leaves an already prefixed name alone, drops one leading backslash
 * and prepends. The strip and test methods check the same prefixes.
 */
namespace Ralsalia.Common {
    public class PathPrepender {
        public static string PrependAbsoluteFilePath(string name) {
            return PrependFilePath(@"\\?\", name, false);
        }

        public static string NativePrependAbsoluteFilePath(string name) {
            return PrependFilePath(@"\??\", name, false);
        }

        public static string PrependFilePath(string name) {
            return PrependFilePath(@"\\?\", name, true);
        }

        public static string NativePrependFilePath(string name) {
            return PrependFilePath(@"\??\", name, true);
        }

        private static string PrependFilePath(string prefix, string name, bool isRelativePath) {
            if (name == null) {
                return null;
            }

            // The absolute variants throw RelativePathException for names like "dir\a.txt"; the
            // relative variants skip this check.
            if (!isRelativePath && !IsPathRooted(name)) {
                throw new RelativePathException(name);
            }

            // Returning early keeps a prefixed name from getting the prefix twice.
            if (StringUtils.StartsWithCaseSensitive(name, prefix)) {
                return name;
            }

            name = Normalize(name);

            return prefix + name;
        }

        /// <summary>
        /// Only one leading backslash is removed, so "\Device\X" becomes "\\?\Device\X" rather than
        /// "\\?\\Device\X".
        /// </summary>
        private static string Normalize(string name) {
            string result = name;
            if ('\\' == name[0]) {
                result = name.Substring(1);
            }
            return result;
        }

        public static string UnprependPath(string path) {
            return UnprependFilePath(path, @"\\?\");
        }

        public static string NativeUnprependPath(string path) {
            return UnprependFilePath(path, @"\??\");
        }

        /// <summary>
        /// A path without the prefix comes back unchanged; "\\?\C:\x" with "\\?\" gives "C:\x".
        /// </summary>
        public static string UnprependFilePath(string path, string prefix) {
            if (!IsPrependedFilePath(path, prefix)) {
                return path;
            }

            return path.Substring(prefix.Length);
        }

        /// <summary>
        /// A loose test: a leading backslash or a colon in second place counts as rooted, and a
        /// string under two characters, even "\", does not.
        /// </summary>
        private static bool IsPathRooted(string path) {
            if (path.Length < 2) {
                return false;
            }

            return (path[0] == '\\' || path[1] == ':');
        }

        public static bool IsPrependedPath(string path) {
            return IsPrependedFilePath(path, @"\\?\");
        }

        public static bool IsNativePrependedPath(string path) {
            return IsPrependedFilePath(path, @"\??\");
        }

        private static bool IsPrependedFilePath(string path, string prefix) {
            return StringUtils.StartsWithCaseSensitive(path, prefix);
        }
    }
}
