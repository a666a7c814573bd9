/*
 * Lists image kinds with explicit values 0 to 10, so stored numbers keep their meaning even if
 * members are reordered.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum ImageType
    {
        BI = 0,
        BIVerification = 1,
        Machine = 2,
        MachineStreaming = 3,
        FileRestore = 4,
        User = 5,
        BICaching = 6,
        Drivers = 7,
        DriversNToolsCaching = 8,
        Win7Migration = 9,
        DeviceProvisioning = 10
    }
}
