/*
 * Classifies the operating system described by a ContainerCharacteristics set into an OSVersion
 * value. GetOs reads four named characteristics as strings and returns Other when the version or
 * product type is missing or the product type is "2". Next it returns WinPe when the PE version
 * starts with "5.", and otherwise branches on the version prefix. Within a branch, the pointer
 * size picks the 32- or 64-bit value and a suite-mask flag picks the embedded value. Anything
 * unmatched ends as Other.
 */
namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Utility class for working with OS type
    /// </summary>
    public static class OSUtil
    {
        /// <summary>
        /// Returns OS version from given container characteristics
        /// </summary>
        /// <param name="characteristics">ContainerCharacteristics object</param>
        /// <returns>OS version</returns>
        public static OSVersion GetOs(ContainerCharacteristics characteristics)
        {
            var osCharacteristics = ContainerCharacteristics.GetCharacteristics(characteristics, "OsVersion");
            var osBits = ContainerCharacteristics.GetCharacteristics(characteristics, "SizeOfPointer");
            var winPeVersion =ContainerCharacteristics.GetCharacteristics(characteristics, "OsWinPeVersion");
            var productType = ContainerCharacteristics.GetCharacteristics(characteristics, "Win32_OperatingSystem.ProductType");
            // A null characteristic becomes a null string through SafeGetCharacteristicValue, so
            // the checks below treat it as absent instead of throwing.
            string versionString = SafeGetCharacteristicValue(osCharacteristics);
            string bitString = SafeGetCharacteristicValue(osBits);
            string peVersion = SafeGetCharacteristicValue(winPeVersion);
            string product = SafeGetCharacteristicValue(productType);

            // This runs first, so a product type of "2" gives Other even when the PE or version
            // checks below would match.
            if (string.IsNullOrEmpty(versionString) || string.IsNullOrEmpty(product) || product.Equals("2"))
            {
                return OSVersion.Other;
            }

            // Checked before any version prefix, so a PE version starting with "5." wins over
            // whatever the OS version string says.
            if (IsWinPe(peVersion))
            {
                return OSVersion.WinPe;
            }

            // Plain prefix tests in order, e.g. "6.1.7601" starts with "6.1" and takes the Win7
            // branch; a version such as "4.0" or "11.0" matches none and ends as Other.
            if (versionString.StartsWith("5."))
            {
                // XP & XP embedded
                var suite = ContainerCharacteristics.GetCharacteristics(characteristics, "CIM_OperatingSystem.SuiteMask");
                if (!IsEmbedded(suite))
                {
                     return OSVersion.XP;
                }
                return OSVersion.XpEmbedded;
            }
            if (versionString.StartsWith("6.0"))
            {
                // Vista                
                if (!Is64Bit(bitString))
                {
                    return OSVersion.Vista;
                }
                return OSVersion.Vistax64;
            }
            if (versionString.StartsWith("6.1"))
            {
                // win 7
                var suite = ContainerCharacteristics.GetCharacteristics(characteristics, "CIM_OperatingSystem.SuiteMask");
                return GetWin7Version(bitString, suite);
            }
            if (versionString.StartsWith("6.2"))
            {
                // win 8
                if (!Is64Bit(bitString))
                {
                    return OSVersion.Win8_0;
                }
                return OSVersion.Win8_0x64;
            }
            // Product type "3" is tested before the pointer size, so it yields Win2012R2 whether
            // the system is 32- or 64-bit.
            if (versionString.StartsWith("6.3"))
            {
                // win 8.1
                if (product.Equals("3"))
                {
                    return OSVersion.Win2012R2;
                }

                if (!Is64Bit(bitString))
                {
                    return OSVersion.Win8_1;
                }
                return OSVersion.Win8_1x64;
            }
            if (versionString.StartsWith("10.0"))
            {
                // win 10
                if (!Is64Bit(bitString))
                {
                    return OSVersion.Win10;
                }
                return OSVersion.Win10x64;
            }
            // Other
            return OSVersion.Other;
        }

        private static string SafeGetCharacteristicValue(SingleCharacteristic characteristic)
        {
            if (characteristic == null)
            {
                return null;
            }
            return characteristic.Value;
        }

        /// <summary>
        /// Embedded is decided first, then the pointer size; e.g. suite "64" with bits "8" gives
        /// Win7EmbeddedX64, and a missing suite with bits "4" gives Win7.
        /// </summary>
        private static OSVersion GetWin7Version(string osBits, SingleCharacteristic suite)
        {
            if (IsEmbedded(suite))
            {
                if (!Is64Bit(osBits))
                {
                    return OSVersion.Win7Embedded;
                }
                return OSVersion.Win7EmbeddedX64;
            }

            if (!Is64Bit(osBits))
            {
                return OSVersion.Win7;
            }
            return OSVersion.Win7x64;
        }

        /// <summary>
        /// Parses the suite value as an unsigned integer and tests bit 0x40; a null characteristic,
        /// or empty, non-numeric or negative text, gives false, e.g. "64" is true and "256" false.
        /// </summary>
        private static bool IsEmbedded(SingleCharacteristic suite)
        {
            uint suiteValue;
            if (!uint.TryParse(suite == null ? null : suite.Value, out suiteValue))
            {
                return false;
            }

            return (suiteValue & 0x40) == 0x40;
        }

        /// <summary>
        /// Null or empty means not PE, so a missing characteristic never selects WinPe.
        /// </summary>
        private static bool IsWinPe(string peVersion)
        {
            if (string.IsNullOrEmpty(peVersion))
            {
                return false;
            }
            return peVersion.StartsWith("5.");
        }

        /// <summary>
        /// Only the exact string "8" counts as 64-bit; null, empty or any other value gives the
        /// 32-bit result.
        /// </summary>
        private static bool Is64Bit(string bits)
        {
            return (bits != null && bits.Equals("8"));
        }
    }
}
