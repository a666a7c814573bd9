using System;
using OfficeOpenXml;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Management.Server.Server.ReportExporter;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class ReportExportTests
    {
        [Fact]
        public void ScheduledReportIsWrittenAsParametersStatisticsAndItsTable()
        {
            var report = new DataProtectionResult
            {
                ReportName = "weekly",
                CreatedBy = "admin",
                StartTime = new DateTime(2020, 1, 1),
                EndTime = new DateTime(2020, 1, 8),
                Interval = 7,
                IntervalUnit = ReportScheduleUnit.Days
            };
            report.ReportContents.Add(new DataProtectionCvdResult { CvdName = "desk1", Status = DataProtectionCvdStatus.Protected });
            report.ReportContents.Add(new DataProtectionCvdResult { CvdName = "desk2", Status = DataProtectionCvdStatus.Protected });
            var builder = new ExcelBuilder();
            ExcelReportBuilderUtils.ConfigureReportBuilder(builder);

            using (var package = new ExcelPackage())
            {
                var sheet = package.Workbook.Worksheets.Add("Report");
                builder.BuildData(sheet, report);

                Assert.Equal("Report Parameters", sheet.Cells[1, 1].Value);
                Assert.Equal("Report Type", sheet.Cells[2, 1].Value);
                Assert.True(sheet.Cells[1, 1].Style.Font.Bold);
                Assert.Equal("Time Frame", sheet.Cells[6, 1].Value);
                Assert.Equal("2020-01-01 00:00:00 - 2020-01-08 00:00:00", sheet.Cells[6, 2].Value);
                Assert.Equal("7 Days", sheet.Cells[7, 2].Value);
                Assert.Equal("Protected", sheet.Cells[11, 1].Value);
                Assert.Equal(2, sheet.Cells[11, 2].Value);
                Assert.Equal("CVD Name", sheet.Cells[14, 1].Value);
                Assert.Equal("desk2", sheet.Cells[16, 1].Value);
            }
        }
    }
}
