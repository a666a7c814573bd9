/*
 * Exposes the current license: its CVD count, type, expiration date, edition, key type and serial.
 * It also offers a call to check expiration and calls that apply or inspect a LicenseData.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.License
{
    public interface ILicenseManager
    {
        void ValidateExpiration();
        
        int CvdNumber { get; }

        LicenseType LicenseType { get; }
        
        DateTime ExpirationDate { get; }

        string Edition { get; }

        LicenseKeyType KeyType { get; }

        string Serial { get; }

        /// <summary>
        /// Updates the license data.
        /// </summary>
        /// <param name="license">The license.</param>
        /// <param name="endTime">The end time.</param>
        /// <param name="cvds">The cvds.</param>

        bool UpdateLicense(LicenseData license, out DateTime endTime, out int cvds, out LicenseType licenseType, out string edition);
        /// <summary>
        /// Adds an isFlex flag to the first overload. Both UpdateLicense calls and GetLicenseInfo
        /// return a bool and hand back end time, CVD count, type and edition as out values, and
        /// GetLicenseInfo also yields a comment.
        /// </summary>
        bool UpdateLicense(LicenseData license, bool isFlex, out DateTime endTime, out int cvds, out LicenseType licenseType, out string edition);
        bool GetLicenseInfo(LicenseData license, out DateTime endTime, out int cvds, out LicenseType licenseType, out string comment, out string edition);

    }
}
