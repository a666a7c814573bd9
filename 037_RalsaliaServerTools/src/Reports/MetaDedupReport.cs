/*
 * Measures how much file metadata repeats across a dedup store. It mounts the given root as a
 * dedup file system and scans its "CVD" and "BI" trees. For each file it computes a signature of
 * the metadata and counts how many files share it. These per-signature counts are then bucketed
 * into a histogram and printed with the total file and unique-entry counts. The shared counts are
 * guarded with Interlocked and a lock, so VisitFile may be called concurrently by Scan.
 */
using System;
using System.Text;
using System.Threading;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Sis;

namespace Ralsalia.Server.Tools.Reports
{
	[DevTool("Analysis", "Dedup statistics of file meta-data in SIS")]
	class MetaDedupReport : SisBase
	{
		/// <summary>
		/// Bucket bounds for how many files share one metadata signature.
		/// </summary>
		private static readonly HistogramCounter refCountHistogram = new HistogramCounter(new long[] { 2, 5, 20, 50 });
		private static readonly SyncDictionary<Signature, long> uniqueMeta = new SyncDictionary<Signature, long>();

		private static IFileSystem fileSystem;

		public static void Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("Usage: {0} [-quiet] <root>", typeof(MetaDedupReport).Name);
				return;
			}

			try
			{
				int index = CommonParseOptions(args);
				string root = args[index++];

				var mountedFileSystem = new MountedFileSystem(new NativeFileSystem(ToolsEntryPoint.ThreadPool), root);
				IDedupFileSystemCreationContext context = VolumeMountingUtils.CreateDedupFileSystemContext(
					mountedFileSystem,
					((DatabaseBasedCommonEnvironment) ToolsEntryPoint.CommonEnvironment).DefaultVolume);
				fileSystem = new DedupFileSystem(context);

				Console.WriteLine("Gathering report...");
				Scan(fileSystem, "CVD", VisitFile);
				Scan(fileSystem, "BI", VisitFile);
				// The carriage return moves the cursor back to the start of the console line after
				// the per-file progress output.
				Console.WriteLine("\r");

				BuildHistogram();

				PrintReport();
			}
			catch (Exception ex)
			{
				Ralsalia.Common.Exceptions.ExceptionUtils.ReThrowExceptionIfFatal(ex);
				Console.WriteLine(ex);
			}
		}

		private static void VisitFile(ScanEntry scanEntry)
		{
			try
			{
				Interlocked.Increment(ref totalFileCount);

				var metadata = fileSystem.GetMetadata(new FileProperties { path = scanEntry.Path });
				Signature signature = CalculateSignature(metadata);

				// Checking the key and incrementing happen as one step under the lock, so two
				// threads seeing the same new signature cannot both store 1.
				lock (uniqueMeta)
				{
					if (uniqueMeta.ContainsKey(signature))
					{
						uniqueMeta[signature]++;
					}
					else
					{
						uniqueMeta[signature] = 1;
					}
				}
			}
			catch (Exception ex)
			{
				Ralsalia.Common.Exceptions.ExceptionUtils.ReThrowExceptionIfFatal(ex);
				// A failing file is reported and skipped; only fatal exceptions escape and end the
				// scan.
				Console.WriteLine("\rERROR: Failed processing '{0}' - {1}", scanEntry, ex.Message);
				Console.WriteLine(ex);
			}

			PrintProcessedFiles();
		}

		/// <summary>
		/// Runs only after both scans finish. Each value is how many files had that signature, so a
		/// signature seen by 3 files adds one sample of 3.
		/// </summary>
		private static void BuildHistogram()
		{
			foreach (var item in uniqueMeta)
			{
				refCountHistogram.Add(item.Value);
			}
		}

		private static void PrintReport()
		{
			var report = new StringBuilder();
			report.Append("Storage usage statistics:").AppendLine();
			report.Append("  Total files: ").Append(totalFileCount).AppendLine();
			report.Append("  Total unique meta-data entries: ").Append(uniqueMeta.Count).AppendLine();

			report.Append("Ref count distribution:").AppendLine();
			report.Append(refCountHistogram.Print("  "));
			report.AppendLine();

			Console.WriteLine(report.ToString());
		}
	}
}
