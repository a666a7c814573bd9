/*
 * Command-line tool that copies a subtree of server storage to a target folder, together with the
 * SIS entries its files point to. Main takes the storage root, a source path inside it and a
 * target path. ExportSisFromPath empties the target and scans the source with one worker, calling
 * Visit for each entry. Visit recreates directories, or copies files with their metadata and
 * alternate streams and then any referenced SIS entry. Static counters feed the closing summary.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Sis
{
	class SisExport : SisBase
	{
		protected static IFileSystem fileSystem;
		protected static string storageRoot;
		protected static string sourceRoot;
		protected static string targetRoot;
		/// <summary>
		/// Totals are updated with Interlocked inside the scan callback and read by PrintSummary
		/// after the scan returns.
		/// </summary>
		static long totalSisEntryCount;
		static long totalSize;
		static DateTime startTime;

		public static void Main(String[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("Usage: {0} [-quiet] <root> <source> <target>", typeof(SisExport).Name);
				return;
			}

			try
			{
				int argIndex = CommonParseOptions(args);

				storageRoot = args[argIndex++];
				sourceRoot = StringUtils.ConcatPath(storageRoot, args[argIndex++]);
				targetRoot = args[argIndex++];

				fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);

				ExportSisFromPath();
			}
			catch (Exception e)
			{
				if (ExceptionUtils.IsExceptionFatal(e))
				{
					throw;
				}

				Console.WriteLine(e);
			}
		}

		protected static void ExportSisFromPath()
		{
			Console.WriteLine("Cleaning target area...");
			// The whole target tree is deleted first, so output left by an earlier export is
			// removed before copying.
			fileSystem.DeleteDir(new FileProperties { path = targetRoot }, true);

			Console.WriteLine("Copying files...");
			startTime = DateTime.Now;
			// Disable concurrency for this command so that we don't write over same files
			numWorkers = 1;
			// CopySisEntry checks for an existing target and then copies, which holds only while
			// entries are visited one at a time.
			Scan(fileSystem, sourceRoot, Visit, true);
			Console.WriteLine("\r");
			PrintSummary();
		}

		private static void Visit(ScanEntry scanEntry)
		{
			try
			{
				Interlocked.Increment(ref totalFileCount);
				if (scanEntry.IsDir)
				{
					CopyDir(scanEntry.Path);
				}
				else
				{
					CopyFile(scanEntry.Path);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("\rERROR: Failed copying '{0}': {1}", scanEntry, e);
				// Any copy failure ends the process with exit code 1, so no summary is printed for
				// a partial export.
				Environment.Exit(1);
			}

			PrintProcessedFiles();
		}

		private static void CopyFile(string srcPath)
		{
			string targetPath = GetTargetPath(srcPath);
			FileProperties srcFileProps = new FileProperties { path = srcPath };

			fileSystem.CopyFile(srcFileProps, targetPath);
			fileSystem.SetMetadata(new FileProperties { path = targetPath }, fileSystem.GetMetadata(srcFileProps));
			CopyFileStreams(srcPath, targetPath);

			// The pointer file's own size counts toward the total; the SIS entry it references is
			// added separately, at most once.
			Interlocked.Add(ref totalSize, fileSystem.GetFileSize(srcFileProps));

			using (IFileStream stream = fileSystem.OpenFileRead(srcFileProps))
			{
				// Only a pointer header leads to a SIS copy; other files are complete after the
				// plain copy.
				SisHeader header = SisBase.GetHeader(stream);
				if (header.IsPointer)
				{
					CopySisEntry(header.DataSig);
				}
			}
		}

		private static void CopySisEntry(Signature signature)
		{
			string sisPath = StringUtils.ConcatPath(storageRoot, DedupFileSystem.GetSisPath(signature));
			string targetSisPath = StringUtils.ConcatPath(targetRoot, DedupFileSystem.GetSisPath(signature));
			// Entries already in the target are skipped, so files sharing content copy and count
			// the entry only once.
			if (!fileSystem.Exists(new FileProperties { path = targetSisPath }))
			{
				Interlocked.Increment(ref totalSisEntryCount);
				FileProperties srcFileProps = new FileProperties { path = sisPath };
				Interlocked.Add(ref totalSize, fileSystem.GetFileSize(srcFileProps));

				fileSystem.CopyFile(srcFileProps, targetSisPath);
			}
		}

		private static void CopyFileStreams(string srcPath, string targetPath)
		{
			foreach (string stream in fileSystem.EnumerateStreams(new FileProperties { path = srcPath }))
			{
				// Streams are addressed as "path:name": "a.txt" with stream "meta" becomes
				// "a.txt:meta" on both sides.
				string s = ":" + stream;
				CopyAlternateStream(srcPath + s, targetPath + s);
			}
		}

		static void CopyAlternateStream(String src, string dst)
		{
			using (IFileStream srcStream = fileSystem.OpenFileRead(new FileProperties { path = src }))
			{
				// A null stream means there is nothing to read, and no destination stream is
				// created.
				if (srcStream == null)
				{
					return;
				}

				using (IFileStream dstStream = fileSystem.CreateFile(new FileProperties { path = dst }))
				{
					DataUtils.CopyContent(srcStream, dstStream);
				}
			}
		}

		private static void CopyDir(string srcPath)
		{
			string targetPath = GetTargetPath(srcPath);
			FileProperties targetFileProps = new FileProperties { path = targetPath };

			fileSystem.CreateDirectory(targetFileProps);
			fileSystem.SetMetadata(targetFileProps, fileSystem.GetMetadata(new FileProperties { path = srcPath }));
		}

		private static string GetTargetPath(string fullPath)
		{
			// Requires fullPath to start with sourceRoot: for source "R\CVD\4", the path
			// "R\CVD\4\x\y.dat" keeps "\x\y.dat", which is joined under the target root.
			string relativePath = fullPath.Substring(sourceRoot.Length);
			return StringUtils.ConcatPath(targetRoot, relativePath);
		}

		static void PrintSummary()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("SIS export summary:").AppendLine();
			sb.AppendFormat("  Total files copied: {0:N0}", totalFileCount).AppendLine();
			sb.AppendFormat("  Total SIS entries copied: {0:N0}", totalSisEntryCount).AppendLine();
			sb.AppendFormat("  Total exported size: {0:N0}", totalSize).AppendLine();
			sb.AppendFormat("  Total run time: {0}", (DateTime.Now - startTime)).AppendLine();
			sb.AppendLine();
			Console.WriteLine(sb.ToString());
		}
	}
}
