/*
 * Builds the label table for assignment element properties. Each ElementProperties value is cast
 * to int and registered through the inherited Add with the text ManagementStrings returns when the
 * constructor runs. Two entries are composed from two strings.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class AssignmentElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public AssignmentElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.ASSIGNMENT_ID, ManagementStrings.Id());
            // The BASE_IMAGE keys take layer wording: ASSIGNMENT_BASE_IMAGE shows as the Layer
            // text, and its name and version entries follow the same pattern.
            Add((int) ElementProperties.ASSIGNMENT_BASE_IMAGE, ManagementStrings.Layer());
            Add((int) ElementProperties.ASSIGNMENT_BASE_IMAGE_NAME, ManagementStrings.LayerName());
            Add((int)ElementProperties.ASSIGNMENT_BASE_IMAGE_VERSION, ManagementStrings.LayerVersion());
            // Composed labels join two ManagementStrings results with a single space; if Cvd()
            // returned "CVD" and Name() returned "Name", the label would be "CVD Name".
            Add((int) ElementProperties.ASSIGNMENT_CVD_NAME, ManagementStrings.Cvd() + " " + ManagementStrings.Name());
            Add((int) ElementProperties.ASSIGNMENT_CVD_ID, ManagementStrings.Cvd() + " " + ManagementStrings.Id());
            Add((int) ElementProperties.ASSIGNMENT_START_TIME, ManagementStrings.StartTime());
            Add((int) ElementProperties.ASSIGNMENT_END_TIME, ManagementStrings.EndTime());
            Add((int) ElementProperties.ASSIGNMENT_USERNAME, ManagementStrings.UserName());
            Add((int) ElementProperties.ASSIGNMENT_HARDWARE_VENDOR, ManagementStrings.DeviceVendor());
            Add((int) ElementProperties.ASSIGNMENT_OBSOLETE, ManagementStrings.Obsolete());
            Add((int) ElementProperties.ASSIGNMENT_OS, ManagementStrings.DeviceOs());
            Add((int) ElementProperties.ASSIGNMENT_TYPE, ManagementStrings.Type());
            Add((int) ElementProperties.ASSIGNMENT_STATUS, ManagementStrings.Status());
            Add((int)ElementProperties.ASSIGNMENT_TASK_ID, ManagementStrings.TaskId());
            Add((int)ElementProperties.ASSIGNMENT_TASK_NAME, ManagementStrings.TaskName());
        }
    }
}
