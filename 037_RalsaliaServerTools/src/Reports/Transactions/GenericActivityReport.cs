using System;
using System.IO;
using System.Linq;
using Ralsalia.Server.Tools.Analysis;

namespace Ralsalia.Server.Tools.Reports.Transactions
{
    class GenericActivityReport : BaseReport
    {
        private string reportName;
        private SubTransactionEx[] transactions;

        public GenericActivityReport(string reportPath, ExportDb tables, string reportName, SubTransactionEx[] transactions)
            : base(reportPath, tables)
        {
            this.reportName = reportName;
            this.transactions = transactions;
        }

        public override void Go()
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(reportPath, reportName)))
            {
                sw.WriteLine("\n\nSummary\n");
                // The header list and every AddLine call must give the same number of columns in
                // the same order, because each AddLine pairs a format string with a value per
                // column.
                TableWriter tw = new TableWriter(sw,
                                                 "Type", "ActiveDays", "Active users", "Number of successful transactions", "Transferred(GB)", "DataSize(GB)", "PostDedupDataSize(GB)", "PreLzTransferSize(GB)",
                                                 "FileCount", "PostDedupFileCount", 
                                                 "Transaction time(h)", "Average transaction time(min)", "Average transaction throughput (KB/s)", "Avg transfer/transaction(MB)", "Avg PostDedupDataSize/transaction(MB)", "Avg PreLzTransferSize/transaction(MB)",
                                                 "Failed transactions", "Failed transactions due to NetworkError",
                                                 "MinWan bw (Kb/s)", "OptimizedWan bw (Kb/s)");
                var results = new[]
                {
                    new
                    {
                        Name = "All",
                        Table = transactions
                    },
                    new
                    {
                        Name = "Laptop users",
                        Table = transactions.Where(subtran => subtran.Pvd != null ? subtran.Pvd.Laptop ?? false : false).ToArray()
                    },
                    new
                    {
                        Name = "All excluding Fri-Sat",
                        Table = transactions.Where(subtran => subtran.StartTime.DayOfWeek != DayOfWeek.Friday && subtran.StartTime.DayOfWeek != DayOfWeek.Saturday).ToArray()
                    },
                    new
                    {
                        Name = "All excluding Sat-Sun",
                        Table = transactions.Where(subtran => subtran.StartTime.DayOfWeek != DayOfWeek.Saturday && subtran.StartTime.DayOfWeek != DayOfWeek.Sunday).ToArray()
                    }
                };

                foreach (var x in results)
                {
                    var ts = new TransactionStatistics(x.Table);

                    // Summary sizes are in decimal GB (divided by 1e9) while the weekly and daily
                    // tables give Transferred and DataSize in MB (1e6); the column headers carry
                    // the units, so change both together.
                    tw.AddLine("{0}", x.Name,
                               "{0}", ts.ActiveDays,
                               "{0}", ts.ActiveUsers,
                               "{0}", ts.NumberOfTransactions,
                               "{0:F2}", ts.Transferred / 1e9,
                               "{0:F2}", ts.DataSize / 1e9,
                               "{0:F2}", ts.PostDedupDataSize / 1e9,
                               "{0:F2}", ts.PreLzTransferSize / 1e9,
                               "{0}", ts.Files,
                               "{0}", ts.PostDedupFileCount,
                               "{0:F1}", ts.TransactionTimeS / 3600.0,
                               "{0:F1}", ts.AvgTransactionTimeS / 60.0,
                               "{0:F1}", ts.AvgTransactionThroughputKB_s,
                               "{0:F2}", ts.AvgTransferredPerTransaction / 1e6,
                               "{0:F2}", ts.AvgPostDedupDataSizePerTransaction / 1e6,
                               "{0:F2}", ts.AvgPreLzTransferSize / 1e6,
                               "{0}", ts.FailedTransactions,
                               "{0}", ts.FailedDueToNetwork,
                               "{0:F2}", ts.MinWanBWKb_s,
                               "{0:F2}", ts.OptimizedWanBWKb_s);
                }

                sw.WriteLine("\nWeekly activity report\n");

                var weeks = new[]
                {
                    new
                    {
                        Title = "All clients",
                        Table = transactions
                    },
                    new
                    {
                        Title = "Laptop users",
                        Table = transactions.Where(subtran => subtran.Pvd != null ? subtran.Pvd.Laptop ?? false : false).ToArray()
                    }
                };

                foreach (var x in weeks)
                {
                    // Rows are grouped by the Sunday that starts their week and sorted by that
                    // date, so each row in the weekly table is one Sunday-to-Saturday span in date
                    // order.
                    var w = x.Table.GroupBy(row => GetStartOfWeek(row.StartTime, DayOfWeek.Sunday)).OrderBy(row => row.Key);

                    sw.WriteLine();
                    sw.WriteLine(x.Title);
                    // Each client set gets its own table writer after its title, so the header row
                    // repeats under every title.
                    TableWriter tw2 = new TableWriter(sw,
                                                      "Date", "WeekNumber",
                                                      "Active users",
                                                      "Number of transactions",
                                                      "Transferred(MB)",
                                                      "DataSize(MB)",
                                                      "PostDedupDataSize(GB)",
                                                      "PreLzTransferSize(GB)",
                                                      "FileCount",
                                                      "PostDedupFileCount",
                                                      "Transaction time(h)",
                                                      "Transactions/User/Day",
                                                      "Average transaction time(min)", "Average transaction throughput (KB/s)", "Avg transfer/transaction(MB)", "Avg PostDedupDataSize/transaction(MB)", "Avg PreLzTransferSize/transaction(MB)",
                                                      "Failed transactions", "Failed transactions due to NetworkError",
                                                      "MinWan bw (Kb/s)", "OptimizedWan bw (Kb/s)");
                    foreach (var i in w)
                    {
                        TransactionStatistics ts = new TransactionStatistics(i.ToArray());

                        // Weeks with no active users are skipped, so the per-user-per-day ratio
                        // below never divides by zero users; if ActiveDays can be zero for a week
                        // that still has users, the ratio prints as infinity or NaN rather than
                        // throwing, because the arithmetic is in double.
                        if (ts.ActiveUsers != 0)
                            tw2.AddLine("{0}", i.Key.ToString("M/d/yyyy"), "{0}", WeekNumber(i.Key),
                                       "{0}", ts.ActiveUsers,
                                       "{0}", ts.NumberOfTransactions,
                                       "{0:F2}", ts.Transferred / 1e6,
                                       "{0:F2}", ts.DataSize / 1e6,
                                       "{0:F2}", ts.PostDedupDataSize / 1e9,
                                       "{0:F2}", ts.PreLzTransferSize / 1e9,
                                       "{0}", ts.Files,
                                       "{0}", ts.PostDedupFileCount,
                                       "{0:F1}", ts.TransactionTimeS / 3600.0,
                                       "{0:F1}", ((double)ts.NumberOfTransactions / ts.ActiveUsers) / ts.ActiveDays,
                                       "{0:F1}", ts.AvgTransactionTimeS / 60.0,
                                       "{0:F1}", ts.AvgTransactionThroughputKB_s,
                                       "{0:F2}", ts.AvgTransferredPerTransaction / 1e6,
                                       "{0:F2}", ts.AvgPostDedupDataSizePerTransaction / 1e6,
                                       "{0:F2}", ts.AvgPreLzTransferSize / 1e6,
                                       "{0}", ts.FailedTransactions,
                                       "{0}", ts.FailedDueToNetwork,
                                       "{0:F2}", ts.MinWanBWKb_s,
                                       "{0:F2}", ts.OptimizedWanBWKb_s);
                    }
                }

                sw.WriteLine("\nDaily activity report\n");

                var days = new[]
                {
                    new
                    {
                        Title = "All clients",
                        Table = transactions
                    },
                    new
                    {
                        Title = "Laptop users",
                        Table = transactions.Where(subtran => subtran.Pvd != null ? subtran.Pvd.Laptop ?? false : false).ToArray()
                    }
                };

                foreach (var x in days)
                {
                    // Rows are grouped by calendar date with the time of day dropped, so every
                    // transaction started on the same date lands in one row, e.g. 09:15 and 23:50
                    // on the same day share a group.
                    var d = x.Table.GroupBy(row => new DateTime(row.StartTime.Year, row.StartTime.Month, row.StartTime.Day)).OrderBy(row => row.Key);

                    sw.WriteLine();
                    sw.WriteLine(x.Title);
                    TableWriter tw2 = new TableWriter(sw,
                                                      "Date", "WeekDay",
                                                      "Active users",
                                                      "Number of transactions",
                                                      "Transferred(MB)",
                                                      "DataSize(MB)",
                                                      "PostDedupDataSize(GB)",
                                                      "PreLzTransferSize(GB)",
                                                      "FileCount",
                                                      "PostDedupFileCount",
                                                      "Transaction time(h)", 
                                                      "Transactions/User",
                                                      "Average transaction time(min)", "Average transaction throughput (KB/s)", "Avg transfer/transaction(MB)", "Avg PostDedupDataSize/transaction(MB)", "Avg PreLzTransferSize/transaction(MB)",
                                                      "Failed transactions", "Failed transactions due to NetworkError",
                                                      "MinWan bw (Kb/s)", "OptimizedWan bw (Kb/s)");
                    foreach (var i in d)
                    {
                        TransactionStatistics ts = new TransactionStatistics(i.ToArray());

                        // Days with no active users are skipped, so the per-user ratio below never
                        // divides by zero; removing this check would print NaN or infinity, not
                        // throw, since the division is in double.
                        if (ts.ActiveUsers != 0)
                            tw2.AddLine("{0}", i.Key.ToString("M/d/yyyy"), "{0}", i.Key.DayOfWeek,
                                       "{0}", ts.ActiveUsers,
                                       "{0}", ts.NumberOfTransactions,
                                       "{0:F2}", ts.Transferred / 1e6,
                                       "{0:F2}", ts.DataSize / 1e6,
                                       "{0:F2}", ts.PostDedupDataSize / 1e9,
                                       "{0:F2}", ts.PreLzTransferSize / 1e9,
                                       "{0}", ts.Files,
                                       "{0}", ts.PostDedupFileCount,
                                       "{0:F1}", ts.TransactionTimeS / 3600.0,
                                       "{0:F1}", (double)ts.NumberOfTransactions / ts.ActiveUsers,
                                       "{0:F1}", ts.AvgTransactionTimeS / 60.0,
                                       "{0:F1}", ts.AvgTransactionThroughputKB_s,
                                       "{0:F2}", ts.AvgTransferredPerTransaction / 1e6,
                                       "{0:F2}", ts.AvgPostDedupDataSizePerTransaction / 1e6,
                                       "{0:F2}", ts.AvgPreLzTransferSize / 1e6,
                                       "{0}", ts.FailedTransactions,
                                       "{0}", ts.FailedDueToNetwork,
                                       "{0:F2}", ts.MinWanBWKb_s,
                                       "{0:F2}", ts.OptimizedWanBWKb_s);
                    }
                }

                // The using block closes the writer again on exit; this explicit close only
                // flushes the report earlier.
                sw.Close();
            }
        }
    }
}
