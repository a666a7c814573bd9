/*
 * Gathers storage and deduplication figures for every volume listed under a root and prints one
 * report. Main reads the volume table from the root's NonSis directory and, for each volume, sets
 * the shared activeFileSystem before ProcessVolume scans it. ProcessVolume first scans the SIS
 * folder with VisitSisFile, which counts entries and records each data signature's length in
 * sisInfoCache. It then scans the other top-level folders with VisitFile, which uses that cache to
 * add the full size of each pointer. Counters are updated with Interlocked, and the histograms and
 * cache are updated under locks, so callbacks running at the same time do not lose updates.
 * PrintStorageSavingsReport then turns the totals into sizes, percentages and histograms.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Stat;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Volumes;

using Out = System.Console;

namespace Ralsalia.Server.Tools.Sis
{
    [PublicTool("Analysis", "SIS dedup ratios and savings report")]
    class SisReport : SisBase
    {
		/// <summary>
		/// The boundaries 2, 5, 20 and 50 split the SIS entries into ref count buckets.
		/// </summary>
		private static readonly HistogramCounter refCountHistogram = new HistogramCounter(new [] {
			2L, 5L, 20L, 50L
		});
		/// <summary>
		/// File data lengths are put into buckets with boundaries of 1 KB, 10 KB, 100 KB and 1 MB.
		/// </summary>
		private static readonly HistogramCounter fileSizeHistogram = new SizeHistogramCounter(new [] {
			1024L, 10240L, 102400L, 1048576L
		});
		/// <summary>
		/// Maps a data signature to the DataLen of its SIS entry; VisitFile looks up pointer sizes
		/// here, so it must be filled before ordinary files are scanned.
		/// </summary>
		private static readonly SyncDictionary<Ralsalia.Common.Signatures.Signature,long> sisInfoCache
			= new SyncDictionary<Ralsalia.Common.Signatures.Signature,long>();

		/// <summary>
		/// Set per volume in Main and read by the scan callbacks, so volumes must be processed one
		/// at a time.
		/// </summary>
		private static MountedFileSystem activeFileSystem;
		
		/// <summary>
		/// Number of unique files
		/// </summary>
		private static long totalUniqueFileCount;

		/// <summary>
		/// Number of SIS entries in storage. Not more than the number of unique files.
		/// </summary>
		private static long totalSisEntryCount;

		/// <summary>
		/// Each total is a sum of byte counts, reported later in KB by integer division.
		/// </summary>
		private static long totalUncompressedSize;
		private static long totalUncompressedSizeOnDisk;
		private static long totalCompressedSize;
		private static long totalCompressedSizeOnDisk;
		/// <summary>
		/// Counts pointer files; it drives the overhead figures in the report.
		/// </summary>
		private static long totalPointerCount;


		public static void Main(string[] args)
		{
			if (args.Length < 1)
            {
				Out.WriteLine("Usage: {0} [-quiet] <root>", typeof(SisReport).Name);
                return;
            }

			try {
				// The returned index points at the first argument that is not an option, which is
				// taken as the root.
				int argIndex = CommonParseOptions(args);

				string root = args[argIndex++];

				Out.WriteLine("Gathering report...");

				NativeFileSystem nativeFileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
				// Volumes are listed by deserializing the table stored under root/NonSis, not by
				// listing directories.
				ICollection<Volume> volumes = VolumeTableSerializer.Deserialize(new MountedFileSystem(nativeFileSystem, StringUtils.ConcatPath(root, "NonSis")));

				foreach (var volume in volumes)
				{
					// Replaced for each volume before scanning, so the callbacks for this volume
					// open files through this mount.
					activeFileSystem = new MountedFileSystem(nativeFileSystem, volume.Path);
					ProcessVolume(volume.Path);
				}

				Out.WriteLine("\r");

				PrintStorageSavingsReport();
			} catch(Exception e) {
    			if (ExceptionUtils.IsExceptionFatal(e)) throw;
				Out.WriteLine(e);
			}
		}

		private static void ProcessVolume(string volumePath)
		{
			Out.WriteLine("\rProcessing volume: {0}", volumePath);

			// The SIS folder is scanned first so sisInfoCache holds every entry size before any
			// pointer is resolved.
			Scan(activeFileSystem, "SIS", VisitSisFile);

			foreach (string d in activeFileSystem.ListDirectories(string.Empty))
			{
				// Folders that SpecialSisFolder matches are skipped, so the SIS folder is not
				// counted again as ordinary files.
				if (!SpecialSisFolder(d))
					Scan(activeFileSystem, d, VisitFile);
			}
		}

        private static void VisitSisFile(ScanEntry scanEntry)
        {
			try {
				using(var fileStream = activeFileSystem.OpenFile(new FileProperties { path = scanEntry.Path }, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					SisHeader sisHeader = GetHeader(fileStream);

					// Every SIS entry counts as a unique file as well as an SIS entry.
					Interlocked.Increment(ref totalUniqueFileCount);
					Interlocked.Increment(ref totalSisEntryCount);
					lock (refCountHistogram) refCountHistogram.Add(sisHeader.RefCount);

					// The length minus 40 bytes is passed to GetSizeOnDisk; a 1040-byte entry
					// gives 1000.
					long uncompressedSize = fileStream.Length - 40L;
    				Interlocked.Add(ref totalCompressedSize, fileStream.Length);
					Interlocked.Add(ref totalCompressedSizeOnDisk, SisBase.GetSizeOnDisk(uncompressedSize));

					lock (sisInfoCache)
					{
						long size;
						// Only the first length seen for a signature is kept; later entries with
						// the same signature leave the cache unchanged.
						if (!sisInfoCache.TryGetValue(sisHeader.DataSig, out size))
							sisInfoCache[sisHeader.DataSig] = sisHeader.DataLen;
					}
				}

			} catch(Exception e) {
				if (ExceptionUtils.IsExceptionFatal(e)) throw;
				// A failed entry is reported and skipped; counters it had already updated stay
				// updated.
				Out.WriteLine("\rERROR: Failed processing '{0}' - {1}", scanEntry, e.Message);
			}

			PrintProcessedFiles();
        }

        private static void VisitFile(ScanEntry scanEntry)
        {
			try
			{
				using (var fileStream = activeFileSystem.OpenFileRead(new FileProperties { path = scanEntry.Path }))
				{
					var sisHeader = GetHeader(fileStream);

					// Every ordinary file is counted, pointer or not, and its full length goes
					// into the compressed totals.
					Interlocked.Increment(ref SisBase.totalFileCount);

					Interlocked.Add(ref totalCompressedSize, fileStream.Length);
					Interlocked.Add(ref totalCompressedSizeOnDisk, SisBase.GetSizeOnDisk(fileStream.Length));

					lock (fileSizeHistogram) fileSizeHistogram.Add(sisHeader.DataLen);

					if (sisHeader.IsPointer)
					{
						// A pointer whose signature is missing from the cache throws here; the
						// catch reports it, and only the totals already added for that file are
						// kept.
						long uncompressedSize = sisInfoCache[sisHeader.DataSig];
						Interlocked.Add(ref totalPointerCount, 1L);
						Interlocked.Add(ref totalUncompressedSize, uncompressedSize);
						Interlocked.Add(ref totalUncompressedSizeOnDisk, SisBase.GetSizeOnDisk(uncompressedSize));
					}
					else
					{
						// A file that is not a pointer holds its own data, so it is unique and
						// adds its DataLen to the uncompressed totals.
						Interlocked.Increment(ref totalUniqueFileCount);
						Interlocked.Add(ref totalUncompressedSize, sisHeader.DataLen);
						Interlocked.Add(ref totalUncompressedSizeOnDisk, SisBase.GetSizeOnDisk(sisHeader.DataLen));
					}
				}
			} catch(Exception e) {
				if (ExceptionUtils.IsExceptionFatal(e)) throw;
				Out.WriteLine("\rERROR: Failed processing '{0}' - {1}", scanEntry, e.Message);
			}

			PrintProcessedFiles();
		}



		private static void PrintStorageSavingsReport()
		{
			StringBuilder report = new StringBuilder();
			
			report.Append("Storage usage statistics").AppendLine();
			report.AppendFormat("  Total files: {0:N0}", SisBase.totalFileCount).AppendLine();
			report.AppendFormat("  Total unique files: {0:N0}", totalUniqueFileCount).AppendLine();
			report.AppendFormat("  Total SIS entries: {0:N0}", totalSisEntryCount).AppendLine();
			// Sizes are divided by 1024 with integer division, so 1536 bytes show as 1 KB.
			report.AppendFormat("  Total uncompressed data (KB): {0:N0}", totalUncompressedSize / 1024).AppendLine();
			report.AppendFormat("  Total uncompressed data on disk (KB): {0:N0}", totalUncompressedSizeOnDisk / 1024).AppendLine();
			report.AppendFormat("  Total compressed data (KB): {0:N0}", totalCompressedSize / 1024).AppendLine();
			report.AppendFormat("  Total compressed data on disk (KB): {0:N0}", totalCompressedSizeOnDisk / 1024).AppendLine();
			// The average divides total uncompressed bytes by the total file count and is then
			// shown in KB.
			report.AppendFormat("  Average file size (KB): {0:F2}", StatManager<CounterNames>.GetRatio(totalUncompressedSize, SisBase.totalFileCount) / 1024D).AppendLine();
			report.AppendLine();

			double roundedPercentage = StatManager<CounterNames>.GetRoundedPercentage(totalCompressedSize, totalUncompressedSize);
			// Savings are 100 minus the percentage GetRoundedPercentage gives for compressed
			// against uncompressed size.
			report.AppendFormat("  SIS savings: {0:F2}%", 100 - roundedPercentage).AppendLine();

			roundedPercentage = StatManager<CounterNames>.GetRoundedPercentage(totalCompressedSizeOnDisk, totalUncompressedSizeOnDisk);
			report.AppendFormat("  SIS savings on disk: {0:F2}%", 100 - roundedPercentage).AppendLine();
			// Overhead in KB counts 4040 bytes per pointer with integer division: 10 pointers give
			// 40400 / 1024 = 39 KB.
			long totalOverhead = totalPointerCount * 4040 / 1024; // in KB as we want to use human-readable data sizes
			// The percentage counts 4096 bytes per pointer, not the 4040 used for the KB figure,
			// compared with the compressed on-disk total.
			roundedPercentage = StatManager<CounterNames>.GetRoundedPercentage(totalPointerCount * 4096, totalCompressedSizeOnDisk);
			report.AppendFormat("  SIS pointer overhead (KB): {0:N0}", totalOverhead).AppendLine();
			report.AppendFormat("  SIS pointer overhead: {0:F2}%", roundedPercentage).AppendLine();
			report.AppendLine();

			report.Append("File size distribution:").AppendLine();
			report.Append(fileSizeHistogram.Print("  "));
			report.AppendLine();
			
			report.Append("Ref count distribution:").AppendLine();
			report.Append(refCountHistogram.Print("  "));
			report.AppendLine();


			Out.WriteLine(report.ToString());
		}
    }
}
