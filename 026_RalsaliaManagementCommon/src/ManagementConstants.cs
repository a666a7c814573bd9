/*
 * Holds shared constants: the periodic refresh interval, the scanstate path named
 * UsmtVersionCheck, and the six tool paths required under amd64 and x86.
 */
namespace Ralsalia.Management.Common
{
    public static class ManagementConstants
    {
        public const int PeriodicRefreshInterval = 15000;
        public const string UsmtVersionCheck = @"amd64\scanstate.exe";
        public static readonly string[] UsmtRequiredFiles = { @"amd64\usmtutils.exe", @"amd64\scanstate.exe", @"amd64\loadstate.exe", @"x86\usmtutils.exe", @"x86\scanstate.exe", @"x86\loadstate.exe" };
    }
}
