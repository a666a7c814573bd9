/*
 * Defines the settings and states of a report: the period it covers, its output format, run kind,
 * schedule unit, scope, status and report type.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum ReportDuration
    {
        FromTo = 0,
        LastDays = 1,
        LastWeeks = 2,
        LastMonths = 3,
        LastYears = 4
    }


    public enum ReportFormat
    {
        Html = 0,
        Csv = 1,
        /// <summary>
        /// The report data as the server keeps it (the server tools export it so).
        /// </summary>
        XML = 2
    }

    public enum ReportRunType
    {
        RunOnce = 0,
        Scheduled = 1,
        NoTemplate = 2
    }

    public enum ReportScheduleUnit
    {
        /// <summary>
        /// Units rise in length from Seconds at 0 to Years at 6.
        /// </summary>
        Seconds = 0,
        Minutes = 1,
        Hours = 2,
        Days = 3,
        Weeks = 4,
        Months = 5,
        Years = 6
    }

    public enum ReportScope
    {
        EntireOrganization = 0,
        ByCollection = 1
    }

    public enum ReportStatus
    {
        InProgress = 0,
        Done = 1,
        Failed = 2
    }

    public enum ReportType
    {
        StorageReport = 0,
        /// <summary>
        /// No member has value 1; BIUpdateDryRunModuleLevel starts at 2, so a raw 1 casts to an
        /// unnamed ReportType.
        /// </summary>
        BIUpdateDryRunModuleLevel = 2,
        BIUpdateDryRunProgramLevel = 3,
        DeviceHardwareReport = 4,
        CvdIntegrityReport = 5,
        SystemTemplateReport = 6,
        LayerIntegrityReport = 7,
        CEProgressReport = 8,
        OSMigrationProgressReport = 9,
        DataProtectionReport = 10,
        PurgeReportsTask = 11
    }
}
