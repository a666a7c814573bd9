using System;
using System.Collections.Generic;
using System.Text;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Maps configured original path prefixes into the "-mangled-\" area of the staging tree and
    /// back again. The mangled name is a hash of the lower-cased path followed by its last path
    /// component.
    /// </summary>
    public class StagingPathMangler : Ralsalia.Desktop.Tee.IStagingPathMangler
    {
        private const string mangledAreaName = @"-mangled-\";

        private Dictionary<string, string> pathToMangledPath;
        private Dictionary<string, string> mangledPathToPath;
        /// <summary>
        /// These two fields are shared scratch state used by the lookup loops. Because of that, one
        /// instance must not be used from more than one thread at a time.
        /// </summary>
        private string currKnownMangledPrefix;
        private string currOriginalPathPrefix;
        private readonly char[] slash = new char[] { '\\' };

        public StagingPathMangler()
        {
            CreateMangledPathsMapping();
        }

        /// <summary>
        /// Mangles a original path. 
        /// </summary>
        /// <param name="path">a fully quolified path</param>
        /// <returns>a mangled path if the original path should be mangled, null otherwise</returns>
        public string ManglePath(string path)
        {
            // The first configured prefix that matches wins, in dictionary order. A prefix matches
            // only the path itself or paths below it, so a configured "C:\Foo" does not match "C:\Foobar".
            foreach (var knownPath in pathToMangledPath)
            {
                currOriginalPathPrefix = knownPath.Key;
                currKnownMangledPrefix = knownPath.Value;
                if (path.StartsWith(currOriginalPathPrefix, StringComparison.OrdinalIgnoreCase)
                    && (path.Length == currOriginalPathPrefix.Length || path[currOriginalPathPrefix.Length] == '\\'
                        || currOriginalPathPrefix.EndsWith(@"\")))
                {
                    return SubstituteOriginalPrefixWithMangled(path);
                }
            }
            return null;
        }

        /// <summary>
        /// Unmangles a path from the staging area
        /// </summary>
        /// <param name="pathInArea">a path from the staging area</param>
        /// <returns>a fully quolified path if the path in the staging area is mangled and can possibly
        /// exists on the file system, or null otherwise</returns>
        public string UnmanglePath(string pathInArea)
        {
            if (!pathInArea.StartsWith(mangledAreaName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return InnerUnmanglePath(pathInArea);
        }

        private string SubstituteOriginalPrefixWithMangled(string path)
        {
            StringBuilder builder = new StringBuilder(path);
            builder.Remove(0, currOriginalPathPrefix.Length);
            // For example, with prefix "C:\Data" mapped to "1a2bdata", "C:\Data\x.txt" becomes
            // "-mangled-\1a2bdata\x.txt".
            builder.Insert(0, mangledAreaName + currKnownMangledPrefix);
            return builder.ToString();
        }

        /// <summary>
        /// The config value is split on ';' and empty entries are skipped. If a path appears twice,
        /// Add throws from the constructor.
        /// </summary>
        private void CreateMangledPathsMapping()
        {
            string[] pathsToMangle = 
                T.Self.GetConfiguration().GetConfigString("MangledPathInStagingArea").Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);
            pathToMangledPath = new Dictionary<string, string>(pathsToMangle.Length);
            mangledPathToPath = new Dictionary<string, string>(pathsToMangle.Length);
            string mangledPath;
            foreach (var currPathToMangle in pathsToMangle)
            {
                mangledPath = GenerateMangledPath(currPathToMangle);
                pathToMangledPath.Add(currPathToMangle, mangledPath);
                mangledPathToPath.Add(mangledPath, currPathToMangle);
            }
        }

        private static string GenerateMangledPath(string pathToMangle)
        {
            // string.GetHashCode is only stable within one runtime and bitness, so mangled names
            // from different processes may not match. The ToLowerInvariant call makes the hash
            // ignore case.
            var pathHash = pathToMangle.ToLowerInvariant().GetHashCode().ToString("X");
            var fileName = Ralsalia.Common.PathUtils.FileName(pathToMangle);
            return (pathHash + fileName).ToLowerInvariant();
        }

        string InnerUnmanglePath(string pathInArea)
        {
            var pathNoMangledArea = RemoveMangledAreaPrefix(pathInArea);
            foreach (var knownMangledPath in mangledPathToPath)
            {
                currKnownMangledPrefix = knownMangledPath.Key;
                currOriginalPathPrefix = knownMangledPath.Value;
                // This matches either the mangled prefix exactly or a path below it. The extra
                // backslash stops "abc" from matching "abcd".
                if (EqualsKnowMangledPrefix(pathNoMangledArea) || PathUnderKnownMangledPrefix(pathNoMangledArea))
                {
                    return SubstituteKnowMangledPrefixWithOriginal(pathNoMangledArea);
                }
            }
            return null;
        }

        private string SubstituteKnowMangledPrefixWithOriginal(string pathNoMangledArea)
        {
            string remainingPath = pathNoMangledArea.Remove(0, currKnownMangledPrefix.Length);
            var unmangledPath = Ralsalia.Common.PathUtils.FullPath(currOriginalPathPrefix, remainingPath);
            return RemoveTrailingSlash(unmangledPath);
        }

        private bool PathUnderKnownMangledPrefix(string pathNoMangledArea)
        {
            // The key is already lower case from GenerateMangledPath, so lowering the input makes
            // this comparison ignore case.
            return pathNoMangledArea.ToLowerInvariant().StartsWith(currKnownMangledPrefix + @"\");
        }

        private bool EqualsKnowMangledPrefix(string pathNoMangledArea)
        {
            return pathNoMangledArea.ToLowerInvariant().Equals(currKnownMangledPrefix);
        }

        private static string RemoveMangledAreaPrefix(string pathInArea)
        {
            return pathInArea.Substring(mangledAreaName.Length);
        }

        private string RemoveTrailingSlash(string path)
        {
            return path.TrimEnd(slash);
        }
    }
}
