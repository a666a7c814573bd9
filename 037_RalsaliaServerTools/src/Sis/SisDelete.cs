/*
 * Command-line tool that deletes either one item from deduplicated server storage or every entry
 * under a folder whose name matches a regular expression. Main reads an optional -r flag, the
 * storage root and a path inside storage, then calls one of two routines. Each routine mounts the
 * root on the native file system and opens a DedupFileSystem on the default volume before
 * deleting. Non-fatal errors are printed rather than thrown.
 */
using System;
using System.Text.RegularExpressions;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Sis
{
	[DevTool("SIS", "Delete specific file from the SIS")]
	class SisDelete
	{
		/// <summary>
		/// Set only when -r is the first argument; Main reads it once to pick the delete routine.
		/// </summary>
		private static bool useWildcards;

		public static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: {0} [-r] <root> <server path>", typeof(SisDelete).Name);
				Console.WriteLine("  root: path to server working directory (e.g. C:\\Program Files\\Ralsalia\\Mirage Server\\workDir)");
				Console.WriteLine("  server path: path to the file within server storage (e.g. CVD\\4\\Machine\\tmp.2)");
				Console.WriteLine("  -r: treat filename as regular expression wildcard)");
				return;
			}

			try
			{
				int argIndex = 0;

				if (args[argIndex] == "-r")
				{
					useWildcards = true;
					argIndex++;
				}

				string root = args[argIndex++];
				string serverPath = args[argIndex++];
				if (useWildcards)
				{
					DeleteByWildcard(root, serverPath);
				}
				else
				{
					DeleteSpecificFile(root, serverPath);
				}
			}
			catch (Exception e)
			{
				// Fatal exceptions propagate; any other exception is printed and Main returns
				// normally.
				if (ExceptionUtils.IsExceptionFatal(e))
				{
					throw;
				}

				Console.WriteLine(e);
			}
		}

		private static void DeleteByWildcard(string root, string serverPath)
		{
			MountedFileSystem fileSystem = new MountedFileSystem(new NativeFileSystem(ToolsEntryPoint.ThreadPool), root);
			IDedupFileSystemCreationContext context = VolumeMountingUtils.CreateDedupFileSystemContext(fileSystem, ((DatabaseBasedCommonEnvironment)ToolsEntryPoint.CommonEnvironment).DefaultVolume);
			DedupFileSystem dedupFileSystem = new DedupFileSystem(context);

			Console.WriteLine("Wildcard delete requested, filtering files");

			// Trailing backslashes are trimmed before the separator test and the split below.
			string curPath = serverPath.TrimEnd('\\');
			string pathPrefix;
			string pattern;
			// Splits at the last backslash: "CVD\4\Machine\tmp.\d" yields prefix "CVD\4\Machine"
			// and pattern "tmp.\d". Without a backslash the whole text is the pattern and names
			// are listed from an empty prefix.
			if (curPath.Contains("\\"))
			{
				pathPrefix = curPath.Substring(0, curPath.LastIndexOf("\\"));
				pattern = curPath.Substring(curPath.LastIndexOf("\\") + 1);
			}
			else
			{
				pathPrefix = "";
				pattern = curPath;
			}
			string path;
			foreach (string file in dedupFileSystem.ListFiles(pathPrefix))
			{
				// Regex.IsMatch is unanchored, so the pattern may match anywhere in a name: "tmp"
				// selects both "tmp.2" and "old_tmp".
				if (Regex.IsMatch(file, pattern))
				{
					path = StringUtils.ConcatPath(pathPrefix, file);
					dedupFileSystem.DeleteFile(new FileProperties() { path = path });
					Console.WriteLine("File {0} was successfully deleted", path);
				}
			}

			// Directories are matched in a second pass and deleted together with their contents
			// through the recursive flag.
			foreach (string filesDir in dedupFileSystem.ListDirectories(pathPrefix))
			{
				if (Regex.IsMatch(filesDir, pattern))
				{
					path = StringUtils.ConcatPath(pathPrefix, filesDir);
					dedupFileSystem.DeleteDir(new FileProperties() { path = path }, true);
					Console.WriteLine("Directory {0} was successfully deleted", path);
				}
			}
		}

		public static void DeleteSpecificFile(string root, string serverPath)
		{
			MountedFileSystem fileSystem = new MountedFileSystem(new NativeFileSystem(ToolsEntryPoint.ThreadPool), root);
			IDedupFileSystemCreationContext context = VolumeMountingUtils.CreateDedupFileSystemContext(fileSystem, ((DatabaseBasedCommonEnvironment)ToolsEntryPoint.CommonEnvironment).DefaultVolume);
			DedupFileSystem dedupFileSystem = new DedupFileSystem(context);

			// Unit tests give full path as 4th parameter
			serverPath = SisUtils.TryFixRemotePath(serverPath, fileSystem, dedupFileSystem);

			FileProperties fileProps = new FileProperties { path = serverPath };
			// A missing path is only reported, and the method returns without throwing, so the run
			// does not fail.
			if (!dedupFileSystem.Exists(fileProps))
			{
				Console.WriteLine("File or directory {0} was not found on server", serverPath);
				return;
			}

			// The item's kind picks the call: a directory is removed recursively with everything
			// under it, anything else is deleted as a single file.
			if (dedupFileSystem.IsDir(serverPath))
			{
				dedupFileSystem.DeleteDir(fileProps, true);
				Console.WriteLine("Directory {0} was successfully deleted", serverPath);
			}
			else
			{
				dedupFileSystem.DeleteFile(fileProps);
				Console.WriteLine("File {0} was successfully deleted", serverPath);
			}
		}
	}
}
