/*
 * Restores files or folders from deduplicated server storage to a local path. Main finds the SIS
 * root that contains the given full path, splits off the part inside storage and extracts it. The
 * private overload first initializes the management environment and writes through OutFileSystem.
 * The five-argument public overload does the same while sending console output to a log file. The
 * core overload mounts the root, walks directories recursively, recreates them with their
 * alternate streams and hands each file to CommonExtract.Extract.
 */
using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Sis
{
	[Sis2AccessRequired(true)]
	[DevTool("SIS", "Extract the file from the SIS")]
	public class SisExtract : CommonExtract
	{
		public static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: {0} <full source path> <local target path>", typeof(SisExtract).Name);
				return;
			}

			string fullPath = args[0];
			string localPath = args[1];
			IFileSystem fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
			string sisRoot = SisUtils.FindSisRoot(fileSystem, fullPath);
			string remotePath = SisUtils.ExtractInSisPath(fullPath, sisRoot);
			ExtractFromSis(sisRoot, remotePath, localPath, true);
		}

		public static bool ExtractFromSis(string root, string remotePath, string localPath, bool longErrorMessage, string outputFile)
		{
			TextWriter currentConsoleOut = Console.Out; // Save the default std output.
			// The writer opens in append mode, so output from repeated calls accumulates in one
			// log file.
			StreamWriter textWriter = new StreamWriter(outputFile, true);
			Console.SetOut(textWriter); // Set the new std output to the FullLog file 
			bool isExtracted = ExtractFromSis(root, remotePath, localPath, longErrorMessage);
			textWriter.Close();
			Console.SetOut(currentConsoleOut); // re-set the std output to the default. 
			return isExtracted;
		}

		private static bool ExtractFromSis(string root, string remotePath, string localPath, bool longErrorMessage)
		{
			// The attribute on this class is read, so the environment is set up with the Sis2
			// access it declares.
			ToolsEntryPoint.EnsureManagementEnvironmentInitialized(ToolsEntryPoint.DoesToolRequiresSis2Access(typeof(SisExtract)));

			return ExtractFromSis(root, remotePath, localPath, longErrorMessage, OutFileSystem);
		}

		/// <summary>
		/// Returns true only if every visited file is extracted. Any non-fatal exception is
		/// reported and turned into false; the short form names the path and the message.
		/// </summary>
		public static bool ExtractFromSis(string root, string remotePath, string localPath, bool longErrorMessage, IFileSystem nasFileSystem, bool verbose = true)
		{
			try
			{
				MountedFileSystem fileSystemRoot = new MountedFileSystem(nasFileSystem, root);
				IDedupFileSystemCreationContext context = VolumeMountingUtils.CreateDedupFileSystemContext(fileSystemRoot, ((DatabaseBasedCommonEnvironment)ToolsEntryPoint.CommonEnvironment).DefaultVolume);
				DedupFileSystem dedupFileSystem = new DedupFileSystem(context);
				remotePath = SisUtils.TryFixRemotePath(remotePath, fileSystemRoot, dedupFileSystem);

				return ExtractFromSisRecursive(remotePath, localPath, dedupFileSystem, verbose);
			}
			catch (Exception e)
			{
				if (ExceptionUtils.IsExceptionFatal(e))
				{
					throw;
				}

				if (longErrorMessage)
				{
					Console.Out.WriteLine(e);
				}
				else
				{
					Console.Out.WriteLine("Failed to extract '{0}' from SIS. Reason is '{1}'", remotePath, e.Message);
					if (e is IOException)
					{
						Console.Out.WriteLine("Probably because EvteTo Mirage Server is up.");
					}
				}
				return false;
			}
		}

		private static bool ExtractFromSisRecursive(string srcPath, string dstPath, DedupFileSystem srcDedupFileSystem, bool verbose)
		{
			if (srcDedupFileSystem.IsDir(srcPath))
			{
				CreateDestDirWithAds(srcPath, dstPath, srcDedupFileSystem);

				bool extracted = true;
				foreach (FileEntryInfo o in srcDedupFileSystem.EnumerateDirectoryContents(srcPath))
				{
					// Child paths use the platform separator: "CVD\4" plus "a.txt" gives
					// "CVD\4\a.txt" on Windows.
					string currentSrcPath = srcPath + Path.DirectorySeparatorChar + o.Name;
					string currentDstPath = dstPath + Path.DirectorySeparatorChar + o.Name;
					// Short-circuit: after one entry fails, extracted stays false and the
					// remaining siblings are not visited.
					extracted = extracted && ExtractFromSisRecursive(currentSrcPath, currentDstPath, srcDedupFileSystem, verbose);
				}
				return extracted;
			}

			if (verbose)
			{
				// Logs the data signature read from the file's dedup index entry before
				// extraction.
				Console.Out.WriteLine("File signature of '{0}' (calculated from SIS pointer):\t'{1}'\t to:'{2}'", srcPath, srcDedupFileSystem.GetDedupIndexFileInfo
					(new FileProperties{path=srcPath}).DataSignature, dstPath);
			}

			return CommonExtract.Extract(srcDedupFileSystem, srcPath, dstPath, verbose);
		}

		private static void CreateDestDirWithAds(string remoteFullPath, string localFullPath, DedupFileSystem srcDedupFileSystem)
		{
			// The destination folder is created before its streams are written, since streams
			// attach to an existing item.
			OutFileSystem.CreateDirectory(new FileProperties { path = localFullPath });

			foreach (string stream in srcDedupFileSystem.EnumerateStreams(new FileProperties { path = remoteFullPath }))
			{
				CopyAlternateStream(remoteFullPath + ":" + stream,
									localFullPath + ":" + stream,
									srcDedupFileSystem);
			}
		}

		private static void CopyAlternateStream(String srcPath, string dstPath, DedupFileSystem srcDedupFileSystem)
		{
			// A null source stream skips the copy without creating the destination stream.
			using (IFileStream srcStream = srcDedupFileSystem.OpenFileRead(new FileProperties { path = srcPath }, false))
			{
				if (srcStream == null)
				{
					return;
				}

				using (IFileStream dstStream = OutFileSystem.CreateFile(new FileProperties { path = dstPath }))
				{
					DataUtils.CopyContent(srcStream, dstStream);
				}
			}
		}
	}
}
