/*
 * Builds TransactionFullReport.csv in the report directory: one header row, then one row per
 * transaction in the export database's transaction table, in the order the table yields them. Each
 * row lists identifiers, start and end times, the duration in minutes, type, status, and the file
 * counts and sizes.
 */
using System.IO;
using System.Text;
using Ralsalia.Server.Tools.Analysis;

namespace Ralsalia.Server.Tools.Reports.Transactions
{
    internal class TransactionTableFullReport : BaseReport
    {
        public TransactionTableFullReport(string reportPath, ExportDb exportDb)
            : base(reportPath, exportDb) { }

        public override void Go()
        {
            TextWriter writer = new StreamWriter(Path.Combine(reportPath, "TransactionFullReport.csv"));

            // print header
            StringBuilder line = new StringBuilder();
            // Header columns must stay in the same order as the fields appended for each row
            // below, and like each row the header ends with a separator.
            line.Append("Id, ");
            line.Append("PvdId, ");
            line.Append("PvdName,");
            line.Append("StartTime,");
            line.Append("EndTime, ");
            line.Append("Duration(min), ");
            line.Append("TrnType, ");
            line.Append("BaseImageId, ");
            line.Append("TrnStatus, ");
            line.Append("TotalFileCount, ");
            line.Append("PostDedupFileCount, ");
            line.Append("TotalDataSize, ");
            line.Append("PostDedupDataSize, ");
            line.Append("PreLzTransferSize, ");
            line.Append("ActualTransferSize, ");
            writer.WriteLine(line.ToString());

            foreach (TransactionInfoEx trn in exportDB.TransactionTable.Values)
            {
                line = new StringBuilder();
                line.Append(trn.TransactionId).Append(", ");
                line.Append(trn.PvdId).Append(", ");
                line.Append(trn.PvdName).Append(",");
                // Times use a short month/day/year, 24-hour pattern with no leading zeros on
                // month, day or hour.
                line.Append(trn.StartTime.ToString("M/d/yy H:mm:ss")).Append(",");
                line.Append(trn.EndTime.Value.ToString("M/d/yy H:mm:ss")).Append(", ");
                // Duration is fractional minutes; for example, a start of 9:00:00 and an end of
                // 9:30:30 gives 30.5.
                line.Append(trn.EndTime.Value.Subtract(trn.StartTime).TotalMinutes).Append(", ");
                line.Append(trn.TransactionType.ToString()).Append(", ");
                line.Append(trn.BaseImageIdentifier).Append(", ");
                line.Append(trn.Status).Append(", ");
                line.Append(trn.TotalFileCount).Append(", ");
                line.Append(trn.PostDedupFileCount).Append(", ");
                line.Append(trn.TotalSize).Append(", ");
                line.Append(trn.PostDedupDataSize).Append(", ");
                line.Append(trn.PreLzTransferSize).Append(", ");
                line.Append(trn.ActualSize).Append(", ");
                // The built row is passed as a "{0}" argument, so it is written as-is.
                writer.WriteLine("{0}", line.ToString());

            }

            // Closing flushes the buffered rows to the file.
            writer.Close();
        }
    }
}
