/*
 * Names four device list actions, from rejecting to forcing an upload.
 */
namespace Ralsalia.Management.ClientLogic.Views {
    public enum DeviceListViewActions {
        Reject, Remove, Restart, ForceUpload
    }
}
