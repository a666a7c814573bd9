using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for assignments. The remote and assignment times are headed with the generic
    /// StartTime and EndTime texts.
    /// </summary>
    public class AssignmentElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public AssignmentElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.Assignment_ID, ManagementStrings.Id());
            Add((int) ElementProperties.Assignment_Layer, ManagementStrings.Layer());
            Add((int) ElementProperties.Assignment_LayerName, ManagementStrings.LayerName());
            Add((int)ElementProperties.Assignment_LayerVersion, ManagementStrings.LayerVersion());
            Add((int) ElementProperties.Assignment_CvdName, ManagementStrings.Cvd() + " " + ManagementStrings.Name());
            Add((int) ElementProperties.Assignment_CvdId, ManagementStrings.Cvd() + " " + ManagementStrings.Id());
            Add((int) ElementProperties.Assignment_RemoteTime, ManagementStrings.StartTime());
            Add((int) ElementProperties.Assignment_AssignmentTime, ManagementStrings.EndTime());
            Add((int) ElementProperties.Assignment_UserName, ManagementStrings.UserName());
            Add((int) ElementProperties.Assignment_DeviceVendor, ManagementStrings.DeviceVendor());
            // This key is labelled Obsolete, so the column header reads as such whatever the
            // property holds.
            Add((int) ElementProperties.Assignment_KernalMode, ManagementStrings.Obsolete());
            Add((int) ElementProperties.Assignment_DeviceOS, ManagementStrings.DeviceOs());
            Add((int) ElementProperties.Assignment_Type, ManagementStrings.Type());
            Add((int) ElementProperties.Assignment_Status, ManagementStrings.Status());
            Add((int)ElementProperties.Assignment_TaskId, ManagementStrings.TaskId());
            Add((int)ElementProperties.Assignment_TaskName, ManagementStrings.TaskName());
        }
    }
}
