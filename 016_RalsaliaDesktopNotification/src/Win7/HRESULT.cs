/*
 * Names COM result codes as unsigned values, so they compare directly with raw HRESULTs; success
 * codes are small, failure codes have the top bit set.
 */
namespace Ralsalia.Desktop.Notification.Win7
{
    public enum HRESULT : uint
    {
        S_FALSE = 0x0001,
        S_OK = 0x0000,
        E_INVALIDARG = 0x80070057,
        E_OUTOFMEMORY = 0x8007000E,
        E_NOINTERFACE = 0x80004002,
        E_FAIL = 0x80004005,
        E_ELEMENTNOTFOUND = 0x80070490,
        TYPE_E_ELEMENTNOTFOUND = 0x8002802B,
        NO_OBJECT = 0x800401E5,
        ERROR_CANCELLED = 0x4C7,
        E_ERROR_CANCELLED = 0x800704C7,
        RESOURCE_IN_USE = 0x800700AA
    }
}
