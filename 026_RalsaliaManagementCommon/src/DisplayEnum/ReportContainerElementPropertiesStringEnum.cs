/*
 * Builds display labels for report-container element properties. Each is keyed by the int value of
 * its ElementProperties member and filled from ManagementStrings when the constructor runs.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class ReportContainerElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public ReportContainerElementPropertiesStringEnum()
        {
            Add((int)ElementProperties.REPORT_CONTAINER_ID, ManagementStrings.Id());
            // Some texts are shared with the report table: the container name uses
            // ReportContainerName and the creation time uses ReportDate, so both tables show the
            // same wording for these.
            Add((int)ElementProperties.REPORT_CONTAINER_NAME, ManagementStrings.ReportContainerName());
            Add((int)ElementProperties.REPORT_CONTAINER_CREATED_BY, ManagementStrings.CreatedBy());
            Add((int)ElementProperties.REPORT_CONTAINER_CREATED, ManagementStrings.ReportDate());
            Add((int)ElementProperties.REPORT_CONTAINER_TYPE, ManagementStrings.ReportTemplateType());
            Add((int)ElementProperties.REPORT_CONTAINER_LAST_MODIFIED, ManagementStrings.LastModifiedDate());
            Add((int)ElementProperties.REPORT_CONTAINER_DETAILS, ManagementStrings.Details());
            Add((int)ElementProperties.REPORT_CONTAINER_SCHEDULE, ManagementStrings.ReportContainerSchedule());
        }
    }
}
