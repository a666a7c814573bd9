using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis;

namespace Ralsalia.Server.Tools.Reports.Sis
{
	/// <summary>
	/// The in-memory single-instance store ServerCvdReport builds from the manifests of a volume's
	/// CVDs: one SisEntry for each data signature, with the number of files and of CVDs that hold
	/// it and the first CVDs and paths seen as samples.
	/// </summary>
	public class MemorySis
	{
		private readonly int maxCvdInstances;
		private readonly int maxPathEntries;
		private readonly Dictionary<Signature, SisEntry> db = new Dictionary<Signature, SisEntry>();

		/// <summary>
		/// Unique contents by size, in the bins the newer storage report uses.
		/// </summary>
		protected readonly Histogram sizeHistogram = new Histogram(new long[]{ 1 * 1024, 10 * 1024, 100 * 1024,
		                                                                       1 * 1024 * 1024, 10 * 1024 * 1024, 50 * 1024 * 1024,
		                                                                       100 * 1024 * 1024, 1 * 1024 * 1024 * 1024L, 5 * 1024 * 1024 * 1024L, 30 * 1024 * 1024 * 1024L });

		public MemorySis(int maxCvdInstances, int maxPathEntries)
		{
			this.maxCvdInstances = maxCvdInstances;
			this.maxPathEntries = maxPathEntries;
		}

		/// <summary>
		/// Adds the files of one CVD's manifest; deleted entries are left out.
		/// </summary>
		public void Add(int cvdId, IStreamingManifest manifest)
		{
			foreach (ManifestNode node in manifest)
			{
				if (node.Type == EntryType.File && node.Operation != ManifestOperation.Delete)
					Add(cvdId, (FileEntry)node);
			}
		}

		public virtual void Add(int cvdId, FileEntry file)
		{
			SisEntry entry;
			if (!db.TryGetValue(file.DataSignature, out entry))
			{
				entry = new SisEntry
				{
					Signature = file.DataSignature,
					FileSize = file.Size,
					cvdInstances = new LimitedList<long>(maxCvdInstances),
					pathEntries = new LimitedList<SisFileEntry>(maxPathEntries)
				};
				db.Add(file.DataSignature, entry);
				sizeHistogram.Add(file.Size);
			}
			entry.InstanceCount++;
			if (entry.CvdCount == 0 || entry.LastCvdId != cvdId)
			{
				entry.CvdCount++;
				entry.LastCvdId = cvdId;
				entry.cvdInstances.Add(cvdId);
			}
			entry.pathEntries.Add(new SisFileEntry { cvdId = cvdId, path = file.Path });
		}

		public virtual SisStatistics GetStatistics()
		{
			return new SisStatistics
			{
				TotalEntries = db.Values.Sum(entry => entry.InstanceCount),
				TotalSize = db.Values.Sum(entry => entry.FileSize * entry.InstanceCount),
				TotalUniqueEntries = db.Count,
				TotalUniqueSize = db.Values.Sum(entry => entry.FileSize),
				SingleCvdFileCount = db.Values.Count(entry => entry.CvdCount == 1),
				SingleCvdFileSize = db.Values.Where(entry => entry.CvdCount == 1).Sum(entry => entry.FileSize)
			};
		}

		/// <summary>
		/// How many files hold this data; 0 when the store does not hold it.
		/// </summary>
		public long GetUniqueCount(Signature signature)
		{
			SisEntry entry;
			return db.TryGetValue(signature, out entry) ? entry.InstanceCount : 0;
		}

		/// <summary>
		/// How many CVDs hold this data; 0 when the store does not hold it.
		/// </summary>
		public long GetUniqueCvdCount(Signature signature)
		{
			SisEntry entry;
			return db.TryGetValue(signature, out entry) ? entry.CvdCount : 0;
		}

		/// <summary>
		/// The sample CVDs that hold this data, or null when the store does not hold it.
		/// </summary>
		public IEnumerable<long> GetCvdInstances(Signature signature)
		{
			SisEntry entry;
			return db.TryGetValue(signature, out entry) ? entry.cvdInstances : null;
		}

		public void Visit(Action<SisEntry> visitor)
		{
			foreach (SisEntry entry in db.Values)
				visitor(entry);
		}

		public void DumpEntries(TextWriter writer)
		{
			writer.WriteLine("DataSign, EntryCount, DataSize, cvd#, Entry1, Entry2, ...");
			foreach (SisEntry entry in db.Values)
			{
				writer.Write("{0}, {1}, {2}, {3}, ", entry.Signature, entry.InstanceCount, entry.FileSize, entry.CvdCount);
				foreach (long cvdId in entry.cvdInstances)
					writer.Write("{0}, ", cvdId);
				writer.WriteLine();
			}
		}

		public override string ToString()
		{
			SisStatistics stats = GetStatistics();
			return string.Format("TotalEntries:, {0}\nTotalSize:, {1}\nTotalUniqueEntries:, {2}\nTotalUniqueSize:, {3}" +
			                     "\nSingleCvdFileCount (files belonging to single cvd - no data sharing):, {4}" +
			                     "\nSingleCvdFileSize (files belonging to single cvd - no data sharing):, {5}\n\nSize Histogram:\n{6}\n",
				stats.TotalEntries, stats.TotalSize, stats.TotalUniqueEntries, stats.TotalUniqueSize,
				stats.SingleCvdFileCount, stats.SingleCvdFileSize, sizeHistogram);
		}
	}

	/// <summary>
	/// The store as the product keeps it: small files are not single-instanced, so they are only
	/// counted, each as unique content of one CVD.
	/// </summary>
	public class RalsaliaSis : MemorySis
	{
		private readonly SisStatistics smallFiles = new SisStatistics();

		public RalsaliaSis(int maxCvdInstances, int maxPathEntries) : base(maxCvdInstances, maxPathEntries)
		{
		}

		public override void Add(int cvdId, FileEntry file)
		{
			if (!ReportUtils.IsSmallFile(file))
			{
				base.Add(cvdId, file);
				return;
			}
			smallFiles.TotalEntries++;
			smallFiles.TotalSize += file.Size;
			smallFiles.TotalUniqueEntries++;
			smallFiles.TotalUniqueSize += file.Size;
			smallFiles.SingleCvdFileCount++;
			smallFiles.SingleCvdFileSize += file.Size;
			sizeHistogram.Add(file.Size);
		}

		public override SisStatistics GetStatistics()
		{
			SisStatistics stats = base.GetStatistics();
			stats.TotalEntries += smallFiles.TotalEntries;
			stats.TotalSize += smallFiles.TotalSize;
			stats.TotalUniqueEntries += smallFiles.TotalUniqueEntries;
			stats.TotalUniqueSize += smallFiles.TotalUniqueSize;
			stats.SingleCvdFileCount += smallFiles.SingleCvdFileCount;
			stats.SingleCvdFileSize += smallFiles.SingleCvdFileSize;
			return stats;
		}
	}
}
