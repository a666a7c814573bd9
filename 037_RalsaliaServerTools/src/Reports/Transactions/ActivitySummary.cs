/*
 * Builds transaction activity reports as CSV files from the sub-transaction rows in the export
 * database. ActivitySummary.csv gets an overall summary for all rows and for laptop rows, then
 * weekly and daily breakdowns, then the ten PvdId groups with the largest transfer totals; an
 * hourly breakdown goes to a separate ActivityHourly.csv. Every table row is built the same way: a
 * TransactionStatistics over a set of rows fills the leading columns, then six transaction-type
 * subsets fill eleven columns each, and two failure counts end the row. All tables share one
 * header array built at the top of Go, so each section's subset order must match the type order in
 * that header. Rows go through TableWriter as StartLine, one or more AddColsToLine calls, then
 * CompleteLine.
 */
using System;
using System.IO;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Tools.Analysis;

namespace Ralsalia.Server.Tools.Reports.Transactions
{
    /// <summary>
    /// Report built on BaseReport; reportPath and exportDB, which Go reads, are not declared here
    /// and are inherited from that base.
    /// </summary>
    class ActivitySummary :BaseReport
    {
        /// <summary>
        /// Only forwards the output folder and the export tables to BaseReport; all the work
        /// happens in Go.
        /// </summary>
        public ActivitySummary(string reportPath, ExportDb tables) :
            base(reportPath, tables)
        {
        }

        #region implementation
        /// <summary>
        /// Writes every section in one pass. The summary, weekly, daily and top-ten tables append
        /// in a fixed order to the same writer, which stays open until the final Close; only the
        /// hourly table uses a writer of its own.
        /// </summary>
        public override void Go()
        {
            // Constructing a StreamWriter from a path creates the file or overwrites an existing
            // one, so each run replaces the previous ActivitySummary.csv.
            string fileName = Path.Combine(reportPath, "ActivitySummary.csv");
            TextWriter writer = new StreamWriter(fileName);
            // Nine shared columns that follow each table's own key columns. The empty names are
            // spacer columns, and every row writes an empty string into them.
            string[] columns = new[] {"Active users", "", "Number of successful transactions", "Transferred(GB)",
                        "Transferred upload(GB)", "Transferred download(GB)", "DataSize(GB)",
                        "Transaction time(h)", ""};
            
            // Template for the eleven-column block written per transaction type, with XX replaced
            // by the type name and a trailing spacer. Every AddColsToLine call for a type subset
            // below supplies exactly eleven format/value pairs in this order, so adding or moving
            // a column here needs the same change in all five sections.
            string[] tranCols = new[] {"XX transactions", "XX average transaction time (m)", 
                                        "XX transactions/User/day", 
                                        "XX Transferred(GB)", "XX Transferred%", "XX Transaction time(h)",
                                        "XX AvgTransferred/transaction(MB)",

                                        "XX AvgFiles/transaction",
                                        "XX AvgPostDedupFiles/transaction",
                                        "XX AvgTransferred/Cvd/Day (MB)",
                                        ""};
            // Six type blocks are appended in this order, giving 9 + 6 × 11 = 75 columns before
            // the two failure columns, 77 in total. Each section's tables array lists its subsets
            // in this same order, which is what lines the values up under these headers.
            foreach (string type in new[] { "SS", "Day0", "BiDownload","RestorePrefetch", "Restore", "FLR" })
            {
                string t = type;
                // The lambda captures the per-iteration copy t, and ToArray runs the Select
                // immediately inside this iteration, so the replaced names are fixed before the
                // loop moves on.
                string[] cols = tranCols.Select(col => col.Replace("XX", t)).ToArray();
                columns = CombineArrays(columns, cols);
            }
            // Failure counts close the header, matching the final AddColsToLine call of every row.
            columns = ArrayAppend(columns, new[]{
                        "Failed transactions","Failed transactions due to NetworkError"});

            // WriteLine adds its own line break after the text, so the title sits between blank
            // lines.
            writer.WriteLine("\n\nSummary\n");

            // Summary rows start with Type and ActiveDays ahead of the shared columns.
            var reportWriter = new TableWriter(writer, CombineArrays(new[] {"Type", "ActiveDays"}, columns));
            // Two row sets: every sub-transaction, and the laptop subset. The laptop filter drops
            // rows whose Pvd is null and keeps only those whose Laptop compares equal to true.
            var activityTypes = new[]
            {
                new {Name = "All", TableSS = exportDB.SubTransactionTable.Values.ToArray(),
                            TableDT = exportDB.DataTransactionTable.Values.ToArray()},
                new {Name = "Laptops", TableSS = exportDB.SubTransactionTable.Values.Where(subtran => subtran.Pvd == null ? false : subtran.Pvd.Laptop == true).ToArray(),
                            TableDT = exportDB.DataTransactionTable.Values.Where(tran => tran.Pvd == null ? false : tran.Pvd.Laptop == true).ToArray()}
            };
            // One summary row per row set, in the order All, then Laptops.
            foreach (var line in activityTypes)
            {
                // Statistics over the whole row set fill the leading columns and also supply the
                // denominators (ActiveUsers, ActiveDays, Transferred) for the per-type ratios
                // below.
                TransactionStatistics summary = new TransactionStatistics(line.TableSS);
                reportWriter.StartLine();
                // Values are passed as alternating format string and value pairs, in header order.
                // Byte counts are divided by 1e9 to give GB and seconds by 3600 to give hours; for
                // example, 5400 s of transaction time prints as 1.5.
                reportWriter.AddColsToLine(new object[]
                {    "{0}", line.Name,
                        "{0}", summary.ActiveDays,
                        "{0}", summary.ActiveUsers,
                        "{0}", "",
                        "{0}", summary.NumberOfTransactions,
                        "{0:F2}", summary.Transferred/1e9,
                        "{0:F2}", summary.UploadTransferred/1e9,
                        "{0:F2}", summary.DownloadTransferred/1e9,
                        "{0:F2}", summary.DataSize/1e9,
                        "{0:F1}", summary.TransactionTimeS/3600.0,
                        "{0}", ""});

                // Six subsets of the same rows, in the header's type order. BiDownload joins
                // UpdateBaseImage and BaseImageCaching. Restore matches both RestoreStreaming and
                // RestorePrefetch, so prefetch rows are counted in both the RestorePrefetch and
                // Restore blocks, and the six Transferred% values can add up to more than 100.
                var tables = new[]
                {
                    new {Name = "SS",          Table = line.TableSS.Where(subtran => subtran.TransactionType == TransactionType.SteadyState).ToArray()},
                    new {Name = "Day0",        Table = line.TableSS.Where(tran => tran.TransactionType == TransactionType.DayZero).ToArray()},
                    new {Name = "BiDownload",  Table = line.TableSS.Where(subtran => subtran.TransactionType == TransactionType.UpdateBaseImage ||
                                                                          subtran.TransactionType == TransactionType.BaseImageCaching).ToArray()},
                    new {Name = "RestorePrefetch", Table = line.TableSS.Where(subtran => subtran.TransactionType == TransactionType.RestorePrefetch).ToArray()},
                    new {Name = "Restore",     Table = line.TableSS.Where(subtran => subtran.TransactionType == TransactionType.RestoreStreaming ||
                                                                          subtran.TransactionType == TransactionType.RestorePrefetch).ToArray()},
                    new {Name = "FLR",         Table = line.TableSS.Where(subtran => subtran.TransactionType == TransactionType.FileLevelRestore).ToArray()},
                };
                foreach (var table in tables)
                {
                    // A statistics object is built for every subset, empty ones included, so each
                    // type block always contributes its eleven columns and the row keeps the
                    // header's width.
                    TransactionStatistics tranSummary = new TransactionStatistics(
                                        table.Table);
                    // The rate divides the subset count by the whole set's ActiveUsers and then
                    // ActiveDays in floating point: 60 transactions, 3 users and 5 days give 4.0.
                    // Transferred% is the subset's share of the whole set, so 30e9 of 120e9 bytes
                    // gives 25.00. The last value multiplies the rate by the average MB per
                    // transaction: 4.0 × 250 MB = 1000.00. Because the division is double, a zero
                    // denominator prints Infinity or NaN instead of throwing.
                    reportWriter.AddColsToLine(new object[]{
                                    "{0}", tranSummary.NumberOfTransactions,
                                    "{0:F1}", tranSummary.AvgTransactionTimeS/60.0,
                                    "{0:F1}", tranSummary.NumberOfTransactions/(double)summary.ActiveUsers/summary.ActiveDays,
                                    "{0:F2}", tranSummary.Transferred/1e9,
                                    "{0:F2}", tranSummary.Transferred/(double)summary.Transferred*100,
                                    "{0:F1}", tranSummary.TransactionTimeS/3600.0,
                                    "{0:F2}", tranSummary.AvgTransferredPerTransaction / 1e6,
                                    "{0}", tranSummary.AvgFilesPerTransaction,
                                    "{0}", tranSummary.AvgPostDedupFilesPerTransaction,
                                    "{0:F2}", tranSummary.NumberOfTransactions/(double)summary.ActiveUsers/summary.ActiveDays *
                                              tranSummary.AvgTransferredPerTransaction / 1e6,
                                    "{0}", ""});
                }
                // Failure counts come from the whole-set statistics, not from any subset.
                reportWriter.AddColsToLine(new object[]{
                                    "{0}", summary.FailedTransactions,
                                    "{0}", summary.FailedDueToNetwork});
                // Ends the row opened by StartLine; every AddColsToLine call made since then
                // belongs to this row.
                reportWriter.CompleteLine();
            }

            #region weekly activity

            // Weekly tables follow the summary in the same file.
            writer.WriteLine("\nWeekly activity report\n");

            // Row sets shared by the weekly, daily and hourly sections: all sub-transactions, and
            // those whose Pvd is marked as a laptop.
            var weeklyTypes = new[]
            {
                new {Title = "All clients", Table = exportDB.SubTransactionTable.Values.ToArray()},
                new {Title = "Laptop users", Table = exportDB.SubTransactionTable.Values.Where(subtran => 
                    subtran.Pvd == null ? false : subtran.Pvd.Laptop == true).ToArray()}
            };

            foreach (var tableDef in weeklyTypes)
            {
                // Groups the rows by the value GetStartOfWeek returns for StartTime, with Sunday
                // passed as the start day, and sorts the groups by that key in ascending order.
                // The query is lazy and runs once, when the foreach below enumerates it.
                var table = from  row in tableDef.Table 
                            group row by GetStartOfWeek(row.StartTime, DayOfWeek.Sunday) into row
                            orderby row.Key
                            select row;
                // A blank line and the title separate this table from the one before. Each table
                // gets a new TableWriter whose header starts with Date and WeekNumber.
                writer.WriteLine();
                writer.WriteLine(tableDef.Title);
                TableWriter tableWriter = new TableWriter(
                    writer, CombineArrays(new[] { "Date", "WeekNumber" }, columns));

                foreach (var row in table)
                {
                    TransactionStatistics summary = new TransactionStatistics(row.ToArray());
                    // A week group with zero ActiveUsers is skipped entirely, which also keeps the
                    // per-user divisions below from using a zero user count.
                    if (summary.ActiveUsers == 0)
                        continue;
                    tableWriter.StartLine();
                    // Date is the week key formatted as M/d/yyyy, and WeekNumber is computed from
                    // the same key. The remaining values match the summary row's shared columns.
                    tableWriter.AddColsToLine(new object[] {   "{0}", row.Key.ToString("M/d/yyyy"),
                            "{0}", WeekNumber(row.Key), 
                            "{0}", summary.ActiveUsers,
                            "{0}", "",
                            "{0}", summary.NumberOfTransactions,
                            "{0:F2}", summary.Transferred/1e9,
                            "{0:F2}", summary.UploadTransferred/1e9,
                            "{0:F2}", summary.DownloadTransferred/1e9,
                            "{0:F2}", summary.DataSize/1e9,
                            "{0:F1}", summary.TransactionTimeS/3600.0,
                            "{0}", "" });

                    // The same six type subsets, taken from this week's group, in header order.
                    var tables = new[]
                    {
                        new {Name = "SS",          Table = row.Where(subtran => subtran.TransactionType == 
                                                                          TransactionType.SteadyState).ToArray()},
                        new {Name = "Day0",        Table = row.Where(subtran => subtran.TransactionType ==
                                                                          TransactionType.DayZero).ToArray()},
                        new {Name = "BiDownload",  Table = row.Where(subtran => subtran.TransactionType == 
                                                                          TransactionType.UpdateBaseImage ||
                                                                          subtran.TransactionType == 
                                                                          TransactionType.BaseImageCaching).ToArray()},
                        new {Name = "RestorePrefetch", Table = row.Where(subtran => subtran.TransactionType == 
                                                                          TransactionType.RestorePrefetch).ToArray()},
                        new {Name = "Restore",     Table = row.Where(subtran => subtran.TransactionType == 
                                                                          TransactionType.RestoreStreaming  ||
                                                                          subtran.TransactionType == 
                                                                          TransactionType.RestorePrefetch).ToArray()},
                        new {Name = "FLR",         Table = row.Where(subtran => subtran.TransactionType == 
                                                                          TransactionType.FileLevelRestore).ToArray()},
                    };
                    foreach (var table1 in tables)
                    {
                        TransactionStatistics tranSummary = new TransactionStatistics(
                            table1.Table);
                        // The same eleven values as the summary block, with the week's statistics
                        // as denominators. The average MB per transaction is printed here with one
                        // decimal rather than two.
                        tableWriter.AddColsToLine(new object[]{
                                    "{0}", tranSummary.NumberOfTransactions,
                                    "{0:F1}", tranSummary.AvgTransactionTimeS/60.0,
                                    "{0:F1}", tranSummary.NumberOfTransactions/(double)summary.ActiveUsers/summary.ActiveDays,
                                    "{0:F2}", tranSummary.Transferred/1e9,
                                    "{0:F2}", tranSummary.Transferred / (double) summary.Transferred * 100.0,
                                    "{0:F1}", tranSummary.TransactionTimeS/3600.0,
                                    "{0:F1}", tranSummary.AvgTransferredPerTransaction / 1e6,
                                    "{0}", tranSummary.AvgFilesPerTransaction,
                                    "{0}", tranSummary.AvgPostDedupFilesPerTransaction,
                                    "{0:F2}", tranSummary.NumberOfTransactions/(double)summary.ActiveUsers/summary.ActiveDays * 
                                              tranSummary.AvgTransferredPerTransaction/1e6,
                                    "{0}", ""
                        });
                    }
                    // Whole-week failure counts end the row.
                    tableWriter.AddColsToLine(new object[]{
                                    "{0}", summary.FailedTransactions,
                                    "{0}", summary.FailedDueToNetwork});

                    tableWriter.CompleteLine();
                }
            }
            #endregion

            #region daily activity

            // Daily tables reuse the same two row sets and the same layout, keyed by calendar day.
            writer.WriteLine("\nDaily activity report\n");

            foreach (var tableDef in weeklyTypes)
            {
                // The key keeps only the year, month and day of StartTime, so a row at 23:59 and
                // one at 00:01 fall into neighbouring groups. Groups are sorted in ascending
                // order.
                var table = from row in tableDef.Table
                            group row by new DateTime(row.StartTime.Year, row.StartTime.Month, row.StartTime.Day) into row
                            orderby row.Key
                            select row;
                writer.WriteLine();
                writer.WriteLine(tableDef.Title);
                // The header starts with Date and WeekDay instead of Date and WeekNumber.
                TableWriter tableWriter = new TableWriter(
                    writer, CombineArrays(new[] { "Date", "WeekDay" }, columns));

                foreach (var row in table)
                {
                    TransactionStatistics summary = new TransactionStatistics(row.ToArray());
                    // As in the weekly table, days with no active users produce no row.
                    if (summary.ActiveUsers == 0)
                        continue;
                    tableWriter.StartLine();
                    // WeekDay is the key's DayOfWeek enum value, which formats as its name, such
                    // as Monday.
                    tableWriter.AddColsToLine(new object[] {   "{0}", row.Key.ToString("M/d/yyyy"),
                            "{0}", row.Key.DayOfWeek, 
                            "{0}", summary.ActiveUsers,
                            "{0}", "",
                            "{0}", summary.NumberOfTransactions,
                            "{0:F2}", summary.Transferred/1e9,
                            "{0:F2}", summary.UploadTransferred/1e9,
                            "{0:F2}", summary.DownloadTransferred/1e9,
                            "{0:F2}", summary.DataSize/1e9,
                            "{0:F1}", summary.TransactionTimeS/3600.0,
                            "{0}", "" });

                    // The same six type subsets for this day's group, in header order.
                    var tables = new[]
                    {
                        new {Name = "SS",          Table = row.Where(subtran => subtran.TransactionType == 
                                                                          TransactionType.SteadyState).ToArray()},
                        new {Name = "Day0",        Table = row.Where(subtran => subtran.TransactionType ==
                                                                          TransactionType.DayZero).ToArray()},
                        new {Name = "BiDownload",  Table = row.Where(subtran => subtran.TransactionType == 
                                                                          TransactionType.UpdateBaseImage ||
                                                                          subtran.TransactionType == 
                                                                          TransactionType.BaseImageCaching).ToArray()},
                        new {Name = "RestorePrefetch", Table = row.Where(subtran => subtran.TransactionType == 
                                                                          TransactionType.RestorePrefetch).ToArray()},
                        new {Name = "Restore",     Table = row.Where(subtran => subtran.TransactionType == 
                                                                          TransactionType.RestoreStreaming  ||
                                                                          subtran.TransactionType == 
                                                                          TransactionType.RestorePrefetch).ToArray()},
                        new {Name = "FLR",         Table = row.Where(subtran => subtran.TransactionType == 
                                                                          TransactionType.FileLevelRestore).ToArray()},
                    };
                    foreach (var table1 in tables)
                    {
                        TransactionStatistics tranSummary = new TransactionStatistics(
                            table1.Table);
                        // Unlike the weekly and summary rows, the transactions/User/day value here
                        // divides by ActiveUsers only: 12 transactions across 4 users prints 3.0.
                        // The last column still divides by the group's ActiveDays as well.
                        tableWriter.AddColsToLine(new object[]{
                                    "{0}", tranSummary.NumberOfTransactions,
                                    "{0:F1}", tranSummary.AvgTransactionTimeS/60.0,
                                    "{0:F1}", tranSummary.NumberOfTransactions/(double)summary.ActiveUsers,
                                    "{0:F2}", tranSummary.Transferred/1e9,
                                    "{0:F2}", tranSummary.Transferred /(double) summary.Transferred * 100.0,
                                    "{0:F1}", tranSummary.TransactionTimeS/3600.0,
                                    "{0:F1}", tranSummary.AvgTransferredPerTransaction / 1e6,
                                    "{0}", tranSummary.AvgFilesPerTransaction,
                                    "{0}", tranSummary.AvgPostDedupFilesPerTransaction,
                                    "{0:F2}", tranSummary.NumberOfTransactions/(double)summary.ActiveUsers/summary.ActiveDays * 
                                              tranSummary.AvgTransferredPerTransaction/1e6,
                                    "{0}", ""
                        });
                    }
                    tableWriter.AddColsToLine(new object[]{
                                    "{0}", summary.FailedTransactions,
                                    "{0}", summary.FailedDueToNetwork});

                    // Closes the day's row after its failure counts.
                    tableWriter.CompleteLine();
                }
            }
            #endregion
            #region hourly activity
            {

                // The hourly table goes to a separate ActivityHourly.csv through its own writer,
                // which is closed at the end of this block. The enclosing braces limit its
                // variables to this section.
                TextWriter hourWriter = new StreamWriter(Path.Combine(reportPath, "ActivityHourly.csv"));
                hourWriter.WriteLine("\nHourly activity report\n");

                foreach (var tableDef in weeklyTypes)
                {
                    // The key truncates StartTime to the whole hour, so 14:37:12 becomes 14:00:00
                    // on the same day.
                    var table = from row in tableDef.Table
                        group row by new DateTime(row.StartTime.Year, row.StartTime.Month, row.StartTime.Day,
                            row.StartTime.Hour, 0, 0) into row
                        orderby row.Key
                        select row;
                    hourWriter.WriteLine();
                    hourWriter.WriteLine(tableDef.Title);
                    // Three key columns: Date, WeekDay and Time.
                    TableWriter tableWriter = new TableWriter(hourWriter,
                        CombineArrays(new[] {"Date", "WeekDay", "Time"}, columns));

                    foreach (var row in table)
                    {
                        TransactionStatistics summary = new TransactionStatistics(row.ToArray());
                        if (summary.ActiveUsers == 0)
                            continue;
                        tableWriter.StartLine();
                        // Date uses the short M/d/yy form, and Time prints the hour key as
                        // H:mm:ss, for example 14:00:00. Totals use four decimals, so an hour that
                        // moves 3.5e6 bytes shows 0.0035 GB rather than 0.00 as F2 would print it.
                        tableWriter.AddColsToLine(new object[]
                        {
                            "{0}", row.Key.ToString("M/d/yy"),
                            "{0}", row.Key.DayOfWeek,
                            "{0}", row.Key.ToString("H:mm:ss"),
                            "{0}", summary.ActiveUsers,
                            "{0}", "",
                            "{0}", summary.NumberOfTransactions,
                            "{0:F4}", summary.Transferred/1e9,
                            "{0:F4}", summary.UploadTransferred/1e9,
                            "{0:F4}", summary.DownloadTransferred/1e9,
                            "{0:F4}", summary.DataSize/1e9,
                            "{0:F4}", summary.TransactionTimeS/3600.0,
                            "{0}", ""
                        });

                        // The same six type subsets for this hour's group, in header order.
                        var tables = new[]
                        {
                            new
                            {
                                Name = "SS",
                                Table =
                                    row.Where(
                                        subtran => subtran.TransactionType == TransactionType.SteadyState)
                                        .ToArray()
                            },
                            new
                            {
                                Name = "Day0",
                                Table =
                                    row.Where(subtran => subtran.TransactionType == TransactionType.DayZero)
                                        .ToArray()
                            },
                            new
                            {
                                Name = "BiDownload",
                                Table =
                                    row.Where(
                                        subtran => subtran.TransactionType == TransactionType.UpdateBaseImage ||
                                                   subtran.TransactionType == TransactionType.BaseImageCaching)
                                        .ToArray()
                            },
                            new
                            {
                                Name = "RestorePrefetch",
                                Table =
                                    row.Where(
                                        subtran =>
                                            subtran.TransactionType == TransactionType.RestorePrefetch)
                                        .ToArray()
                            },
                            new
                            {
                                Name = "Restore",
                                Table =
                                    row.Where(
                                        subtran => subtran.TransactionType == TransactionType.RestoreStreaming ||
                                                   subtran.TransactionType == TransactionType.RestorePrefetch)
                                        .ToArray()
                            },
                            new
                            {
                                Name = "FLR",
                                Table = row.Where(subtran => subtran.TransactionType == TransactionType.FileLevelRestore)
                                    .ToArray()
                            },
                        };
                        foreach (var table1 in tables)
                        {
                            TransactionStatistics tranSummary = new TransactionStatistics(
                                table1.Table);
                            // Four-decimal form of the per-type block. As in the daily table, the
                            // rate divides by ActiveUsers only, while the final value keeps the
                            // ActiveDays divisor and two decimals.
                            tableWriter.AddColsToLine(new object[]
                            {
                                "{0}", tranSummary.NumberOfTransactions,
                                "{0:F4}", tranSummary.AvgTransactionTimeS/60.0,
                                "{0:F4}", tranSummary.NumberOfTransactions/(double) summary.ActiveUsers,
                                "{0:F4}", tranSummary.Transferred/1e9,
                                "{0:F4}", tranSummary.Transferred/(double) summary.Transferred*100.0,
                                "{0:F4}", tranSummary.TransactionTimeS/3600.0,
                                "{0:F4}", tranSummary.AvgTransferredPerTransaction/1e6,
                                "{0}", tranSummary.AvgFilesPerTransaction,
                                "{0}", tranSummary.AvgPostDedupFilesPerTransaction,
                                "{0:F2}", tranSummary.NumberOfTransactions/(double) summary.ActiveUsers/summary.ActiveDays*
                                          tranSummary.AvgTransferredPerTransaction/1e6,
                                "{0}", ""
                            });
                        }
                        tableWriter.AddColsToLine(new object[]
                        {
                            "{0}", summary.FailedTransactions,
                            "{0}", summary.FailedDueToNetwork
                        });

                        tableWriter.CompleteLine();
                    }
                }
                // Closing flushes and releases ActivityHourly.csv before the top-ten section
                // resumes writing to the main file.
                hourWriter.Close();
            }
            #endregion
            #region top 10 cvds
            
            // The last section of ActivitySummary.csv ranks PvdId groups by transfer size.
            writer.WriteLine("\nHighest data transfer cvds\n");
            {
                // Sums ActualTransferSize for each PvdId over all sub-transactions, not only the
                // laptop rows.
                var table = from row in exportDB.SubTransactionTable.Values
                    group row by row.PvdId
                    into pvdTransactions
                    select
                        new
                        {
                            pvdId = pvdTransactions.Key,
                            size = pvdTransactions.Sum(tran => tran.ActualTransferSize),
                        };
                // Largest sums come first. OrderByDescending is stable, so equal sums keep the
                // order in which their groups were formed.
                table = from row in table orderby row.size descending select row;
                {
                    // Together with the empty WriteLine that follows, this puts two line breaks
                    // before the header.
                    writer.WriteLine();
                    writer.WriteLine("");
                    // The header starts with CvdId and UserName ahead of the shared columns.
                    TableWriter tableWriter =
                        new TableWriter(
                            writer,
                            CombineArrays(new[] {"CvdId", "UserName"}, columns));
                    int remainingLines = 10;
                    foreach (var row in table)
                    {
                        // The post-decrement compares before it subtracts: the values 10 down to 1
                        // let a row through, and the eleventh pass sees 0 and stops, so at most
                        // ten rows are written. With fewer groups the loop simply ends.
                        if (remainingLines-- == 0)
                            break;
                        // Gathers this PvdId's rows again by scanning the whole table with Equals,
                        // once for each printed row.
                        var subtrans = exportDB.SubTransactionTable.Values.Where(subtran => subtran.PvdId.Equals(row.pvdId)).ToArray();
                        TransactionStatistics summary = new TransactionStatistics(subtrans);
                        tableWriter.StartLine();

                        // UserName holds the MachineName of the matching PvdTable entry, or ???
                        // when the id has no entry. ActiveUsers is written as the constant 1
                        // because each row covers one PvdId. The ranking used the
                        // ActualTransferSize sum, while Transferred here comes from
                        // TransactionStatistics.
                        tableWriter.AddColsToLine(new object[]
                        {
                            "{0}", row.pvdId,
                            "{0}", exportDB.PvdTable.ContainsKey(row.pvdId) ? 
                            exportDB.PvdTable[row.pvdId].MachineName : "???",
                            "{0}", 1,
                            "{0}", "",
                            "{0}", summary.NumberOfTransactions,
                            "{0:F2}", summary.Transferred/1e9,
                            "{0:F2}", summary.UploadTransferred/1e9,
                            "{0:F2}", summary.DownloadTransferred/1e9,
                            "{0:F2}", summary.DataSize/1e9,
                            "{0:F1}", summary.TransactionTimeS/3600.0,
                            "{0}", ""
                        });

                        // The same six type subsets, taken from this PvdId's rows, in header
                        // order.
                        var tables = new[]
                        {
                            new
                            {
                                Name = "SS",
                                Table =
                                    subtrans.Where(
                                        subtran => subtran.TransactionType == 
                                        TransactionType.SteadyState).ToArray()
                            },
                            new
                            {
                                Name = "Day0",
                                Table =
                                    subtrans.Where(subtran => subtran.TransactionType == TransactionType.DayZero)
                                        .ToArray()
                            },
                            new
                            {
                                Name = "BiDownload",
                                Table =
                                    subtrans.Where(
                                        subtran => subtran.TransactionType == TransactionType.UpdateBaseImage ||
                                                   subtran.TransactionType == TransactionType.BaseImageCaching)
                                        .ToArray()
                            },
                            new
                            {
                                Name = "RestorePrefetch",
                                Table =
                                    subtrans.Where(
                                        subtran =>
                                            subtran.TransactionType == TransactionType.RestorePrefetch)
                                        .ToArray()
                            },
                            new
                            {
                                Name = "Restore",
                                Table =
                                    subtrans.Where(
                                        subtran => subtran.TransactionType == TransactionType.RestoreStreaming ||
                                                   subtran.TransactionType == TransactionType.RestorePrefetch)
                                        .ToArray()
                            },
                            new
                            {
                                Name = "FLR",
                                Table = subtrans.Where(subtran => subtran.TransactionType == TransactionType.FileLevelRestore)
                                    .ToArray()
                            },
                        };
                        foreach (var table1 in tables)
                        {
                            TransactionStatistics tranSummary = new TransactionStatistics(
                                table1.Table);
                            // The transactions/User/day value here divides by ActiveDays only; the
                            // last column still divides by both ActiveUsers and ActiveDays.
                            tableWriter.AddColsToLine(new object[]
                            {
                                "{0}", tranSummary.NumberOfTransactions,
                                "{0:F1}", tranSummary.AvgTransactionTimeS/60.0,
                                "{0:F1}", tranSummary.NumberOfTransactions/(double) summary.ActiveDays,
                                "{0:F2}", tranSummary.Transferred/1e9,
                                "{0:F2}", tranSummary.Transferred/(double) summary.Transferred*100.0,
                                "{0:F1}", tranSummary.TransactionTimeS/3600.0,
                                "{0:F1}", tranSummary.AvgTransferredPerTransaction/1e6,
                                "{0}", tranSummary.AvgFilesPerTransaction,
                                "{0}", tranSummary.AvgPostDedupFilesPerTransaction,
                                "{0:F2}", tranSummary.NumberOfTransactions/(double) summary.ActiveUsers/summary.ActiveDays*
                                          tranSummary.AvgTransferredPerTransaction/1e6,
                                "{0}", ""
                            });
                        }
                        // Failure counts for all of this PvdId's rows.
                        tableWriter.AddColsToLine(new object[]
                        {
                            "{0}", summary.FailedTransactions,
                            "{0}", summary.FailedDueToNetwork
                        });

                        // Completes one of the at most ten ranked rows.
                        tableWriter.CompleteLine();
                    }
                }
            }
            #endregion
            // StreamWriter buffers its output, so this close flushes whatever remains of the
            // main-file sections into ActivitySummary.csv.
            writer.Close();
        }
        #endregion
    }
}
