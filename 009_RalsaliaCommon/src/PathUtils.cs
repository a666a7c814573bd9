/*
 * String helpers for backslash-separated Windows paths: joining and splitting, volume letters,
 * extensions and parent/child tests. The methods slice strings and never touch the file system,
 * except IsPathRoot, which calls System.IO.Path.IsPathRooted. The volume methods take a path to
 * begin with a three-character "X:\" root, and several methods index or slice without checking
 * length, so callers pass well-formed paths.
 */
using System;
using System.Linq;

namespace Ralsalia.Common {
    public static class PathUtils {
        public const int MAX_PATH = 260;
        /// <summary>
        /// Three, the length of a root such as "C:\".
        /// </summary>
        private static readonly int volumeLength = @"C:\".Length;
        public static readonly int DriveStringLength = "C:".Length; // "C:"

        public static string GetTempPath(string path) {
            return PathUtils.BuildPath("tmp", path);
        }

        /// <summary>
        /// Puts ver as the first component in front of path, after StringUtils.CleanVolumeFromPath
        /// has processed path; GetTempPath uses "tmp" as that component.
        /// </summary>
        public static string BuildPath(string ver, string path) {
            return StringUtils.ConcatPath(ver, StringUtils.CleanVolumeFromPath(path));
        }

        /// <summary>
        /// The last backslash must sit right after directory: with directory "C:\a", "C:\a\b" has
        /// it at index 4, equal to the length, so it is true, while "C:\a\b\c" has it at 6, so it
        /// is false.
        /// </summary>
        public static bool IsDirectChild(string path, string directory) {
            return PathUtils.IsChild(path, directory) && path.LastIndexOf(@"\", StringComparison.OrdinalIgnoreCase) == directory.Length;
        }

        /// <summary>
        /// The backslash required right after the prefix keeps "C:\ab" from counting as a child of
        /// "C:\a".
        /// </summary>
        public static bool IsChild(string path, string directory) {
            return path.Length > directory.Length
                && path.StartsWith(directory, StringComparison.OrdinalIgnoreCase)
                && path[directory.Length] == '\\';
        }

        /// <summary>
        /// True when path is pathWithoutVolume on some volume, ignoring case: "C:\Docs\A.TXT" is
        /// "\Docs\a.txt" on C:, and "C:\Other\Docs\a.txt" is not.
        /// </summary>
        public static bool IsPathOnAVolume(string path, string pathWithoutVolume) {
            // Whatever comes before the suffix, once trailing separators are trimmed, must hold no
            // separator, so any single leading component counts as the volume, and a path equal to
            // pathWithoutVolume also passes.
            return StringUtils.EndsWithIgnoreCase(path, pathWithoutVolume) &&
                   path.Substring(0, path.Length - pathWithoutVolume.Length)
                       .TrimEnd('\\', '/').IndexOfAny(new[] { '\\', '/' }) < 0;
        }

        /// <summary>
        /// With no backslash, LastIndexOf gives -1, so the whole path is returned.
        /// </summary>
        public static string FileName(string path) {
            return path.Substring(path.LastIndexOf(@"\") + 1);
        }

        /// <summary>
        /// "a\b\c" gives "a\b"; a bare name gives an empty string.
        /// </summary>
        public static string DirName(string path) {
            int last = path.LastIndexOf(@"\");

            if (last < 0) {
                return String.Empty;
            }

            return path.Substring(0, last);
        }

        /// <summary>
        /// The text after the last dot is replaced: "a.txt" with "bak" gives "a.bak".
        /// </summary>
        public static string ChangeExtension(string path, string newExtenstion) {
            return path.Substring(0, path.LastIndexOf(".")) + "." + newExtenstion;
        }

        public static string RemoveExtension(string path) {
            return path.Substring(0, path.LastIndexOf("."));
        }

        /// <summary>
        /// "C:\a\b" gives "a\b"; with no backslash, IndexOf gives -1 and the path comes back whole.
        /// </summary>
        public static string RemoveFirstDirectory(string path) {
            int first = path.IndexOf(@"\");

            return path.Substring(first + 1);
        }

        /// <summary>
        /// Gives null when there is no dot or the dot is last; "a.tar.gz" gives "gz".
        /// </summary>
        public static string Extension(string path) {
            int last = path.LastIndexOf(".");

            if (last == -1) {
                return null;
            }

            if (last == path.Length - 1) {
                return null;
            }

            return path.Substring(last + 1);
        }

        /// <summary>
        /// Exactly one backslash ends up between the parts: "C:\x\" and "\y" give "C:\x\y".
        /// </summary>
        public static string FullPath(string dirName, string fileName) {
            return PathUtils.RemoveTrailingSlash(dirName) + @"\" + PathUtils.RemoveFrontSlash(fileName);
        }

        /// <summary>
        /// The array is trimmed in place, so an array passed in directly is changed for the caller;
        /// ["C:\", "a\"] gives "C:\a", and empty components leave doubled backslashes.
        /// </summary>
        public static string FullPath(params string[] components) {
            for (int i = 0; i < components.Length; i++) {
                components[i] = PathUtils.TrimSlashes(components[i]);
            }

            return string.Join(@"\", components);
        }

        public static string FullPathIgnoreEmptyComponent(params string[] components) {
            return FullPath(components.Where(c => !String.IsNullOrEmpty(c)).ToArray());
        }

        /// <summary>
        /// The components are joined first, then attached to rootPath with a single backslash.
        /// </summary>
        public static string FullPath(string rootPath, string[] path) {
            return FullPath(rootPath, FullPath(path));
        }

        public static string VolumizeLetter(char volumeLetter) {
            return volumeLetter + @":\";
        }

        /// <summary>
        /// Drops the colon: "C:\x" gives "C\x"; VolumizePath does the reverse.
        /// </summary>
        public static string UnvolumizedPath(string path) {
            if (IsDosPath(path)) {
                return path[0] + path.Substring(2);
            } else {
                return path;
            }
        }

        public static string VolumizePath(string path) {
            return path[0] + @":" + path.Substring(1);
        }

        public static char PathVolumeLetter(string path) {
            return path[0];
        }

        public static string VolumeDirectory(string path) {
            return path.Substring(0, volumeLength);
        }

        /// <summary>
        /// "C:\a\b" gives "a\b"; "C:\" or anything shorter gives an empty string.
        /// </summary>
        public static string PathWithoutVolume(string path) {
            if (path.Length <= volumeLength) {
                return @"";
            }

            return path.Substring(volumeLength);
        }

        /// <summary>
        /// ChangeVolumeLetter("C:\a", 'D') gives "D:\a".
        /// </summary>
        public static string ChangeVolumeLetter(string path, char newVolumeLetter) {
            return newVolumeLetter + @":\" + PathWithoutVolume(path);
        }

        public static bool IsDosPath(string path) {
            return path[1] == ':';
        }

        private static readonly char[] Splitters = new[] { '\\', '/', ':' };

        /// <summary>
        /// A single part is returned as given; otherwise the first part becomes the volume, so
        /// "C/dir//f" gives "C:\dir\f".
        /// </summary>
        public static string Normalize(string chompped) {
            string[] parts = chompped.Split(Splitters, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 1) {
                return chompped;
            }

            string volume = parts[0];
            string relativePath = string.Join(@"\", parts, 1, parts.Length - 1);

            return String.Format(@"{0}:\{1}", volume, relativePath);
        }

        public static string[] Split(string path) {
            return path.Split(Splitters, StringSplitOptions.RemoveEmptyEntries);
        }

        private static readonly char[] slash = new[] { '\\' };

        public static string RemoveTrailingSlash(string path) {
            return path.TrimEnd(slash);
        }

        public static string RemoveFrontSlash(string path) {
            return path.TrimStart(slash);
        }

        public static string TrimSlashes(string path) {
            return path.Trim(slash);
        }

        public static bool IsSubDirectory(string subDirectory, string path) {
            return IsSubDirectory(subDirectory, path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first argument is the ancestor: true when path lies below subDirectory, with a
        /// backslash right after it.
        /// </summary>
        public static bool IsSubDirectory(string subDirectory, string path, StringComparison comparison) {
            return path.Length > subDirectory.Length
                && path.StartsWith(subDirectory, comparison)
                && path[subDirectory.Length] == '\\';
        }

        /// <summary>
        /// Uses the rootPath overload, so ["Device", "X"] gives "\\?\GLOBALROOT\Device\X".
        /// </summary>
        public static string FullPathWithGlobalRootPrefix(params string[] components) {
            return FullPath(@"\\?\GLOBALROOT", components);
        }

        public static string FullPathWithGlobalRootNoPrefix(params string[] components) {
            return FullPath(@"\GLOBALROOT", components);
        }

        /// <summary>
        /// This tests the minimal of path roots "\". It does not check for "cd\temp" which would work and return "true",
        /// but will start in the current drive and thus is platform dependent. 
        /// Trying to run Path.IsPathRooted() and SetCurrentDirectory() while being in the right dir to get it right is very
        /// unfriendly.
        /// </summary>
        public static bool StartWithOnlyOneBackSlash(string path) {
            // "\" and "\a" are true, and "\\server" is false.
            if (path.Length == 0)
                return false;
            if (path.Length == 1)
                return path[0] == '\\';

            return path[0] == '\\' && !(path[1] == '\\');
        }

        /// <summary>
        /// "C:\x" and "\\srv\s" are roots, and "\x" is not.
        /// </summary>
        public static bool IsPathRoot(string path) {
            return System.IO.Path.IsPathRooted(path) && !StartWithOnlyOneBackSlash(path);
        }

        /// <summary>
        /// Any path starting with two backslashes counts, including "\\?\" prefixed paths.
        /// </summary>
        public static bool IsPathUnc(string path) {
            return !String.IsNullOrEmpty(path) && path.StartsWith(@"\\");
        }
    }
}
