/*
 * Converts between a braced, hyphenated Guid string and a 32-character coded form. In both
 * directions the string is split into the five standard groups and the same reshuffle is applied.
 * The first three groups are reversed character by character, and in the last two each adjacent
 * pair of characters is swapped. Both steps undo themselves when applied twice, so one Transform
 * serves encoding and decoding.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Ralsalia.Common
{
    public class GuidTransformer
    {
        /// <summary>
        /// Expects braces: the first and last characters are dropped without a check before
        /// splitting on hyphens, so input without braces loses a real digit.
        /// </summary>
        public static string TransformFromGuid(string guid)
        {
            string[] parts = SplitGuid(guid);
            Transform(parts);
            return Compact(parts);
        }

        public static string TransformToGuid(string codedGuid)
        {
            string[] parts = SplitCoded(codedGuid);
            Transform(parts);
            return ToGuid(parts);
        }

        /// <summary>
        /// Cuts groups of 8, 4, 4, 4 and 12 characters at fixed offsets. Substring throws on input
        /// shorter than 32 characters, and anything past 32 characters is ignored.
        /// </summary>
        private static string[] SplitCoded(string codedGuid)
        {
            return new string[]
            {
                codedGuid.Substring(0, 8),
                codedGuid.Substring(8, 4),
                codedGuid.Substring(12, 4),
                codedGuid.Substring(16, 4),
                codedGuid.Substring(20, 12),
            };
        }

        private static string[] SplitGuid(string guid)
        {
            string temp = guid.Substring(1, guid.Length - 2);
            return temp.Split('-');
        }

        private static string ToGuid(string[] parts)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append(parts[0]);
            sb.Append("-");
            sb.Append(parts[1]);
            sb.Append("-");
            sb.Append(parts[2]);
            sb.Append("-");
            sb.Append(parts[3]);
            sb.Append("-");
            sb.Append(parts[4]);
            sb.Append("}");
            return sb.ToString();
        }

        private static string Compact(IEnumerable<string> parts)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string part in parts)
            {
                sb.Append(part);
            }
            return sb.ToString();
        }

        private static void Transform(string[] parts)
        {
            // For example, "01234567" becomes "76543210" after reversal, and a fourth group "0123"
            // becomes "1032" after the pair swap.
            parts[0] = Mirror(parts[0]);
            parts[1] = Mirror(parts[1]);
            parts[2] = Mirror(parts[2]);
            parts[3] = Switch(parts[3]);
            parts[4] = Switch(parts[4]);
        }

        private static string Mirror(string str)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = str.Length - 1; i >= 0; i--)
            {
                sb.Append(str[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Assumes an even length; with an odd length, str[i + 1] reads past the end and throws.
        /// Guid groups of 4 and 12 characters satisfy this.
        /// </summary>
        private static string Switch(string str)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < str.Length; i += 2)
            {
                sb.Append(str[i + 1]);
                sb.Append(str[i]);
            }
            return sb.ToString();
        }
    }
}
