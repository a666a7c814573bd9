/*
 * Static helpers for the report tools: they classify files by size and extension, format byte
 * counts with unit suffixes, list the ancestor directory paths of an entry, and compose per-volume
 * CSV paths under a "Volume-<id>" folder. Both size formatters share one scaling routine and
 * differ only in suffixes and base. Every CSV path helper goes through GetCsvPath and VolumePath.
 * No method keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Tools.Reports
{
    public static class ReportUtils
    {
        public const long OneGb = 1024L * 1024 * 1024;

        private static readonly List<string> LargeFileIncludeList = new List<string> { ".pst" /*Outlook data file*/, ".ost"/*Outlook offline cache*/, ".nsf"/*Lotus notes mail file*/ };

        private static readonly List<string> LargeFileExcludeList = new List<string>
        {
            ".iso", ".exe", ".dll", ".zip", ".rar",
            ".mp3", ".mpeg", ".mpg", ".avi", ".mkv", ".vob" /*Media files*/
        };

        /// <summary>
        /// Under 10 MiB a file is never a diff file; above that, an included extension makes it
        /// one, an excluded one rules it out, and any other makes it one. For example, a 50 MiB
        /// "Backup.ZIP" lowercases to ".zip" and returns false, while a 50 MiB ".pst" returns true.
        /// </summary>
        public static bool IsDiffFile(FileEntry file)
        {
            if (file.Size < 10 * 1024 * 1024) return false;

            if (IsInExtensionList(file.Name, LargeFileIncludeList)) return true;

            if (IsInExtensionList(file.Name, LargeFileExcludeList)) return false;

            return true;
        }

        public static bool IsSmallFile(FileEntry file)
        {
            return file.Size < 984;
        }

        /// <summary>
        /// Takes the lowercased extension of the name, dot included, and tests whether any list
        /// entry ends with it.
        /// </summary>
        private static bool IsInExtensionList(string name, IEnumerable<string> list)
        {
            var ext = GetExtension(name);
            foreach (var s in list)
            {
                if (s.EndsWith(ext)) return true;
            }
            return false;
        }

        /// <summary>
        /// Scans backwards for the last dot and returns it with the rest of the string, lowercased.
        /// A directory or volume separator met first means the last component has no dot, so the
        /// result is empty. For example, "dir/Mail.PST" gives ".pst" and "v1.2/readme" gives an
        /// empty string.
        /// </summary>
        public static string GetExtension(string path)
        {
            var i = path.Length;
            while (--i >= 0)
            {
                var ch = path[i];
                if (ch == '.') return path.Substring(i).ToLower();
                if (ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar || ch == Path.VolumeSeparatorChar)
                    break;
            }

            return string.Empty;
        }

        /// <summary>
        /// Divides the magnitude until it is below half the base or the last suffix is reached,
        /// then prints two decimals, the suffix and the original sign. With base 1024, 1536 becomes
        /// 1.5 and prints "1.50KB"; 600 is already at least 512, so it prints "0.59KB".
        /// </summary>
        private static string NiceSizeFormat(long val, IList<string> suffices, double groupingNumber)
        {
            const int precision = 2;
            string format = "{0:F" + precision + "}";

            double d = Math.Abs(val);
            int i = 0;
            for (; d >= groupingNumber / 2 && i < suffices.Count - 1; d /= groupingNumber, i++)
            { }

            return string.Format(format + suffices[Math.Min(i, suffices.Count - 1)], Math.Sign(val) * d);
        }

        public static IList<string> BuildRootPath(ManifestNode entry, int pathDepth)
        {
            return BuildTriedPath(entry.PathParts, pathDepth);
        }

        public static IList<string> BuildDFSRootPath(string path, int pathDepth)
        {
            // Splitting on backslash, colon and slash with empty pieces dropped keeps a leading
            // double backslash or a drive colon from producing empty parts.
            return BuildTriedPath(path.Split(new[] { '\\', ':', '/' }, StringSplitOptions.RemoveEmptyEntries), pathDepth);
        }

        private static IList<string> BuildTriedPath(string[] pathParts, int pathDepth)
        {
            IList<string> pathTried = new List<string>();
            var currentPath = pathParts[0].ToLower() + ":";
            pathTried.Add(currentPath);
            currentPath += "\\";
            for (int i = 1; i <= pathDepth && i < (pathParts.Length - 1); ++i)
            {
                currentPath = Path.Combine(currentPath, pathParts[i]);
                pathTried.Add(currentPath.ToLower());
            }

            return pathTried;
        }

        public static string NiceMathSizeFormat(long val)
        {
            var suffices = new[] { string.Empty, "K", "M", "G", "T" };
            return NiceSizeFormat(val, suffices, 1000);
        }

        public static string NiceFileSizeFormat(long val)
        {
            var suffices = new[] { "B", "KB", "MB", "GB", "TB" };
            if (val < 0)
                throw new ArgumentOutOfRangeException("val");

            return NiceSizeFormat(val, suffices, 1024);
        }

        public static string VolumePath(Volume volume)
        {
            return string.Format("Volume-{0}", volume.Id);
        }

        public static string GetCsvPath(Volume volume, string csvFileName)
        {
            return VolumePath(volume) + Path.DirectorySeparatorChar + csvFileName;
        }

        public static string GetSummarySisCsvPath(Volume volume)
        {
            return GetCsvPath(volume, "SummarySis.csv");
        }

        public static string GetSisCsvPath(Volume volume)
        {
            return GetCsvPath(volume, "Sis.csv");
        }

        public static string GetCvdExtCsvPath(Volume volume)
        {
            return GetCsvPath(volume, GetCvdExt());
        }

        public static string GetCvdExt()
        {
            return "CvdExt.csv";
        }

        public static string GetCvdRootCsvPath(Volume volume)
        {
            return GetCsvPath(volume, GetCvdRoot());
        }

        public static string GetCvdRoot()
        {
            return "CvdRoot.csv";
        }

        public static string GetSummaryCvdCsvPath(Volume volume)
        {
            return GetCsvPath(volume, "SummaryCvd.csv");
        }

        public static string GetPerCvdCsvPath(Volume volume)
        {
            return GetCsvPath(volume, "PerCvd");
        }

        public static string GetLargestCsvPath(Volume volume)
        {
            return GetCsvPath(volume, "Largest.csv");
        }

        public static string GetHottestCsvPath(Volume volume)
        {
            return GetCsvPath(volume, "Hottest.csv");
        }

        public static string GetSizeSaverCsvPath(Volume volume)
        {
            return GetCsvPath(volume, "SizeSaver.csv");
        }

        /// <summary>
        /// Commas, line breaks and double quotes become spaces, so a value cannot split a CSV field
        /// or row; null becomes an empty string.
        /// </summary>
        public static string StripCsvControlChars(string s)
        {
            return s != null
                ? s.Replace(',', ' ').Replace('\n', ' ').Replace('\r', ' ').Replace('\"', ' ')
                : string.Empty;
        }
    }
}
