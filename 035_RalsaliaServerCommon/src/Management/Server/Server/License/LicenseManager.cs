using System;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.License
{
    /// <summary>
    /// Stand-in for the product's license manager: the license format and its verification are not
    /// part of this source, so no license is ever installed or accepted. ValidateExpiration refuses
    /// every licensed operation, and every license handed in is rejected.
    /// </summary>
    public class LicenseManager : ILicenseManager
    {
        public void ValidateExpiration()
        {
            throw new FaultException<LicenseFault>(new LicenseFault(LicenseFaultCode.LICENSE_EXPIRED));
        }

        public int CvdNumber
        {
            get { return 0; }
        }

        public LicenseType LicenseType
        {
            get { return LicenseType.Evaluation; }
        }

        public DateTime ExpirationDate
        {
            get { return DateTime.MinValue; }
        }

        public string Edition
        {
            get { return null; }
        }

        public LicenseKeyType KeyType
        {
            get { return LicenseKeyType.Missing; }
        }

        public string Serial
        {
            get { return null; }
        }

        public bool UpdateLicense(LicenseData license, out DateTime endTime, out int cvds, out LicenseType licenseType, out string edition)
        {
            return UpdateLicense(license, false, out endTime, out cvds, out licenseType, out edition);
        }

        public bool UpdateLicense(LicenseData license, bool isFlex, out DateTime endTime, out int cvds, out LicenseType licenseType, out string edition)
        {
            string comment;
            return GetLicenseInfo(license, out endTime, out cvds, out licenseType, out comment, out edition);
        }

        public bool GetLicenseInfo(LicenseData license, out DateTime endTime, out int cvds, out LicenseType licenseType, out string comment, out string edition)
        {
            endTime = ExpirationDate;
            cvds = CvdNumber;
            licenseType = LicenseType;
            comment = null;
            edition = Edition;
            return false;
        }
    }
}
