/*
 * Serializable license key kind stored as a short, with -1 for Missing.
 */
namespace Ralsalia.Common
{
    [System.Serializable]
    public enum LicenseKeyType : short
    {
        Missing = -1,
        RalsaliaLicense = 0,
        VliSerial = 1,
    }
}
