/*
 * Writes DataTransactionFullReport.csv with one row for each data transaction in the export
 * database. Each row lists timing, type, status and the file and size counters, then that
 * transaction's subtransactions. Go writes the header, builds every row in the same column order,
 * and closes the writer after the last row.
 */
using System.Linq;
using System.IO;
using System.Text;
using Ralsalia.Server.Tools.Analysis;
using Ralsalia.Server.Tools;

namespace Ralsalia.Server.Tools.Reports.Transactions
{
    class  DataTransactionTableFullReport : BaseReport
    {
        public DataTransactionTableFullReport(string reportPath, ExportDb exportDb) : base(reportPath, exportDb)
        {
        }

        public override void Go()
        {
            TextWriter tw = new StreamWriter(Path.Combine(reportPath, "DataTransactionFullReport.csv"));

            StringBuilder line = new StringBuilder();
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
            line.Append("ReflectorActualTransferSize, ");
            // This last header entry stands for a variable number of columns. Each subtransaction
            // adds one column holding its id and its type, joined by a semicolon.
            line.Append("SubtranId;SubtranType, ...");
            tw.WriteLine(line.ToString());

            foreach (DataTransactionEx trn in  exportDB.DataTransactionTable.Values )
            {
                line = new StringBuilder();

                line.Append(trn.ID).Append(", ");
                line.Append(trn.PvdId).Append(", ");
                line.Append(trn.PvdName).Append(",");
                // Times are written as month/day/two-digit-year with a 24-hour clock and no
                // leading zero on the month, day or hour.
                line.Append(trn.StartTime.ToString("M/d/yy H:mm:ss")).Append(",");
                line.Append(trn.EndTime.Value.ToString("M/d/yy H:mm:ss")).Append(", ");
                // Duration is the end time minus the start time, in fractional minutes. A
                // transaction running from 10:00:00 to 10:01:30 gives 1.5.
                line.Append(trn.EndTime.Value.Subtract(trn.StartTime).TotalMinutes).Append(", ");
                line.Append(trn.TransactionType.ToString()).Append(", ");
                line.Append(trn.BaseImageId).Append(", ");
                line.Append(trn.Status).Append(", ");
                line.Append(trn.TotalFileCount).Append(", ");
                line.Append(trn.PostDedupFileCount).Append(", ");
                line.Append(trn.TotalDataSize).Append(", ");
                line.Append(trn.PostDedupDataSize).Append(", ");
                line.Append(trn.PreLzTransferSize).Append(", ");
                line.Append(trn.ActualTransferSize).Append(", ");
                line.Append(trn.ReflectorActualTransferSize).Append(", ");

                // Subtransactions are written in the order the collection returns them. A
                // transaction with none ends after the ReflectorActualTransferSize column.
                foreach (SubTransactionEx subtrn in trn.Subtransactions)
                {
                    line.Append(subtrn.Id).Append(";").Append(subtrn.TransactionType).Append(", ");
                }

                tw.WriteLine("{0}", line.ToString());
            }

            

            tw.Close();
        }
    }
}
