using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// The flat text form in which work tasks keep their state: "key=value" pairs separated by
    /// ';', and lists as items separated by ','. A '\' escapes the separators and itself, so a
    /// list can be stored as the value of a parameter. Values are written in the invariant
    /// culture (dates in the round-trip form) and come back as strings; a null value comes back
    /// as an empty string. An instance is the ISimpleSerializer in which UploadCommit keeps its
    /// data.
    /// </summary>
    public class SimpleSerializer : ISimpleSerializer
    {
        private const char Escape = '\\';
        private const char ParameterSeparator = ';';
        private const char KeyValueSeparator = '=';
        private const char ItemSeparator = ',';

        public static string EncodeParameters(IDictionary<string, object> parameters)
        {
            return string.Join(ParameterSeparator.ToString(),
                parameters.Select(p => EscapeText(p.Key) + KeyValueSeparator + EscapeText(ValueToString(p.Value))));
        }

        /// <summary>
        /// Keys and values are unescaped. A repeated key keeps its last value.
        /// </summary>
        public static IDictionary<string, string> DecodeParameters(string serializedData)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(serializedData))
            {
                return result;
            }
            foreach (string pair in Split(serializedData, ParameterSeparator))
            {
                List<string> keyAndValue = Split(pair, KeyValueSeparator);
                if (keyAndValue.Count != 2)
                {
                    throw new FormatException("Bad parameter '" + pair + "'");
                }
                result[Unescape(keyAndValue[0])] = Unescape(keyAndValue[1]);
            }
            return result;
        }

        /// <summary>
        /// A null list gives null; each item is written as by EncodeParameters.
        /// </summary>
        public static string ToString<T>(IEnumerable<T> list)
        {
            if (list == null)
            {
                return null;
            }
            return string.Join(ItemSeparator.ToString(), list.Select(item => EscapeText(ValueToString(item))));
        }

        public static string SerializeToString<T>(IList<T> list)
        {
            return ToString(list);
        }

        /// <summary>
        /// The items of a list written by ToString. Null or empty text gives no items.
        /// </summary>
        public static IEnumerable<string> FromString(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return new string[0];
            }
            return Split(s, ItemSeparator).Select(Unescape).ToList();
        }

        private static string ValueToString(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            if (value is DateTime)
            {
                return ((DateTime) value).ToString("o", CultureInfo.InvariantCulture);
            }
            var formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        private static string EscapeText(string text)
        {
            var result = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == Escape || c == ParameterSeparator || c == KeyValueSeparator || c == ItemSeparator)
                {
                    result.Append(Escape);
                }
                result.Append(c);
            }
            return result.ToString();
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == Escape && i + 1 < text.Length)
                {
                    i++;
                }
                result.Append(text[i]);
            }
            return result.ToString();
        }

        /// <summary>
        /// Splits on the separators that are not escaped; the parts keep their escapes.
        /// </summary>
        private static List<string> Split(string text, char separator)
        {
            var parts = new List<string>();
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == Escape)
                {
                    i++;
                }
                else if (text[i] == separator)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }

        IEnumerable<string> ISimpleSerializer.FromString(string s) { return FromString(s); }

        string ISimpleSerializer.SerializeToString<T>(IList<T> list) { return SerializeToString(list); }

        string ISimpleSerializer.EncodeParameters(IDictionary<string, object> parameters) { return EncodeParameters(parameters); }

        IDictionary<string, string> ISimpleSerializer.DecodeParameters(string serializedData) { return DecodeParameters(serializedData); }
    }
}
