/*
 * Declares saving, fetching and deleting scheduled reports by a long id; fetching also needs a
 * ReportType.
 */
namespace Ralsalia.Server.Common.Stores
{
    using Ralsalia.Common.SerializedObjects;

    public interface IScheduleReportStore
    {
        void SaveScheduleReport<TReport>(long reportId, TReport report);
        ReportData FetchScheduleReport(long reportId, ReportType type);
        void DeleteScheduleReport(long reportId);
    }
}
