/*
 * Finds every file under a root whose pointer header refers to a given data signature. Main parses
 * the root and the signature, opens the base file system for deduplicated storage, and prints the
 * SIS entry's reference count from its header. It then scans each top-level folder that
 * SpecialSisFolder does not match, and VisitFile prints the path of each pointer whose DataSig
 * equals the signature. Both values are held in static fields that VisitFile reads.
 */
using System;
using System.Threading;

using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Exceptions;
using Ralsalia.Server.Common.FileSystem;

using Out = System.Console;

namespace Ralsalia.Server.Tools.Sis
{
	[DevTool("SIS", "SIS file lookup by signature (long)")]
    class SisReverseLookup : SisBase
    {
		/// <summary>
		/// Set once in Main before any scan starts, because VisitFile opens files through it.
		/// </summary>
		private static IReadOnlyFileSystem DirectFileSystem;
		private static Ralsalia.Common.Signatures.Signature signature;

		public static void Main(string[] args)
		{
			if (args.Length < 2)
            {
				Out.WriteLine("Usage: {0} <root> <signature>", typeof(SisReverseLookup).Name);
                return;
            }

			try
			{
				int argIndex = 0;

				string root = args[argIndex++];
				signature = new Ralsalia.Common.Signatures.Signature(args[argIndex++]);

				DirectFileSystem = Common.VolumeMountingUtils.GetProperDedupBaseFs(new MountedFileSystem(new NativeFileSystem(ToolsEntryPoint.ThreadPool), root));

				// The SIS entry is found from the signature alone; if it does not exist the open
				// fails and the catch ends the lookup before any scan.
				var sisPath = DedupFileSystem.GetSisPath(signature);

				using (var fileStream = DirectFileSystem.OpenFileRead(new FileProperties { path = sisPath }))
				{
					var sisHeader = GetHeader(fileStream);
					Out.WriteLine("Processing signature {0}, total references: {1}",
						signature, sisHeader.RefCount);
				}

				Out.WriteLine("Looking up file(s)...");

				foreach (string d in DirectFileSystem.ListDirectories(string.Empty))
				{
					if (!SpecialSisFolder(d))
						Scan(DirectFileSystem, d, VisitFile);
				}

				Out.WriteLine("\r");
			} catch(Exception e) {
    			if (ExceptionUtils.IsExceptionFatal(e)) throw;
				Out.WriteLine(e);
			}
		}
        
		private static void VisitFile(ScanEntry scanEntry)
		{
			try
			{
				// Every visited file is counted before it is opened, so files that fail to open
				// still appear in the progress count.
				Interlocked.Increment(ref totalFileCount);

				using (var fileStream = DirectFileSystem.OpenFileRead(new FileProperties { path = scanEntry.Path }))
				{
					// Empty files have no header and are skipped without error.
					if (fileStream.Length > 0)
					{
						var sisHeader = GetHeader(fileStream);

						// Only pointer files are compared; files that hold their own data are
						// never reported.
						if (sisHeader.IsPointer)
						{
							if (sisHeader.DataSig.Equals(signature))
							{
								Out.WriteLine("\r{0}", scanEntry.Path);
							}
						}
					}
				}
			} catch(Exception e) {
				if (ExceptionUtils.IsExceptionFatal(e)) throw;
				Out.WriteLine("\rERROR: Failed processing '{0}' - {1}", scanEntry, e.Message);
			}

			PrintProcessedFiles();
		}
    }
}
