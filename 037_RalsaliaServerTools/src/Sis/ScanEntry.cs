/*
 * Read-only record of one scanned item: its path, directory flag and optional size. One
 * constructor joins a root with a listed entry's name, and ToString yields that path.
 */
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Tools.Sis
{
	public class ScanEntry
	{
		public ScanEntry(string path, bool isDir, long? size)
		{
			Path = path;
			IsDir = isDir;
			Size = size;
		}

		public ScanEntry(string root, FileEntryInfo fileEntryInfo)
		{
			Path = StringUtils.ConcatPath(root, fileEntryInfo.Name);
			IsDir = fileEntryInfo.IsDir;
			Size = fileEntryInfo.Size;
		}

		public string Path { get; private set; }

		public bool IsDir { get; private set; }

		public long? Size { get; private set; }

		public override string ToString()
		{
			return Path;
		}
	}
}
