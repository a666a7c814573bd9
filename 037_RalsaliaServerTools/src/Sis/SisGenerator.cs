/*
 * Developer tool that fills deduplicated storage with random test files. Main reads the root, a
 * file count and an average size, and mounts the root as a DedupFileSystem. It then writes each
 * file in turn, updating the shared counter and the progress output.
 */
using System;
using System.Threading;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Sis
{
	class SisGenerator : SisBase
	{
		static IFileSystem dedupFileSystem;

		public static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: {0} [-quiet] <SIS root> <num files> <average size>", typeof(SisGenerator).Name);
				return;
			}

			try
			{
				int argIndex = CommonParseOptions(args);

				string root = args[argIndex++];
				int numFiles = int.Parse(args[argIndex++]);
				int size = int.Parse(args[argIndex++]);

				MountedFileSystem fileSystemRoot = new MountedFileSystem(new NativeFileSystem(ToolsEntryPoint.ThreadPool), root);
				IDedupFileSystemCreationContext context = VolumeMountingUtils.CreateDedupFileSystemContext(fileSystemRoot, ((DatabaseBasedCommonEnvironment)ToolsEntryPoint.CommonEnvironment).DefaultVolume);
				dedupFileSystem = new DedupFileSystem(context);

				Console.WriteLine("Creating files...");
				for (int i = 0; i < numFiles; ++i)
				{
					// Sizes cycle around the average: with size 100, file 0 gets 50 bytes, file 99
					// gets 149, and file 100 gets 50 again.
					int fileSize = size / 2 + i % size;

					CreateFiles(i, fileSize);
				}
				Console.WriteLine("\r");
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

		static void CreateFiles(int i, int size)
		{
			// Files are bucketed by index: i = 1234567 lands at tmp\1\1234\1234567.
			string currPath = String.Concat("tmp\\", i / 1000000, '\\', (i / 1000), '\\', i);
			byte[] buf = new byte[size];
			Random random = new Random();
			random.NextBytes(buf);

			Interlocked.Increment(ref totalFileCount);
			using (IFileStream stream = dedupFileSystem.CreateFile(new FileProperties { path = currPath }))
			{
				stream.Write(buf);
			}

			PrintProcessedFiles();
		}
	}
}
