/*
 * Turns a System.Guid into an OfficeGuid. It first checks three fixed trailing bytes and, if they
 * match, reads each field from fixed positions in the ToByteArray layout. A GUID that does not
 * match yields null.
 */
using System;

namespace Ralsalia.Common
{
    public static class OfficeGuidParser
    {
        /// <summary>
        /// Callers must handle a null result. Example: for 90160000-0011-0000-0000-0000000FF1CE,
        /// ToByteArray stores the first group little-endian as 00 00 16 90. That gives release
        /// version 9 (RTM), type 0 (VL), major 0x16, minor 0 and product 0x0011. The zeros at bytes
        /// 8 and 10 make both flags false.
        /// </summary>
        public static OfficeGuid ParseGuid(Guid guid)
        {
            byte[] guidBytes = guid.ToByteArray();
            if (!IsOffice(guidBytes))
            {
                return null;
            }

            OfficeGuid.ReleaseVersion releaseVersion = ParseReleaseVersion(guidBytes);
            OfficeGuid.ReleaseType releaseType = ParseReleaseType(guidBytes);
            byte majorVersion = ParseMajorVersion(guidBytes);
            ushort minorVersion = ParseMinorVersion(guidBytes);
            ushort productId = ParseProductId(guidBytes);
            ushort languageId = ParseLanguageId(guidBytes);
            bool is64Bit = ParseIs64Bit(guidBytes);
            bool isDebug = ParseIsDebug(guidBytes);

            return new OfficeGuid(releaseVersion, releaseType, majorVersion, minorVersion, productId, languageId, is64Bit, isDebug);
        }

        private static bool IsOffice(byte[] guidBytes)
        {
            return guidBytes[13] == 0x0F && guidBytes[14] == 0xF1 && guidBytes[15] == 0xCE;
        }

        private static OfficeGuid.ReleaseVersion ParseReleaseVersion(byte[] guidBytes)
        {
            return (OfficeGuid.ReleaseVersion)(guidBytes[3] >> 4);
        }

        private static OfficeGuid.ReleaseType ParseReleaseType(byte[] guidBytes)
        {
            return (OfficeGuid.ReleaseType)(guidBytes[3] & 0x0F);
        }

        private static byte ParseMajorVersion(byte[] guidBytes)
        {
            return guidBytes[2];
        }

        /// <summary>
        /// ToByteArray writes the first group little-endian, so bytes 0 and 1 are its low 16 bits.
        /// Bytes 4-5 and 6-7 below are the second and third groups, read the same way.
        /// </summary>
        private static ushort ParseMinorVersion(byte[] guidBytes)
        {
            return (ushort)(guidBytes[1] << 8 | guidBytes[0]);
        }

        private static ushort ParseProductId(byte[] guidBytes)
        {
            return (ushort)(guidBytes[5] << 8 | guidBytes[4]);
        }

        private static ushort ParseLanguageId(byte[] guidBytes)
        {
            return (ushort)(guidBytes[7] << 8 | guidBytes[6]);
        }

        /// <summary>
        /// Only an upper nibble of exactly 1 counts: 0x10 gives true, while 0x20 or 0x00 gives
        /// false. The lower nibble is ignored.
        /// </summary>
        private static bool ParseIs64Bit(byte[] guidBytes)
        {
            return (guidBytes[8] >> 4) == 0x01;
        }

        private static bool ParseIsDebug(byte[] guidBytes)
        {
            return (guidBytes[10] >> 4) == 0x01;
        }
    }
}
