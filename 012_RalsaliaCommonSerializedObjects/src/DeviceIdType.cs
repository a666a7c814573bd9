/*
 * Tells which identifier names a device: HardwareId at 0 or BiosId at 1.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum DeviceIdType
    {
        HardwareId,
        BiosId
    }
}
