/*
 * Ranks Cvds by steady-state upload volume, first per week and then per day, and writes both
 * tables to one stream. Each section groups the SteadyState subtransactions by period and builds
 * TransactionStatistics for the period to get totals and the active-user count. It then groups the
 * period's rows by PvdId and ranks those groups by summed ActualTransferSize. Periods whose
 * statistics show no active users are left out. The weekly and daily blocks repeat the same steps
 * and differ only in the grouping key and the second column.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Tools.Reports.Transactions
{
    /// <summary>
    /// Writes one CSV with a weekly table and then a daily table. Both cover steady-state (SteadyState)
    /// subtransactions and show totals and the five PvdIds with the most bytes transferred.
    /// </summary>
    class SSHotestCvds : BaseReport
    {
        /// <summary>
        /// Number of CvdId/Transferred column pairs on each row. The pair header is passed to
        /// ArrayDup with this count, and the ranking loops fill or pad exactly this many slots.
        /// </summary>
        public const int HotestCount = 5;

        public SSHotestCvds(string reportPath, Analysis.ExportDb tables) :
            base(reportPath, tables)
        {
        }

        public override void Go()
        {
            // One writer is shared by both sections and is closed only at the end of Go.
            TextWriter w = new StreamWriter(Path.Combine(reportPath, "SSHotestCvds.csv"));
            w.WriteLine("\nWeekly hotest cvds report\n");

            // First, handle weekly
            foreach (var info in new ColumnSelect<string, Analysis.SubTransactionEx[]>[] 
                        {
                new ColumnSelect<string, Analysis.SubTransactionEx[]>("All clients", 
                    exportDB.SubTransactionTable.Values.Where(
                    (Analysis.SubTransactionEx subtran) => { return subtran.TransactionType == TransactionType.SteadyState; }).ToArray()),
            })
            {
                // Each week's key is what GetStartOfWeek returns for the row's StartTime with
                // Sunday as the first day, and weeks are written oldest first.
                var weeks = from row in info.Table group row by BaseReport.GetStartOfWeek(row.StartTime, DayOfWeek.Sunday)
                            into subset orderby subset.Key select subset;

                w.WriteLine();
                w.WriteLine(info.Title);
                BaseReport.TableWriter table = new TableWriter(w, BaseReport.CombineArrays(new string[] { "Date", "WeekNumber", "OverallTransferred(GB)", "CvdCount", "AvgTransferredPerCvd(MB)" }, BaseReport.ArrayDup(new string[] { "CvdId", "Transferred(MB)" }, HotestCount)));

                foreach (var week in weeks)
                {
                    TransactionStatistics stats = new TransactionStatistics(week.ToArray());
                    // Skipping periods with no active users keeps the average column from dividing
                    // by zero.
                    if (stats.ActiveUsers == 0) continue;

                    table.StartLine();
                    // GB and MB are decimal here. For example, an UploadTransferred of
                    // 3,000,000,000 bytes over 4 active users prints 3.00 in the overall column
                    // and 750.00 in the average column.
                    table.AddColsToLine(
                        "{0}", week.Key.ToString("M/d/yyyy"),
                        "{0}", WeekNumber(week.Key),
                        "{0:F2}", stats.UploadTransferred / 1000000000.0,
                        "{0}", stats.ActiveUsers,
                        "{0:F2}", ((double)stats.UploadTransferred) / ((double)stats.ActiveUsers) / 1000000.0
                        );

                    IEnumerable<IGrouping<PvdId, Analysis.SubTransactionEx>> cvds = from row in week
                               group row by row.PvdId into cvd
                               orderby cvd.Sum((Analysis.SubTransactionEx subtran) => { return subtran.ActualTransferSize; })
                               select cvd;

                    // The query sorts ascending by summed ActualTransferSize, so Reverse puts the
                    // largest transfer first. Groups with equal sums come out in the reverse of
                    // their ascending order.
                    cvds = cvds.Reverse();

                    for (int i = 0; i < HotestCount; i++)
                    {
                        // When there are fewer Cvds than HotestCount, each remaining slot gets
                        // four empty strings: one blank format/value pair each for CvdId and
                        // Transferred. This keeps every row as wide as the header.
                        if (i >= cvds.Count())
                        {
                            table.AddColsToLine("", "", "", "");

                            continue;
                        }

                        // The group's sum is computed again here and shown in decimal MB with one
                        // decimal place, so 2,500,000 bytes prints as 2.5.
                        table.AddColsToLine(
                            "{0}", cvds.ElementAt(i).Key,
                            "{0:F1}", cvds.ElementAt(i).Sum((Analysis.SubTransactionEx subtran) => { return subtran.ActualTransferSize; }) / 1000000.0
                        );
                    }

                    table.CompleteLine();
                }
            }

            w.WriteLine("\nDaily hotest cvds report\n");

            // Daily
            foreach (var info in new ColumnSelect<string, Analysis.SubTransactionEx[]>[] 
                        {
                new ColumnSelect<string, Analysis.SubTransactionEx[]>("All clients", 
                    exportDB.SubTransactionTable.Values.Where(
                    (Analysis.SubTransactionEx subtran) => { return subtran.TransactionType == TransactionType.SteadyState; }).ToArray()),
            })
            {
                // Days are keyed by the calendar date of StartTime with the time of day dropped,
                // so rows at 09:00 and 14:30 on the same date fall into one group.
                var days = from row in info.Table group row by new DateTime(row.StartTime.Year, row.StartTime.Month, row.StartTime.Day)
                           into subset orderby subset.Key select subset;

                w.WriteLine();
                w.WriteLine(info.Title);
                // Same layout as the weekly table, except that the second column holds the weekday
                // name instead of the week number.
                BaseReport.TableWriter table = new TableWriter(w, BaseReport.CombineArrays(new string[] { "Date", "WeekDay", "OverallTransferred(GB)", "CvdCount", "AvgTransferredPerCvd(MB)" }, BaseReport.ArrayDup(new string[] { "CvdId", "Transferred(MB)" }, HotestCount)));

                foreach (var day in days)
                {
                    TransactionStatistics stats = new TransactionStatistics(day.ToArray());
                    if (stats.ActiveUsers == 0) continue;

                    table.StartLine();
                    table.AddColsToLine(
                        "{0}", day.Key.ToString("M/d/yyyy"),
                        "{0}", day.Key.DayOfWeek,
                        "{0:F2}", stats.UploadTransferred / 1000000000.0,
                        "{0}", stats.ActiveUsers,
                        "{0:F2}", ((double)stats.UploadTransferred) / ((double)stats.ActiveUsers) / 1000000.0
                        );

                    IEnumerable<IGrouping<PvdId, Analysis.SubTransactionEx>> cvds = from row in day
                               group row by row.PvdId into cvd
                               orderby cvd.Sum((Analysis.SubTransactionEx subtran) => { return subtran.ActualTransferSize; })
                               select cvd;

                    cvds = cvds.Reverse();

                    for (int i = 0; i < HotestCount; i++)
                    {
                        if (i >= cvds.Count())
                        {
                            table.AddColsToLine("", "", "", "");

                            continue;
                        }

                        table.AddColsToLine(
                            "{0}", cvds.ElementAt(i).Key,
                            "{0:F1}", cvds.ElementAt(i).Sum((Analysis.SubTransactionEx subtran) => { return subtran.ActualTransferSize; }) / 1000000.0
                        );

                    }

                    table.CompleteLine();
                }
            }

            // Close flushes the buffered text so that both sections reach the file.
            w.Close();
        }
    }
}
