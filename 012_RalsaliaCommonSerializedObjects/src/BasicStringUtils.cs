using System;
using System.Globalization;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// String helpers the serialized objects share: ordinal comparisons and blank-to-null
    /// normalization.
    /// </summary>
    public static class BasicStringUtils
    {
        public static readonly StringComparer IgnoreCaseComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Ordinal, case-sensitive equality; two nulls are equal.
        /// </summary>
        public static bool Equals(string x, string y)
        {
            return string.Equals(x, y, StringComparison.Ordinal);
        }

        public static bool EqualsIgnoreCase(string x, string y)
        {
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ordinal, case-sensitive order; null sorts first.
        /// </summary>
        public static int CompareCaseSensitive(string x, string y)
        {
            return string.CompareOrdinal(x, y);
        }

        /// <summary>
        /// Null, empty and whitespace-only strings become null; any other string is returned
        /// unchanged, untrimmed.
        /// </summary>
        public static string NullifyTrimmedEmptyString(string s)
        {
            return s == null || s.Trim().Length == 0 ? null : s;
        }

        /// <summary>
        /// The number with thousands separators, e.g. 1234567 gives "1,234,567".
        /// </summary>
        public static string FormatNumber(this long number)
        {
            return number.ToString("N0", CultureInfo.InvariantCulture);
        }

        public static string FormatNumber(this uint number)
        {
            return number.ToString("N0", CultureInfo.InvariantCulture);
        }

        public static string FormatNumber(this ulong number)
        {
            return number.ToString("N0", CultureInfo.InvariantCulture);
        }
    }
}
