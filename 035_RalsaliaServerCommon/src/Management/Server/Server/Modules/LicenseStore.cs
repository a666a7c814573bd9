using System;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.License;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Installs licenses through the license manager; null means the manager did not accept the
    /// license.
    /// </summary>
    public class LicenseStore : ILicenseStore
    {
        private readonly ILicenseManager licenseManager;

        public LicenseStore(ILicenseManager licenseManager)
        {
            this.licenseManager = licenseManager;
        }

        public LicenseInfo UpdateLicense(LicenseData license)
        {
            return UpdateLicense(license, false);
        }

        public LicenseInfo UpdateLicense(LicenseData license, bool forceFlex)
        {
            DateTime endTime;
            int cvds;
            LicenseType licenseType;
            string edition;
            if (!licenseManager.UpdateLicense(license, forceFlex, out endTime, out cvds, out licenseType, out edition))
            {
                return null;
            }
            return new LicenseInfo(endTime, cvds, licenseType, edition, licenseManager.KeyType, licenseManager.Serial);
        }
    }
}
