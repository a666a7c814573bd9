/*
 * Converts GUID-shaped ids between a braced, dashed form and a bare 32-character form by
 * reordering characters inside each group. Installer ids pass through unchanged; uninstall and
 * product ids go through Transform, which reverses the first three groups and swaps neighbouring
 * characters in the last two. Both steps undo themselves, so applying Transform twice restores the
 * original order.
 */
using System.Text;

namespace Ralsalia.Desktop.Service
{
    public class ProductIdTransformer
    {
        public static string TransformInstallerId(string subKeyName)
        {
            return subKeyName;
        }

        /// <summary>
        /// Returns null for names that are not GUID-like; otherwise yields 32 characters with no
        /// braces or dashes.
        /// </summary>
        public static string TransformUninstallId(string subKeyName)
        {
            if (!GuidUtils.LooksLikeAGuid(subKeyName))
            {
                return null;
            }
            return Transform(subKeyName);
        }

        public static string TransformProductIdToUninstallId(string productId)
        {
            // Only a 32-character id is accepted: it is braced, reordered, then braced again, so
            // the result is a braced GUID.
            if (productId.Length != 32)
            {
                return null;
            }
            var guid = ToGuid(productId);
            var transformed = Transform(guid);
            return ToGuid(transformed);
        }

        /// <summary>
        /// Reads the first 32 characters and places dashes after positions 8, 12, 16 and 20, giving
        /// the 38-character braced layout.
        /// </summary>
        private static string ToGuid(string str)
        {
            var builder = new StringBuilder();
            builder.Append("{");
            builder.Append(str.Substring(0, 8));
            builder.Append("-");
            builder.Append(str.Substring(8, 4));
            builder.Append("-");
            builder.Append(str.Substring(12, 4));
            builder.Append("-");
            builder.Append(str.Substring(16, 4));
            builder.Append("-");
            builder.Append(str.Substring(20, 12));
            builder.Append("}");
            return builder.ToString();
        }

        private static string Transform(string guid)
        {
            var splitted = SplitGuid(guid);
            var builder = new StringBuilder();
            builder.Append(Mirror(splitted[0]));
            builder.Append(Mirror(splitted[1]));
            builder.Append(Mirror(splitted[2]));
            builder.Append(Switch(splitted[3]));
            builder.Append(Switch(splitted[4]));
            return builder.ToString();
        }

        private static string Mirror(string str)
        {
            var builder = new StringBuilder();
            for (var i = str.Length - 1; i >= 0; --i)
            {
                builder.Append(str[i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Swaps each adjacent pair, so "1A2B" becomes "A1B2"; the input length must be even, as
        /// GUID groups of 4 and 12 are.
        /// </summary>
        private static string Switch(string str)
        {
            var builder = new StringBuilder();
            for (var i = 0; i < str.Length; i += 2)
            {
                builder.Append(str[i + 1]);
                builder.Append(str[i]);
            }
            return builder.ToString();
        }

        private static string[] SplitGuid(string guid)
        {
            // Drops the first and last characters as braces, then splits on dashes into the five
            // groups.
            var g = guid.Substring(1, guid.Length - 2);
            return g.Split('-');
        }
    }
}
