/*
 * Pulls a path containing '~' from the start of a string value. A leading quoted path is returned
 * with both quotes, otherwise the text up to the first space or comma. Values without '~' give
 * null.
 */
using System;

namespace Ralsalia.Desktop.Shims
{
    public class ShortPathDetective
    {
        public static string ExtractShortPath(string value)
        {
            if (!IsShortPath(value))
            {
                return null;
            }
            if (value.StartsWith("\""))
            {
                return ExtractFromQuotedPath(value);
            }
            char[] delimiterChars = { ' ', ',' };

            int index = value.IndexOfAny(delimiterChars);
            if (index == -1)
            {
                return value;
            }

            string shortPath = value.Substring(0, index);
            // A value that starts with a space or comma yields an empty prefix and so null; " a~b"
            // gives null.
            if (shortPath == "")
            {
                return null;
            }
            return shortPath;
        }

        public static bool IsShortPath(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return false;
            }
            if (value.IndexOf('~') == -1)
            {
                return false;
            }
            return true;
        }

        private static string ExtractFromQuotedPath(string value)
        {
            // The closing quote is searched from index 1, so "\"C:\\A~1\\x\" /y" gives the quoted
            // part with both quotes, and a missing closing quote gives null.
            int index = value.IndexOf('"', 1);
            if (index == -1)
            {
                return null;
            }
            return value.Substring(0, index + 1);
        }
    }
}
