/*
 * Writes three CSV reports on steady-state sub-transactions from the export tables into the report
 * folder. Go first builds a weekly histogram of each client's average daily uploads, for all
 * clients and for laptop clients. It then writes a per-client weekly summary and a per-client
 * daily summary. Both weekly outputs rely on CalculateUploadsPerCvdAndDate to collapse
 * transactions into one record per client and calendar day, while the daily output computes its
 * figures with TransactionStatistics. One writer variable is reused, and each file is closed
 * before the next is opened.
 */
using System;
using System.IO;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Tools.Analysis;

namespace Ralsalia.Server.Tools.Reports.Transactions
{
  class SSUploadHistogram : BaseReport
  {
    public SSUploadHistogram(String reportPath, ExportDb tables) :
      base(reportPath, tables) { }

    public override void Go()
    {
      TextWriter ssWriter = new StreamWriter(Path.Combine(reportPath, "SSUploadHistogram.csv"));

      //Transfers Per CVD Histogram

      int[] histogramBins = new[] { 5, 10, 15, 20, 24, 10000 };
      // Column headings for the bins, such as "<=5" and "<=10"; the last bin, 10000, takes every
      // client at or below that value.
      var histogramBinEntries = new String[histogramBins.Length];
      histogramBins.ForEach((number, idx) => histogramBinEntries[idx] = "<=" + number.ToString());


      ssWriter.WriteLine("\nWeekly cvd upload histogram\n");

      var TableTypes = new[]{
                new{
                    Title="All clients",
                    Table = exportDB.SubTransactionTable
                        .Values
                        .Where(subtran => subtran.TransactionType == TransactionType.SteadyState)
                        .ToArray()
                },
                new{
                    Title="Laptop users",
                    Table = exportDB.SubTransactionTable
                        .Values
                        .Where(subtran => subtran.TransactionType == TransactionType.SteadyState && subtran.Pvd != null && (subtran.Pvd.Laptop ?? false))
                        .ToArray()
                },
            };
      foreach (var table in TableTypes)
      {
        // Rows are keyed by the Sunday that starts their week and sorted by that key, so weeks
        // come out in date order.
        var byWeeks = table.Table
                           .GroupBy(row => GetStartOfWeek(row.StartTime, DayOfWeek.Sunday))
                           .OrderBy(row => row.Key);

        ssWriter.WriteLine();
        ssWriter.WriteLine(table.Title);
        var writer = new TableWriter(ssWriter,
          CombineArrays(new[]{
                            "Date", "WeekNumber", "ActiveCvds", "TotalUploads",
                            "Average uploads/user/day",
                            "#cvds with uploads/day smaller or equal to:" },
                        histogramBinEntries));
        foreach (var item in byWeeks)
        {
          var txs = item.ToArray();
          var stat = new TransactionStatistics(txs);
          // Weeks with no active users get no row, which also keeps the average column from
          // dividing by zero.
          if (stat.ActiveUsers == 0) continue;

          writer.StartLine();
          // The empty last value fills the column under the "#cvds with uploads/day" heading, so
          // the histogram counts land in the bin columns that follow it.
          writer.AddColsToLine("{0}", item.Key.ToString("M/d/yyyy"),
            "{0}", WeekNumber(item.Key),
            "{0}", stat.ActiveUsers,
            "{0}", stat.NumberOfTransactions,
            "{0:F2}", stat.NumberOfTransactions / stat.ActiveUsers / stat.ActiveDays,
            "{0}", "");

          var uploadsPerCvdAndDate = CalculateUploadsPerCvdAndDate(txs);
          // Each client's average is taken only over the days it uploaded, because days without
          // uploads have no record. For example, 6 uploads on Monday and 2 on Wednesday give an
          // average of 4, not 8/7.
          var cvdAverageUploads = uploadsPerCvdAndDate
                                  .GroupBy(cvdAndDate => cvdAndDate.cvdId)
                                  .Select(dateList => new
                                  {
                                    cvdId = dateList.Key,
                                    avgUploads = dateList.Average(date => date.nUploads)
                                  });
          var histogram = new int[histogramBins.Length];
          for (int i = 0; i < histogramBins.Length; i++)
          {
            int index0 = i;
            // Counts every client whose average is at or below this bin, so the count is
            // cumulative. index0 gives the lambda its own copy of the loop index.
            int val = cvdAverageUploads.Where(cvdAvg => cvdAvg.avgUploads <= histogramBins[index0]).Count();
            histogram[i] = val;
            // The cumulative count is stored before this subtraction, so each column shows only
            // the clients that fall in this bin. For example, cumulative counts of 3 and 7 give
            // columns of 3 and 4.
            if (i > 0) val -= histogram[i - 1];
            writer.AddColsToLine("{0}", val);
          }
          writer.CompleteLine();
        }
      }
      ssWriter.Close();

      // Second report: one row per client for each week, with upload and transfer totals.
      ssWriter = new StreamWriter(Path.Combine(reportPath, "SS_Weekly.csv"));
      {
        var weeklyTableTypes = new[]{
                new{
                    Title="All clients",
                    Table = exportDB.SubTransactionTable
                        .Values
                        .Where(subtran => subtran.TransactionType == TransactionType.SteadyState)
                        .ToArray()
                },
            };

        foreach (var table in weeklyTableTypes)
        {
          var byWeeks = table.Table
                             .GroupBy(row => GetStartOfWeek(row.StartTime, DayOfWeek.Sunday))
                             .OrderBy(row => row.Key);

          ssWriter.WriteLine();
          ssWriter.WriteLine(table.Title);
          var writer = new TableWriter(ssWriter,
                                   "Date", "WeekNumber", "CvdId", "IsLaptop",
                                      "TotalUploads", "Average uploads/day",
                                      "Total data transferred", "Average data transferred/day");
          foreach (var weekPack in byWeeks)
          {
            var txs = weekPack.ToArray();
            var uploadsPerCvdAndDate = CalculateUploadsPerCvdAndDate(txs);
            foreach (var cvdPack in uploadsPerCvdAndDate.GroupBy(cvdAndDate => cvdAndDate.cvdId))
            {
              writer.StartLine();
              writer.AddColsToLine("{0}", weekPack.Key.ToString("M/d/yyyy"),
                                   "{0}", WeekNumber(weekPack.Key),
                                   "{0}", cvdPack.Key,
                                   "{0}", exportDB.PvdTable.ContainsKey(cvdPack.Key) ? exportDB.PvdTable[cvdPack.Key].Laptop.ToString() : "Unknown",
                                   "{0}", cvdPack.Sum(date => date.nUploads),
                                   "{0:F2}", (double)cvdPack.Sum(date => date.nUploads) / cvdPack.Count(),
                                   "{0}", cvdPack.Sum(date => date.dataTransferred),
                                   "{0:F2}", (double)cvdPack.Sum(date => date.dataTransferred) / cvdPack.Count());
              writer.CompleteLine();
            }
          }
        }
        ssWriter.Close();

        ssWriter = new StreamWriter(Path.Combine(reportPath, "SS_Daily.csv"));
        {
          // Third report: transactions are grouped by calendar date with the time of day dropped,
          // then sorted by date.
          var perDay = exportDB.SubTransactionTable
                                  .Values
                                  .Where(subtran => subtran.TransactionType == TransactionType.SteadyState)
                                  .ToArray()
                                  .GroupBy(row => new DateTime(row.StartTime.Year, row.StartTime.Month, row.StartTime.Day))
                                  .OrderBy(row => row.Key);
          ssWriter.WriteLine("Date, WeekDay, CvdId, CvdName, IsLaptop, TotalUploads, TotalDataSize(MB), TotalTransferred(MB), Average transaction time(m), AvgDataSize(MB)/upload, AvgTransferred(MB)/upload, AvgFiles/transaction, AvgPostDedupFiles/transaction");
          foreach (var day in perDay)
          {
            // Within a day, rows are split per client so that each client gets its own
            // TransactionStatistics line.
            var perCvd = day.GroupBy(row => row.PvdId);
            foreach (var pvdPack in perCvd)
            {
              var info = new TransactionStatistics(pvdPack.ToArray());
              // Byte sizes are divided by 1e6 to give MB, and the average time is divided by 60 to
              // match the minutes heading.
              ssWriter.WriteLine("{0}, {1}, {2}, {3}, {4}, {5}, {6:F1}, {7:F1}, {8:F1}, {9:F1}, {10:F1}, {11:F1}, {12:F1}",
                                 day.Key.Date.ToString("M/d/yyyy"),
                                 day.Key.Date.DayOfWeek,
                                 pvdPack.Key.Id,
                                 exportDB.PvdTable.ContainsKey(pvdPack.Key) ? exportDB.PvdTable[pvdPack.Key].MachineName : "???",
                                 exportDB.PvdTable.ContainsKey(pvdPack.Key) ? exportDB.PvdTable[pvdPack.Key].Laptop.ToString() : "Unknown",
                                 info.NumberOfTransactions,
                                 info.DataSize / 1e6,
                                 info.Transferred / 1e6,

                                 info.AvgTransactionTimeS / 60,
                                 info.AvgDataSize / 1e6,
                                 info.AvgTransferredPerTransaction / 1e6,
                                 info.AvgFilesPerTransaction,
                                 info.AvgPostDedupFilesPerTransaction);
            }
          }
          ssWriter.Close();
        }
      }
    }

    /// <summary>
    /// One client's upload count and total transferred bytes for a single calendar day.
    /// </summary>
    private class CvdDateUploads
    {
      public PvdId cvdId;
      public DateTime date;
      public int nUploads;
      public long dataTransferred;
      public CvdDateUploads(PvdId cvdId, DateTime date, int nUploads, long dataTransferred)
      {
        this.cvdId = cvdId;
        this.date = date;
        this.nUploads = nUploads;
        this.dataTransferred = dataTransferred;
      }
    }

    /// <summary>
    /// Groups uploads by client and date, with the time of day removed, then counts each group and
    /// sums its ActualTransferSize. Clients with no uploads on a day get no record for that day.
    /// </summary>
    private static CvdDateUploads[] CalculateUploadsPerCvdAndDate(SubTransactionEx[] uploads)
    {
      var uploadCountPerCvdAndDate = uploads.GroupBy(tran => new { cvdId = tran.PvdId,
                                                                   tranDateAndTime = new DateTime(tran.StartTime.Year, tran.StartTime.Month, tran.StartTime.Day) })
                                            .Select(cvdAndDate => new CvdDateUploads(cvdAndDate.Key.cvdId,cvdAndDate.Key.tranDateAndTime, cvdAndDate.Count(), cvdAndDate.Sum(item => item.ActualTransferSize)));
      return uploadCountPerCvdAndDate.ToArray();
    }
  }
}
