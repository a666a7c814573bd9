/*
 * Aggregates an array of sub-transaction records into one set of report figures, all computed once
 * in the constructor and exposed as public fields. Totals are summed first, and the averages and
 * bandwidth estimates are then derived from those totals through SafeDivide, so an empty array
 * yields zeros instead of a division by zero.
 */
namespace Ralsalia.Server.Tools.Reports.Transactions
{
    using System;
    using System.Linq;
    using Ralsalia.Server.Tools.Analysis;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common;

    internal class TransactionStatistics
    {
		public int ActiveDays;
        public int ActiveUsers;

        public long NumberOfTransactions;
        public long FailedTransactions;
        public long FailedDueToNetwork;

        public long Transferred;
        public long UploadTransferred;
        public long DownloadTransferred;
		public long DataSize;
        public long PostDedupDataSize;
        public long PreLzTransferSize;

        public long Files ;
        public long PostDedupFileCount;

        public long TransactionTimeS;

        public double AvgDataSize;
        public double AvgTransactionTimeS;
        public double AvgTransactionThroughputKB_s;
        public double AvgTransferredPerTransaction;
		public double AvgPostDedupDataSizePerTransaction;
		public double AvgPreLzTransferSize;

		public double MinWanBWKb_s;
		public double OptimizedWanBWKb_s;
		
		public int AvgFilesPerTransaction;
		public int AvgPostDedupFilesPerTransaction;
		
		public const int OPTIMIZED_UPLOAD_DURATION_SEC = 3600; 

        public TransactionStatistics(SubTransactionEx[] subtran)
		{
			// Counts distinct calendar days with at least one start by grouping on the formatted
			// start date, so two records on the same day at different hours fall into one group.
			ActiveDays = subtran.GroupBy(sub => sub.StartTime.ToString("M/d/yyyy")).Count();
            ActiveUsers = subtran.GroupBy(row => row.PvdId).Count();

            NumberOfTransactions = subtran.Count();
            FailedTransactions = subtran.Where(row => row.Status != ServerError.Success).Count();
            FailedDueToNetwork = subtran.Where(row => row.Status == ServerError.NetworkError).Count();

			Transferred = subtran.Sum(row => row.ActualTransferSize);
            // Steady-state backups and day-zero uploads are both counted as upload; every other type falls into
            // DownloadTransferred, so the two sums always add up to Transferred.
            UploadTransferred = subtran.Where(st => IsUpload(st.TransactionType)).Sum(row => row.ActualTransferSize);
            DownloadTransferred = subtran.Where(st => !IsUpload(st.TransactionType)).Sum(row => row.ActualTransferSize);

            DataSize = subtran.Sum(row => row.TotalDataSize);
            PostDedupDataSize = subtran.Sum(row => row.PostDedupDataSize);
			PreLzTransferSize = subtran.Sum(row => row.PreLzTransferSize);
			
			Files = subtran.Sum(row => row.TotalFileCount);
			PostDedupFileCount = subtran.Sum(row => row.PostDedupFileCount);

            // Per-record durations are summed as fractional seconds and only the total is
            // truncated, so 1.6 s plus 1.6 s gives 3, not 2.
            TransactionTimeS = (long)subtran.Sum(row => row.EndTime.Value.Subtract(row.StartTime).TotalSeconds);

			AvgTransactionTimeS = SafeDivide(TransactionTimeS, subtran.Count());
			// Bytes per second divided by 1000 gives decimal KB/s, and zero total time gives 0.
			AvgTransactionThroughputKB_s = (SafeDivide(Transferred, TransactionTimeS) / 1000);
            AvgDataSize = SafeDivide(DataSize, subtran.Count());
			AvgTransferredPerTransaction = SafeDivide(Transferred, subtran.Count());
            AvgPostDedupDataSizePerTransaction = SafeDivide(PostDedupDataSize, subtran.Count());
			AvgPreLzTransferSize = SafeDivide(PreLzTransferSize, subtran.Count());
			
			AvgFilesPerTransaction = (int)SafeDivide(Files, subtran.Count());
			AvgPostDedupFilesPerTransaction = (int)SafeDivide(PostDedupFileCount, subtran.Count());
			
			// Bytes per active day spread over 86400 seconds, in kilobits per second: 864,000,000
			// bytes in one active day is 10,000 B/s, which is 10 KB/s or 80 Kb/s.
			MinWanBWKb_s = (SafeDivide(Transferred, ActiveDays) / 86400) / 1000 * 8;
			// The bandwidth needed if each active user's average transaction finished within
			// OPTIMIZED_UPLOAD_DURATION_SEC: an average of 36,000,000 bytes over 3600 s is 10
			// KB/s, and with 2 users that is 160 Kb/s.
			OptimizedWanBWKb_s = (AvgTransferredPerTransaction / OPTIMIZED_UPLOAD_DURATION_SEC) / 1000 * ActiveUsers * 8;
        }
		
		/// <summary>
		/// Long arguments widen to double, so results keep their fraction until a caller casts; 7
		/// files over 2 transactions gives 3.5, then truncates to 3.
		/// </summary>
		private static double SafeDivide(double numerator, double denominator)
		{
			if (denominator == 0)
				return 0;
			return numerator / denominator;
		}
		
		private static bool IsUpload(TransactionType type)
		{
			if (type == TransactionType.SteadyState || type == TransactionType.DayZero)
			{
				return true;
			}
			return false;
		}
    }
}
