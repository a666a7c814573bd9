/*
 * Reports license status as an array of OfficeLicenseStatus entries and one WindowsLicenseStatus.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Tee
{
    public interface ILicenseBoard
    {
        OfficeLicenseStatus[] GetOfficeLicenseStatus();
        WindowsLicenseStatus GetWindowsLicenseStatus();
    }
}
