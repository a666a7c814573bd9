/*
 * Defines layer kinds (Base, App and Oem) and layer statuses from Assigned to PendingCapture.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum LayerType
    {
        Base = 0,
        App = 1,
        Oem = 2
    }

    public enum LayerStatus
    {
        Assigned = 0,
        Pending = 1,
        Enforced = 2,
        Removed = 3,
        PendingCapture = 4
    }
}
