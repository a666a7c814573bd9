using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.Reports
{
    /// <summary>
    /// Writes the management server's legacy reports (CE progress, data protection, OS migration
    /// and CVD integrity) as CSV files, which Excel opens, into a folder; counts the reports
    /// written and those that failed.
    /// </summary>
    public class ExportLegacyReportHelper
    {
        /// <summary>
        /// The report types of the tool's -type values 1 to 4; 0 takes them all.
        /// </summary>
        private static readonly ReportType[] LegacyTypes =
        {
            ReportType.CEProgressReport, ReportType.DataProtectionReport, ReportType.OSMigrationProgressReport, ReportType.CvdIntegrityReport
        };

        private readonly string mgmtAddress;
        private readonly string outFolder;

        public int Success { get; private set; }

        public int Failure { get; private set; }

        public ExportLegacyReportHelper(string mgmtAddress, string outFolder)
        {
            this.mgmtAddress = mgmtAddress;
            this.outFolder = outFolder;
        }

        /// <summary>
        /// Exports the reports of the type created from the start of the from day to the end of the
        /// to day; a date left at DateTime.MinValue sets no bound.
        /// </summary>
        public void ExportReport(int reportType, DateTime from, DateTime to)
        {
            Directory.CreateDirectory(outFolder);
            AdminApiProxy adminApi = Utils.ConnectToServer(mgmtAddress, Console.Out);
            try
            {
                foreach (ReportInfo report in GetReports(adminApi))
                {
                    bool typeMatches = reportType == 0 ? Array.IndexOf(LegacyTypes, report.Type) >= 0 : report.Type == LegacyTypes[reportType - 1];
                    if (!typeMatches || (from != DateTime.MinValue && report.Created < from) || (to != DateTime.MinValue && report.Created >= to.AddDays(1)))
                    {
                        continue;
                    }
                    try
                    {
                        Export(adminApi, report);
                        Success++;
                    }
                    catch (Exception ex)
                    {
                        Failure++;
                        Console.WriteLine("Failed to export report {0} ({1}): {2}", report.ReportId.Id, report.Name, Utils.GetError(ex));
                    }
                }
            }
            finally
            {
                Utils.SafeCloseConnection(adminApi);
            }
        }

        private static IEnumerable<ReportInfo> GetReports(AdminApiProxy adminApi)
        {
            var reports = new List<ReportInfo>();
            var pageProperties = new PageProperties();
            QueryPage<ReportInfo> page;
            do
            {
                page = adminApi.NextReports(pageProperties);
                reports.AddRange(page.Elements);
                pageProperties.PageIndex++;
            } while (page.NextPageAvailable);
            return reports;
        }

        /// <summary>
        /// The server sends the content deflate-compressed.
        /// </summary>
        private void Export(AdminApiProxy adminApi, ReportInfo report)
        {
            byte[] content = adminApi.GetReportContent(report.ReportId, ReportFormat.Csv);
            string file = Path.Combine(outFolder, string.Format("{0}_{1}_{2:yyyyMMddHHmmss}.csv", report.Type, report.ReportId.Id, report.Created));
            using (var deflate = new DeflateStream(new MemoryStream(content), CompressionMode.Decompress))
            using (var output = File.Create(file))
            {
                deflate.CopyTo(output);
            }
            Console.WriteLine("Exported report {0} ({1}) to {2}", report.ReportId.Id, report.Name, file);
        }
    }
}
