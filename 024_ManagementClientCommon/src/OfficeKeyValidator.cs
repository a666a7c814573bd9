/*
 * Checks the format of a license key: a blank key passes, and otherwise the trimmed text must be
 * five groups of five ASCII letters or digits joined by hyphens, e.g.
 * "ABCDE-12345-FGHIJ-67890-KLMNO".
 */
using System.Text.RegularExpressions;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon
{
    public static class OfficeKeyValidator
    {
        public static bool IsValid(LicenseKey changedKey)
        {
            if (string.IsNullOrEmpty(changedKey.License))
            {
                return true;
            }

            var regex = new Regex(
                "^" + // start with first character
                "[A-Za-z0-9]{5}" + // 5 dig/char
                "-[A-Za-z0-9]{5}" +
                "-[A-Za-z0-9]{5}" +
                "-[A-Za-z0-9]{5}" +
                "-[A-Za-z0-9]{5}" +
                "$" // end with last character (5th dig/char)
                );
            // Trimming first lets surrounding spaces through.
            var validKey = regex.IsMatch(changedKey.License.Trim());
            return validKey;
        }
    }
}
