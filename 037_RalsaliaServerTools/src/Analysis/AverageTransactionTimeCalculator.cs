/*
 * Builds a time series of how many sub-transactions are active and how long, on average, they have
 * been running. The private generator walks a minute-by-minute clock across the range, using
 * copies of the input sorted by start time and by end time to add uploads as they begin and drop
 * them once their end has passed. The public method groups those one-minute entries into coarser
 * ticks and averages them. Both are lazy iterators, so no work happens until the result is
 * enumerated.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Server.Tools.Analysis {
  public class AverageTransactionTimeCalculator {
    /// <summary>
    /// Immutable row of the output: a tick's time, active count and average running time in
    /// minutes, with value equality and CSV formatting.
    /// </summary>
    public class TimeEntry {
      public readonly DateTime time;
      public readonly double activeTransactionCount;
      public readonly double averageTransactionTime;

      public TimeEntry(DateTime time, double activeTransactionCount, double averageTransactionTime) {
        this.time = time;
        this.activeTransactionCount = activeTransactionCount;
        this.averageTransactionTime = averageTransactionTime;
      }

      public bool Equals(TimeEntry other) {
        if (ReferenceEquals(null, other)) {
          return false;
        }
        if (ReferenceEquals(this, other)) {
          return true;
        }
        return other.time.Equals(time) && other.activeTransactionCount == activeTransactionCount && other.averageTransactionTime == averageTransactionTime;
      }

      public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj)) {
          return false;
        }
        if (ReferenceEquals(this, obj)) {
          return true;
        }
        // Exact type check, so an instance of a subclass never equals a TimeEntry.
        if (obj.GetType() != typeof(TimeEntry)) {
          return false;
        }
        return Equals((TimeEntry)obj);
      }

      public override int GetHashCode() {
        unchecked {
          int result = time.GetHashCode();
          result = (result * 397) ^ activeTransactionCount.GetHashCode();
          result = (result * 397) ^ averageTransactionTime.GetHashCode();
          return result;
        }
      }

      public override string ToString() {
        return string.Format("[Time: {0}, activeTransactionCount: {1}, averageTransactionTime: {2}]", time, activeTransactionCount, averageTransactionTime);
      }

      public string ToCsvString() {
        return string.Format("{0}, {1}, {2}", time, activeTransactionCount, averageTransactionTime);
      }

      public static string ToHeaderString() {
        return "Time, ActiveTransactionsCount, AverageTransactionTime(min)";
      }
    }

    /// <summary>
    /// Expects a positive timeTickInMin. The first minute is emitted alone, divided by the tick,
    /// and after that each entry sums the previous timeTickInMin minutes; with a tick of 3, minute
    /// 0 yields its own values over 3, minutes 1 to 3 are summed and yielded at minute 3, and
    /// minutes 4 to 6 at minute 6.
    /// </summary>
    public static IEnumerable<TimeEntry> CalcAvgUploadTimeTable(IList<SubTransaction> subTransactions, DateTime startTime, DateTime endTime, int timeTickInMin) {
      // accumulate active transactions and duration for every time tick 
      int subTimeTickCount = 0;
      double subTimeTickTotalTransactions = 0;
      double subTimeTickTotalDurationInMin = 0;
      foreach (var timeEntryForMinute in InternalCalcAvgUploadTimeTable(subTransactions, startTime, endTime, 1)) {
        subTimeTickTotalTransactions += timeEntryForMinute.activeTransactionCount;
        subTimeTickTotalDurationInMin += timeEntryForMinute.averageTransactionTime;
        if (subTimeTickCount%timeTickInMin != 0) {
          subTimeTickCount++;
          continue;
        }

        var timeEntry = new TimeEntry(timeEntryForMinute.time, subTimeTickTotalTransactions/timeTickInMin, subTimeTickTotalDurationInMin/timeTickInMin);

        yield return timeEntry;

        subTimeTickTotalTransactions = 0;
        subTimeTickTotalDurationInMin = 0;
        subTimeTickCount++;
        
      }
    }

    private static IEnumerable<TimeEntry> InternalCalcAvgUploadTimeTable(IList<SubTransaction> subTransactions, DateTime startTime, DateTime endTime, int timeTickInMin) {
      // Two copies of the input are sorted separately so that starts and ends can each be consumed
      // in order through their own index.
      var contArray = new SubTransaction[subTransactions.Count];
      var endTimeArray = new SubTransaction[subTransactions.Count];
      int ndx = 0;
      foreach (SubTransaction st in subTransactions) {
        contArray[ndx] = st;
        endTimeArray[ndx] = st;
        ndx++;
      }
      Array.Sort(contArray, new SubTransactionComparer<SubTransaction>(false));
      Array.Sort(endTimeArray, new SubTransactionComparer<SubTransaction>(true));

      // A default start or a DateTime.MaxValue end is replaced by the earliest start or the latest
      // end, which needs a non-empty list.
      if (startTime == default(DateTime)) {
        startTime = contArray[0].StartTime;
      }

      if (endTime == DateTime.MaxValue) {
        endTime = endTimeArray[endTimeArray.Length - 1].EndTime;
      }
      int currUploads = 0;
      int contIndex = 0;
      int endIndex = 0;
      int timeTickUploadsCount = 0;
      long timeTickUploadsDurationSum = 0;
      var time = startTime;

      while (time <= endTime) {
        bool upload = false;
        if (contArray.Length > 0) {
          if (contIndex < contArray.Length && time >= contArray[contIndex].StartTime) {
            upload = true;
          }
          if (endIndex < endTimeArray.Length && time > endTimeArray[endIndex].EndTime) {
            upload = true;
          }
        }

        // Every upload that is already active ages by one tick, so the running total of minutes
        // grows by the active count times the tick length.
        timeTickUploadsDurationSum += currUploads*timeTickInMin;
        if (upload) {
          // Example with one-minute ticks: an upload starting at 10:00:30 is picked up at 10:01,
          // adding 0 whole minutes; at 10:02 the aging step brings the sum to 1, so the average is
          // 1.
          if ((contIndex < contArray.Length) && (time >= contArray[contIndex].StartTime)) {
            while ((contIndex < contArray.Length) && (time >= contArray[contIndex].StartTime)) {
              currUploads += 1;
              // TotalMinutes is truncated to whole minutes.
              timeTickUploadsDurationSum += (long)(time.Subtract(contArray[contIndex].StartTime)).TotalMinutes;
              contIndex += 1;
            }
          }
          // The guard uses >= but the loop uses >, so an upload ending exactly on a tick is still
          // counted for that tick and is dropped at the next one.
          if ((endIndex < endTimeArray.Length) && (time >= endTimeArray[endIndex].EndTime)) {
            while ((endIndex < endTimeArray.Length) && (time > endTimeArray[endIndex].EndTime)) {
              currUploads -= 1;
              // Takes off exactly what the upload added: its whole minutes since start at its first
              // tick plus one tick for every tick since, this one included.
              timeTickUploadsDurationSum -= (long)(time.Subtract(endTimeArray[endIndex].StartTime)).TotalMinutes;
              endIndex += 1;
            }
          }
        }

        // add a value for this time tick (possibly 0 uploads)
        double averageDuration = 0;
        // With no active uploads the average stays 0 instead of dividing by zero.
        if (currUploads > 0) {
          averageDuration = (double)timeTickUploadsDurationSum/currUploads;
        }
        TimeEntry te = new TimeEntry(time, currUploads, averageDuration);
        yield return te;
        time = time.AddMinutes(timeTickInMin);
      }
      yield break;
    }
  }
}
