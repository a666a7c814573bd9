using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for report containers. ReportContainer_Name shares its label text with
    /// Report_ReportContainerName in the report table.
    /// </summary>
    public class ReportContainerElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public ReportContainerElementPropertiesStringEnum()
        {
            Add((int)ElementProperties.ReportContainer_ID, ManagementStrings.Id());
            Add((int)ElementProperties.ReportContainer_Name, ManagementStrings.ReportContainerName());
            Add((int)ElementProperties.ReportContainer_UserName, ManagementStrings.CreatedBy());
            Add((int)ElementProperties.ReportContainer_Date, ManagementStrings.ReportDate());
            Add((int)ElementProperties.ReportContainer_ReportType, ManagementStrings.ReportTemplateType());
            Add((int)ElementProperties.ReportContainer_LastModifiedDate, ManagementStrings.LastModifiedDate());
            Add((int)ElementProperties.ReportContainer_Details, ManagementStrings.Details());
            Add((int)ElementProperties.ReportContainer_Schedule, ManagementStrings.ReportContainerSchedule());
        }
    }
}
