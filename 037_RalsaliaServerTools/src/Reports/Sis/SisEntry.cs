using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Tools.Reports.Sis
{
	/// <summary>
	/// One data entry of the single-instance store as the storage reports see it: its size, how
	/// many files point at it, and samples of the CVDs and paths that hold it.
	/// </summary>
	public class SisEntry
	{
		public Signature Signature { get; set; }

		public long FileSize { get; set; }

		public long InstanceCount { get; set; }

		/// <summary>
		/// How many CVDs hold the entry; LastCvdId is the last of them added.
		/// </summary>
		public long CvdCount { get; set; }

		public long LastCvdId { get; set; }

		public LimitedList<long> cvdInstances;

		public LimitedList<SisFileEntry> pathEntries;
	}

	/// <summary>
	/// A file of a CVD that holds a store entry.
	/// </summary>
	public class SisFileEntry
	{
		public long cvdId;

		public string path;
	}
}
