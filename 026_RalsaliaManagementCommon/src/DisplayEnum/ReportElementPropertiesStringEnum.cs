using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for individual reports. Keys here must not overlap with other presenters, or
    /// the earlier presenter in the composite list wins.
    /// </summary>
    public class ReportElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public ReportElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.Report_ID, ManagementStrings.Id());
            Add((int) ElementProperties.Report_Name, ManagementStrings.ReportName());
            Add((int) ElementProperties.Report_Status, ManagementStrings.Status());
            Add((int) ElementProperties.Report_UserName, ManagementStrings.UserName());
            Add((int) ElementProperties.Report_Date, ManagementStrings.ReportDate());
            Add((int) ElementProperties.Report_ReportType, ManagementStrings.ReportType());
            Add((int) ElementProperties.Report_Details, ManagementStrings.Details());
            Add((int) ElementProperties.Report_ReportContainerID, ManagementStrings.ReportContainerId());
            Add((int) ElementProperties.Report_ReportContainerName, ManagementStrings.ReportContainerName());
        }
    }
}
