using System;
using System.Collections.Generic;
using System.Globalization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common
{
    /// <summary>
    /// String and backslash-separated path helpers: ordinal comparisons, number formatting and
    /// the pieces of "C:\dir\file" style paths. Comparisons that 012 also needs are kept in
    /// BasicStringUtils, and the ones here hand on to it.
    /// </summary>
    public static class StringUtils
    {
        private const char BackSlash = '\\';
        private static readonly char[] Separators = { BackSlash, '/' };

        /// <summary>
        /// The product version, as major.minor.build.revision.
        /// </summary>
        public static string GetCurrentAssemblyVersionString()
        {
            return typeof(StringUtils).Assembly.GetName().Version.ToString();
        }

        public static bool Equals(string x, string y)
        {
            return BasicStringUtils.Equals(x, y);
        }

        public static bool EqualsIgnoreCase(string x, string y)
        {
            return BasicStringUtils.EqualsIgnoreCase(x, y);
        }

        public static int CompareIgnoreCase(string x, string y)
        {
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }

        public static bool StartsWithCaseSensitive(string s, string prefix)
        {
            return s.StartsWith(prefix, StringComparison.Ordinal);
        }

        public static bool EndsWithIgnoreCase(string s, string suffix)
        {
            return s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool StartsWithIgnoreCase(string s, string prefix)
        {
            return s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool ContainsIgnoreCase(string s, string part)
        {
            return s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Splits a command line at white space; text in double quotes is one argument, without
        /// its quotes: a b "c d" gives a, b and c d.
        /// </summary>
        public static IList<string> ParseCommandLine(string commandLine)
        {
            var args = new List<string>();
            var current = new System.Text.StringBuilder();
            bool quoted = false, inArg = false;
            foreach (char c in commandLine)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    inArg = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (inArg)
                    {
                        args.Add(current.ToString());
                        current.Length = 0;
                    }
                    inArg = false;
                }
                else
                {
                    current.Append(c);
                    inArg = true;
                }
            }
            if (inArg)
            {
                args.Add(current.ToString());
            }
            return args;
        }

        public static bool TryParseBool(string s, out bool result)
        {
            return bool.TryParse(s, out result);
        }

        public static string ToLower(string s)
        {
            return s.ToLowerInvariant();
        }

        public static string NullifyTrimmedEmptyString(string s)
        {
            return BasicStringUtils.NullifyTrimmedEmptyString(s);
        }

        public static string FormatNumber(long number)
        {
            return BasicStringUtils.FormatNumber(number);
        }

        /// <summary>
        /// The number with thousands separators and the given count of decimals, e.g. 1234.5 with
        /// 2 gives "1,234.50".
        /// </summary>
        public static string FormatNumber(double number, int decimals)
        {
            return number.ToString("N" + decimals, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The items' ToString() texts joined by the separator; a null item gives an empty text.
        /// </summary>
        public static string EnumerableToString<T>(this IEnumerable<T> items, string separator)
        {
            return items == null ? string.Empty : string.Join(separator, items);
        }

        /// <summary>
        /// Joins two path parts with exactly one backslash, whether or not the first ends or the
        /// second starts with one: "Temp\" and "x" give "Temp\x", as "Temp" and "\x" do. An empty
        /// first part gives the second as it is, so a name at the root stays relative.
        /// </summary>
        public static string ConcatPath(this string path, string name)
        {
            if (path.Length == 0)
            {
                return name;
            }
            return path.TrimEnd(BackSlash) + BackSlash + name.TrimStart(BackSlash);
        }

        public static string TrimTrailingBackSlash(this string path)
        {
            return path.TrimEnd(BackSlash);
        }

        public static string TrimBackSlashFromStart(this string path)
        {
            return path.TrimStart(BackSlash);
        }

        /// <summary>
        /// A path handed over with a question mark after it (as an installer may pass one) without it.
        /// </summary>
        public static string RemoveTrailingQuestionMark(string path)
        {
            return path.EndsWith("?") ? path.Substring(0, path.Length - 1) : path;
        }

        /// <summary>
        /// Joins a path with any number of parts, one after the other as the two-part form does;
        /// with no parts the path is returned as it is.
        /// </summary>
        public static string ConcatPath(this string path, params string[] names)
        {
            foreach (string name in names)
            {
                path = ConcatPath(path, name);
            }
            return path;
        }

        /// <summary>
        /// Drops the colon of a drive path, so "C:\Users\x" gives the relative path "C\Users\x";
        /// a path without a drive colon is returned as it is.
        /// </summary>
        public static string CleanVolumeFromPath(string path)
        {
            return path.Length >= 2 && path[1] == ':' ? path[0] + path.Substring(2) : path;
        }

        /// <summary>
        /// The path up to its last separator (a backslash, or a slash as Windows also takes), a
        /// trailing one ignored: "C:\a\b" gives "C:\a", "C:\a" gives "C:" and "C:" gives an empty
        /// string, so climbing up ends.
        /// </summary>
        public static string GetParentPath(string path)
        {
            int last = path.TrimEnd(Separators).LastIndexOfAny(Separators);
            return last < 0 ? string.Empty : path.Substring(0, last);
        }

        /// <summary>
        /// The names along the path, separators and empty parts left out: "C:\a\b" gives C:, a, b.
        /// </summary>
        public static string[] GetPathComponents(string path)
        {
            return path.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The part after the last separator; the whole path when it has none.
        /// </summary>
        public static string GetFileName(string path)
        {
            return path.Substring(path.LastIndexOfAny(Separators) + 1);
        }

        /// <summary>
        /// The first character of a drive path such as "C:\x".
        /// </summary>
        public static char GetDriveLetter(string path)
        {
            return path[0];
        }

        /// <summary>
        /// The user of "DOMAIN\user"; a name without a domain is returned as it is.
        /// </summary>
        public static string GetUserName(string domainUser)
        {
            return GetFileName(domainUser);
        }

        /// <summary>
        /// The domain of "DOMAIN\user"; an empty string for a name without a domain.
        /// </summary>
        public static string GetDomain(string domainUser)
        {
            int last = domainUser.LastIndexOfAny(Separators);
            return last < 0 ? string.Empty : domainUser.Substring(0, last);
        }

        /// <summary>
        /// The part of the file name after its last dot, without the dot; an empty string when the
        /// name has none.
        /// </summary>
        public static string GetFileExtension(string path)
        {
            string name = GetFileName(path);
            int dot = name.LastIndexOf('.');
            return dot < 0 ? string.Empty : name.Substring(dot + 1);
        }

        /// <summary>
        /// A message as kept in the server configuration, where a line break is written as the two
        /// characters \n, turned into the text shown to the user.
        /// </summary>
        public static string ConfigStringToReal(string configString)
        {
            return configString == null ? null : configString.Replace("\\n", Environment.NewLine);
        }

        /// <summary>
        /// The text shown to the user as the server configuration keeps it (ConfigStringToReal
        /// turns it back).
        /// </summary>
        public static string RealToConfigString(string realString)
        {
            return realString == null ? null : realString.Replace(Environment.NewLine, "\\n");
        }

        /// <summary>
        /// The name with every character that a file name may not hold replaced.
        /// </summary>
        public static string ReplaceInvalidFileNameChars(string name, char replacement)
        {
            char[] chars = name.ToCharArray();
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                {
                    chars[i] = replacement;
                }
            }
            return new string(chars);
        }
    }
}
