using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using OfficeOpenXml.Style;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.ReportExporter
{
    /// <summary>
    /// The styles, formatters and plugins that the report types' Excel attributes name.
    /// </summary>
    public static class ExcelReportBuilderUtils
    {
        public static void ConfigureReportBuilder(ExcelBuilder builder)
        {
            builder.AddStyle(ReportData.HeaderStyle, s => { s.Font.Bold = true; s.Font.Size = 14; });
            builder.AddStyle(ReportData.ParameterHeaderStyle, s => s.Font.Bold = true);
            builder.AddStyle(ReportData.ColumnHeaderStyle, s => { s.Font.Bold = true; s.Border.Bottom.Style = ExcelBorderStyle.Thin; });
            builder.AddStyle(ReportData.TableDataTextStyle, s => s.WrapText = true);

            builder.AddFormatter(ReportData.DatetimeFormatter, DateTimeFormatter, "yyyy-MM-dd HH:mm:ss");
            builder.AddFormatter(ReportData.SpaceSeperateFormatter, p => v => v is IEnumerable && !(v is string) ? string.Join(" ", ((IEnumerable)v).Cast<object>()) : v);
            builder.AddFormatter(ReportData.ByteFormatter, p => v => (Convert.ToDouble(v) / (1024 * 1024)).ToString("0.##", CultureInfo.InvariantCulture) + " MB");
            builder.AddFormatter(ReportData.DayFromSecondsFormatter, p => v => (Convert.ToDouble(v) / 86400).ToString("0.##", CultureInfo.InvariantCulture));
            builder.AddFormatter(ReportData.ReportTypeLiteralFormatter, p => v => new ReportTypeStringEnum().ToString((ReportType)v));

            builder.AddPlugin(ReportData.TimeFrameProperty, (type, entry, data) => Rows(ReportData.ParameterHeaderStyle,
                new object[] { "Time Frame", builder.Format(Read(data, "StartTime"), ReportData.DatetimeFormatter) + " - " + builder.Format(Read(data, "EndTime"), ReportData.DatetimeFormatter) }));
            builder.AddPlugin(ReportData.ResolutionProperty, (type, entry, data) => Rows(ReportData.ParameterHeaderStyle,
                new object[] { "Report Resolution", Read(data, "Interval") + " " + Read(data, "IntervalUnit") }));
            builder.AddPlugin(ReportData.StatisticProperty, (type, entry, data) => Rows(ReportData.ParameterHeaderStyle,
                ((IEnumerable)Read(data, "ReportContents")).Cast<object>().GroupBy(x => Read(x, "Status")).Select(x => new object[] { x.Key.ToString(), x.Count() }).ToArray()));
            builder.AddPlugin(ReportData.WebCvdIntegrityLabelProperty, (type, entry, data) => Rows(ReportData.TableDataTextStyle,
                (((CvdIntegrityReport)data).Messages ?? new CvdIntegrityReportMessage[0]).Select(x => new object[] { x.GetMessageType.ToString(), Describe(x) }).ToArray()));
        }

        private static Formatter DateTimeFormatter(params string[] param)
        {
            return v => v is DateTime ? ((DateTime)v).ToString(param[0], CultureInfo.InvariantCulture) : v;
        }

        private static Frame Rows(string labelStyle, params object[][] rows)
        {
            var frame = new Frame { LabelStyle = labelStyle };
            foreach (var row in rows)
            {
                frame.Rows.Add(row);
            }
            return frame;
        }

        private static object Read(object data, string property)
        {
            var info = data.GetType().GetProperty(property);
            return info == null ? null : info.GetValue(data, null);
        }

        private static string Describe(CvdIntegrityReportMessage message)
        {
            var summary = message as ManifestSummaryMessage;
            if (summary != null) return string.Format("{0}: {1} files, {2} bytes", summary.Label, summary.TotalFileCount, summary.TotalFileSize);
            var signature = message as SigMismatchMessage;
            if (signature != null) return signature.Path;
            var size = message as SizeMismatchMessage;
            if (size != null) return string.Format("{0}: {1} bytes expected, {2} found", size.Path, size.ManifestSize, size.FoundSize);
            var general = message as GeneralMessage;
            if (general != null) return general.Message;
            var fixedManifest = message as ManifestFixedMessage;
            return fixedManifest == null ? null : fixedManifest.ManifestBackupPath;
        }
    }
}
