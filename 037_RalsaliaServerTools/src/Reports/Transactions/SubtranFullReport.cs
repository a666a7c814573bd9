/*
 * Exports every sub-transaction in the export database to SubtranFullReport.csv, one row per entry
 * after a header row. Each row holds start and end times, a computed duration, details of the
 * parent transaction, and file and byte counts before and after dedup. Go reads the base-class
 * reportPath and exportDB, builds each row in a StringBuilder in header order, and closes the
 * writer at the end.
 */
using System.IO;
using System.Linq;
using System.Text;
using Ralsalia.Server.Tools.Analysis;

namespace Ralsalia.Server.Tools.Reports.Transactions
{
    class SubtranFullReport : BaseReport
    {
        public SubtranFullReport(string reportPath, ExportDb exportDb) : base(reportPath, exportDb)
        {
        }

        public override void Go()
        {
            TextWriter csvFile = new StreamWriter(Path.Combine(reportPath, @"SubtranFullReport.csv"));
            StringBuilder str = new StringBuilder();
            str.Append("Id, ");
            str.Append("PvdId, ");
            str.Append("PvdName,");
            str.Append("StartTime,");
            str.Append("EndTime, ");
            str.Append("Duration(min), ");
            str.Append("SubTrnType, ");
            str.Append("TransactionType, ");
            str.Append("TransactionId, ");
            str.Append("BaseImageId, ");
            str.Append("TrnStatus, ");
            str.Append("TotalFileCount, ");
            str.Append("PostDedupFileCount, ");
            str.Append("TotalDataSize, ");
            str.Append("PostDedupDataSize, ");
            str.Append("PreLzTransferSize, ");
            str.Append("ActualTransferSize, ");
            csvFile.WriteLine(str.ToString());

            foreach(SubTransactionEx subTrn in exportDB.SubTransactionTable.Values)
            {
                str = new StringBuilder();
                str.Append(subTrn.Id).Append(", ");
                str.Append(subTrn.PvdId).Append(", ");
                str.Append(subTrn.PvdName).Append(",");
                // Times use a month/day/two-digit-year format with a 24-hour clock and seconds.
                str.Append(subTrn.StartTime.ToString("M/d/yy H:mm:ss")).Append(",");
                // EndTime is nullable and is read through Value, so each sub-transaction is
                // expected to have finished, and a missing EndTime throws
                // InvalidOperationException and stops the report.
                str.Append(subTrn.EndTime.Value.ToString("M/d/yy H:mm:ss")).Append(", ");
                // The duration is EndTime minus StartTime in fractional minutes, so a start at
                // 10:00:00 and an end at 10:01:30 give 1.5.
                str.Append(subTrn.EndTime.Value.Subtract(subTrn.StartTime).TotalMinutes).Append(", ");
                // This is the sub-transaction's own type, written under the SubTrnType header, and
                // the next column holds the parent transaction's type.
                str.Append(subTrn.TransactionType.ToString()).Append(", ");
                // When no parent transaction is linked, both TransactionType and TransactionId
                // show ??? so the remaining columns stay aligned.
                str.Append(subTrn.Transaction != null ? subTrn.Transaction.TransactionType.ToString() : "???").Append(", ");
                str.Append(subTrn.Transaction != null ? subTrn.Transaction.ID.ToString() : "???").Append(", ");
                str.Append(subTrn.BiID).Append(", ");
                str.Append(subTrn.Status).Append(", ");
                str.Append(subTrn.TotalFileCount).Append(", ");
                str.Append(subTrn.PostDedupFileCount).Append(", ");
                str.Append(subTrn.TotalDataSize).Append(", ");
                str.Append(subTrn.PostDedupDataSize).Append(", ");
                str.Append(subTrn.PreLzTransferSize).Append(", ");
                str.Append(subTrn.ActualTransferSize).Append(", ");
                csvFile.WriteLine("{0}", str.ToString());
            }

            // Closing the writer flushes the buffered rows into the file.
            csvFile.Close();
        }


    }
}
