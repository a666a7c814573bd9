/*
 * Turns a product ID string into a license label by looking only at its last three characters.
 * Null or empty input gives null. Input shorter than three characters, or with an unmatched
 * suffix, gives "Unknown: " followed by the whole input.
 */
namespace Ralsalia.Common
{
    public class OSLicenseType
    {
        public static string GetFriendlyName(string pidValue)
        {
            if (string.IsNullOrEmpty(pidValue))
            {
                return null;
            }
            else
            {
                if (pidValue.Length < 3)
                {
                    return "Unknown: " + pidValue;
                }

                // The switch compares case-sensitively, so a value ending in "oem" is reported as
                // unknown.
                string ref_key = pidValue.Substring(pidValue.Length - 3);

                switch (ref_key)
                {
                    case "OEM":
                        return "OEM";
                    case "270":
                        return "Volume License";
                    case "296":
                        return "MSDN";
                    case "770":
                        return "Retail";
                    default:
                        return "Unknown: " + pidValue;
                }
            }
        }
    }
}
