/*
 * Turns a series of diff-file headers into change-density figures. Each header is a bit array
 * whose set bits count as changes, and each has a file size. Each gap between consecutive headers
 * picks one of four bands: under 24 hours, under 7 days, under 24 days, or longer. CalculateStats
 * sums changes and sizes per band and overall, converts the sizes to whole megabytes and divides,
 * and StatisticOfDiffFileStruct scales the ratios.
 */
namespace Ralsalia.Server.Tools.DiffFileAnalayzer
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    public class DiffFileHeaderAnalyzer : IDiffFileHeaderAnalyzer
    {
        private readonly List<BitArray> headerList;
        private readonly List<TimeSpan> deltasBetweenSnapShots;
        private readonly long[] fileSizes;

        public DiffFileHeaderAnalyzer(List<BitArray> headerList, List<TimeSpan> deltasBetweenSnapShots, long[] fileSizes)
        {
            this.headerList = headerList;
            this.deltasBetweenSnapShots = deltasBetweenSnapShots;
            this.fileSizes = fileSizes;
            if (!this.ValidateArguments())
            {
                throw new ArgumentException("List<BitArray> length must be equal to long[] and longer by one than List<TimeSpan>");
            }
        }

        public StatisticOfDiffFileStruct GetStatsOfDiffFile()
        {
            if (this.headerList.Count == 0)
            {
                return default(StatisticOfDiffFileStruct);
            }

            return this.CalculateStats();
        }

        private bool ValidateArguments()
        {
            // For 3 headers there must be 2 gaps and 3 sizes. With no headers, the gap list may
            // have any length but the sizes must be empty.
            return (this.headerList.Count == this.deltasBetweenSnapShots.Count + 1 || this.headerList.Count == 0)
                && this.fileSizes.Length == this.headerList.Count;
        }

        private StatisticOfDiffFileStruct CalculateStats()
        {
            int hourlyCounter = 0;
            int dailyCounter = 0;
            int weeklyCounter = 0;
            // The first header has no preceding gap, so its changes and size always go into the
            // shortest band.
            int tempCounter = this.CalcBitArrayTurnedOnFlags(this.headerList[0]);
            int totalCounter = tempCounter;

            long hourlyFileSize = this.fileSizes[0];
            long dailyFileSize = 0;
            long weeklyFileSize = 0;
            long monthlyFileSize = 0;
            long fileSize = hourlyFileSize;

            for (int i = 0; i < this.deltasBetweenSnapShots.Count; ++i)
            {
                var curr = this.headerList[i + 1];
                var currCounter = this.CalcBitArrayTurnedOnFlags(curr);
                var currTimeSpan = this.deltasBetweenSnapShots[i];
                long currFileSize = this.fileSizes[i + 1];
                fileSize += currFileSize;
                totalCounter += currCounter;

                // Arguments match by position, not by name. tempCounter receives the under-24-hour
                // band, hourlyCounter the under-7-day band, dailyCounter the under-24-day band and
                // weeklyCounter the longest band. Each pairs with the size of the same band in the
                // division below.
                CheckTypeOfTimeSpanAndIncrementappropriateCounter(
                    currTimeSpan,
                    currCounter,
                    currFileSize,
                    ref tempCounter,
                    ref hourlyFileSize,
                    ref hourlyCounter,
                    ref dailyFileSize,
                    ref dailyCounter,
                    ref weeklyFileSize,
                    ref weeklyCounter,
                    ref monthlyFileSize);
            }

            // Turns sizes into whole MB, and any size under 1 MB into 1, so the division below
            // never divides by zero.
            ValidateNonZeroFileSize(ref hourlyFileSize, ref dailyFileSize, ref weeklyFileSize, ref monthlyFileSize, ref fileSize);

            // For example, 300 changes in the shortest band over 3 MB give 100 per MB, which the
            // struct stores as 10000.
            return new StatisticOfDiffFileStruct(
                (double)tempCounter / hourlyFileSize,
                (double)hourlyCounter / dailyFileSize,
                (double)dailyCounter / weeklyFileSize,
                (double)weeklyCounter / monthlyFileSize,
                (double)totalCounter / fileSize);
        }

        private static void CheckTypeOfTimeSpanAndIncrementappropriateCounter(TimeSpan timeSpan, int tempCounter, long fileSize, ref int hourlyCounter, ref long hourlyFileSize, ref int dailyCounter, ref long dailyFileSize, ref int weeklyCounter, ref long weeklyFileSize, ref int monthlyCounter, ref long monthlyFileSize)
        {
            // Bands are tested from the shortest up, so a 3-day gap lands in the second band and a
            // 10-day gap in the third.
            if (timeSpan.TotalHours < 24)
            {
                hourlyCounter += tempCounter;
                hourlyFileSize += fileSize;
                return;
            }

            if (timeSpan.TotalDays < 7)
            {
                dailyCounter += tempCounter;
                dailyFileSize += fileSize;
                return;
            }

            if (timeSpan.TotalDays < 24)
            {
                weeklyCounter += tempCounter;
                weeklyFileSize += fileSize;
                return;
            }

            monthlyCounter += tempCounter;
            monthlyFileSize += fileSize;
        }

        private static void ValidateNonZeroFileSize(ref long hourlyFileSize, ref long dailyFileSize, ref long weeklyFileSize, ref long monthlyFileSize, ref long fileSize)
        {
            // Sizes are floored to whole MB: 5.5 MB becomes 5, while 0.3 MB and 0 both become 1.
            hourlyFileSize = hourlyFileSize < 1024 * 1024 ? 1 : hourlyFileSize / (1024 * 1024);
            dailyFileSize = dailyFileSize < 1024 * 1024 ? 1 : dailyFileSize / (1024 * 1024);
            weeklyFileSize = weeklyFileSize < 1024 * 1024 ? 1 : weeklyFileSize / (1024 * 1024);
            monthlyFileSize = monthlyFileSize < 1024 * 1024 ? 1 : monthlyFileSize / (1024 * 1024);
            fileSize = fileSize < 1024 * 1024 ? 1 : fileSize / (1024 * 1024);
        }

        /// <summary>
        /// Counts the set bits by walking every element of the array.
        /// </summary>
        private int CalcBitArrayTurnedOnFlags(BitArray curr)
        {
            int res = 0;
            foreach (bool flag in curr)
            {
                if (flag)
                {
                    ++res;
                }
            }

            return res;
        }
    }
}
