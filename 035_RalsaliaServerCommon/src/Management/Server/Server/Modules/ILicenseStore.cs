/*
 * Extends the read-only license store with two UpdateLicense overloads, one of which takes
 * forceFlex, and each returns LicenseInfo.
 */
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.License;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface ILicenseStore : IReadOnlyLicenseStore
    {
        LicenseInfo UpdateLicense(LicenseData license);
        LicenseInfo UpdateLicense(LicenseData license, bool forceFlex);
    }
}
