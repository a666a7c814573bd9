/*
 * Lists protection states with fixed values 0 to 3, Protected being the zero default.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum DataProtectionCvdStatus
    {
        Protected = 0,
        NotConnected = 1,
        FailUpload = 2,
        Centralizing = 3
    }
}
