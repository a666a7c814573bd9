/*
 * Pairs report element properties, cast to int, with display text from ManagementStrings. Two of
 * these properties describe the report's web container.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class ReportElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public ReportElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.REPORT_ID, ManagementStrings.Id());
            Add((int) ElementProperties.REPORT_NAME, ManagementStrings.ReportName());
            Add((int) ElementProperties.REPORT_STATUS, ManagementStrings.Status());
            Add((int) ElementProperties.REPORT_USER, ManagementStrings.UserName());
            Add((int) ElementProperties.REPORT_CREATED, ManagementStrings.ReportDate());
            Add((int) ElementProperties.REPORT_TYPE, ManagementStrings.ReportType());
            Add((int) ElementProperties.REPORT_DETAILS, ManagementStrings.Details());
            // REPORT_WEBCONTAINER_ID and REPORT_WEBCONTAINER_NAME use the report-container texts,
            // so they read the same as the matching entries of the container table.
            Add((int) ElementProperties.REPORT_WEBCONTAINER_ID, ManagementStrings.ReportContainerId());
            Add((int) ElementProperties.REPORT_WEBCONTAINER_NAME, ManagementStrings.ReportContainerName());
        }
    }
}
