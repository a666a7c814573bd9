using System;
using Ralsalia.Common;

namespace Ralsalia.Server.Tools.Analysis
{
	/// <summary>
	/// One row of a SubTransaction table dump as the workload analysis reads it.
	/// </summary>
	public class SubTransaction
	{
		/// <summary>
		/// The column titles of ToString's rows.
		/// </summary>
		public const string FieldTitles = "PvdId, PvdName, StartTime, EndTime, Duration(min), Type, Status, NumFiles, DataSize, PostDedupDataSize, ActualTransfer";

		/// <summary>
		/// The name prefix of the CVDs that a client loader (a load generator) creates.
		/// </summary>
		public const string ClientLoaderPrefix = "ClientLoader";

		public long PvdId { get; set; }
		public string PvdName { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
		public TransactionType Type { get; set; }
		public ServerError Status { get; set; }
		public long NumFiles { get; set; }
		public long DataSize { get; set; }
		public long PostDedupDataSize { get; set; }
		public long ActualTransfer { get; set; }

		/// <summary>
		/// The transaction types as the dump's TrnType column holds them. The current ones carry
		/// the server's numbers (Ralsalia.Common.SerializedObjects.TransactionType); All matches
		/// every row. The numbers the types had before the server renumbered them are not in the
		/// tree: the _old members take the free numbers 2 to 4 in the order the tool lists them.
		/// </summary>
		public enum TransactionType
		{
			All = 0,
			BitDownload = 1,
			BitDownload_old = 2,
			SteadyState_old = 3,
			Day0_old = 4,
			SteadyState = 5,
			Day0 = 6,
			AppLayerRefDownload = 15
		}

		public TimeSpan Duration
		{
			get { return EndTime - StartTime; }
		}

		public bool IsClientLoader()
		{
			return PvdName != null && PvdName.StartsWith(ClientLoaderPrefix, StringComparison.OrdinalIgnoreCase);
		}

		public override string ToString()
		{
			return string.Format("{0}, {1}, {2}, {3}, {4:F2}, {5}, {6}, {7}, {8}, {9}, {10}", PvdId, PvdName, StartTime, EndTime,
				Duration.TotalMinutes, Type, Status.ErrorCode, NumFiles, DataSize, PostDedupDataSize, ActualTransfer);
		}
	}
}
