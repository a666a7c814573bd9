/*
 * Collects string key/value pairs through chainable Add overloads, each of which turns its value
 * into text. Bools become "1"/"0", DateTimes become whole seconds since 1970-01-01 UTC, objects go
 * through ToString, and strings have "|" and line breaks escaped. ToString writes one key =
 * "value" line per entry. FromString parses that same shape with a regex and overwrites any
 * existing keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Web.Management.Core.Rvm
{
    /// <summary>
    /// This class is in charge of maintain dictionaries of RVM consts
    /// </summary>
    public class RvmRestrictionDictionary
    {
        /// <summary>
        /// Any later Add or FromString match with the same key replaces the earlier value.
        /// </summary>
        private readonly IDictionary<string, string> dictionary = new Dictionary<string, string>();

        public RvmRestrictionDictionary Add(string key, string value)
        {
            dictionary[key] = NotNullString(value);
            return this;
        }

        public RvmRestrictionDictionary Add(string key, bool value)
        {
            Add(key, value ? "1" : "0");
            return this;
        }

        public RvmRestrictionDictionary Add(string key, DateTime value)
        {
            // DateTimeToSecondsString returns a long, so this call resolves to the object overload
            // and stores its ToString; one minute past the epoch gives "60".
            Add(key, DateTimeToSecondsString(value));
            return this;
        }

        public RvmRestrictionDictionary Add(string key, DateTime? value)
        {
            // A null value yields a null long?, which the object overload stores as an empty
            // string.
            Add(key, DateTimeToSecondsString(value));
            return this;
        }

        public RvmRestrictionDictionary Add(string key, object value)
        {
            // Object values are not escaped, unlike values passed to the string overload.
            dictionary[key] = NotNullObject(value);
            return this;
        }

        public IDictionary<string, string> GetDictionary()
        {
            // Returns a copy, so changes made by the caller do not reach this instance.
            return dictionary.ToDictionary(entry => entry.Key, entry => entry.Value);
        }

        public static string NotNullString(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                return EscapedString(str);
            }
            return string.Empty;
        }

        public static string EscapedString(string str)
        {
            // Pipes are escaped first so the "|0A" markers added next are not escaped again;
            // "a|b\r\nc" becomes "a|7Cb|0Ac".
            str = str.Replace("|", "|7C");
            return escapeRegex.Replace(str, "|0A");
        }

        public static string NotNullObject(object obj)
        {
            if (obj != null)
            {
                return obj.ToString();
            }
            return string.Empty;
        }

        public static long? DateTimeToSecondsString(DateTime? dateTime)
        {
            if (dateTime.HasValue)
            {
                return DateTimeToSecondsString(dateTime.Value);
            }
            return null;
        }

        public static long DateTimeToSecondsString(DateTime dateTime)
        {
            // Subtract ignores Kind, so a local time is measured as if it were UTC. The cast
            // truncates toward zero, so 1.9 s gives 1, and times before 1970 give negatives.
            return (long) dateTime.Subtract(firstDate).TotalSeconds;
        }

        public static DateTime SecondsStringToDateTime(string str)
        {
            long secondes;
            if (long.TryParse(str, out secondes))
            {
                return firstDate.AddSeconds(secondes);
            }
            // Unparsable input returns default(DateTime), year 1, not the epoch.
            return new DateTime();
        }

        /// <summary>
        /// Captures a non-space key, "=", and a quoted value. Since "." stops at a newline, the
        /// greedy group runs to the last quote on that line.
        /// </summary>
        private static readonly Regex keyRegex = new Regex("(\\S+)\\s*[=]\\s*\"(.*)\"",
            RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// One newline plus an optional \r on either side becomes a single |0A.
        /// </summary>
        private static readonly Regex escapeRegex = new Regex("\r?\n\r?", RegexOptions.Compiled);
        private static readonly DateTime firstDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public void FromString(string dictionaryString)
        {
            FromString(dictionaryString, false);
        }

        public void FromString(string dictionaryString, bool convertToLowerCase)
        {
            // Null, empty or whitespace-only input leaves the dictionary unchanged.
            if (string.IsNullOrWhiteSpace(dictionaryString))
            {
                return;
            }
            var matches = keyRegex.Matches(dictionaryString);
            if (matches.Count <= 0)
            {
                return;
            }

            foreach (Match match in matches)
            {
                // Groups[0] is the whole match, so this pattern always gives a count of 3.
                if (match.Groups.Count == 3)
                {
                    Group key = match.Groups[1];
                    Group value = match.Groups[2];
                    // ToLower uses the current culture.
                    var keyString = convertToLowerCase ? key.Value.ToLower() : key.Value;
                    dictionary[keyString] = value.Value;
                }
            }
        }

        public override string ToString()
        {
            return ToString(dictionary);
        }

        public static string ToString(IDictionary<string, string> dictionary)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var entry in dictionary)
            {
                if (sb.Length > 0)
                {
                    sb.Append(Environment.NewLine);
                }
                // Values are written as stored; one containing a quote still reads back whole
                // because the parsing regex is greedy to the last quote on the line.
                sb.AppendFormat("{0} = \"{1}\"", entry.Key, entry.Value);
            }
            return sb.ToString();
        }
    }
}
