/*
 * Walks a deduplicated volume and collects the full contents of every alternate data stream on its
 * files, keyed by "file:stream" path. The base scanner calls Visit for each entry, and directories
 * are skipped. The collected pairs stay in memory until Dump writes them as XML to
 * NonSis\AdsFile.xml through the plain file system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.FileSystem;

namespace Ralsalia.Server.Tools.Common
{
	public class AdsScanner : BaseVolumeScanner
	{
		private readonly List<XmlableKeyValuePair<string, byte[]>> adsMap;
		private readonly IFileSystem fs;
		private readonly bool ignoreFsExceptions;

		public AdsScanner(IDedupFileSystem dedupFs, IFileSystem fs, bool ignoreFsExceptions)
			: base(dedupFs)
		{
			adsMap = new List<XmlableKeyValuePair<string, byte[]>>();
			this.fs = fs;
			this.ignoreFsExceptions = ignoreFsExceptions;
		}

		public override void Visit(FileEntryInfo entry, string dirName)
		{
			if (entry.IsDir)
			{
				return;
			}

			string fullPath = StringUtils.ConcatPath(dirName, entry.Name);
			try
			{
				FileProperties props = FileProperties.DiskOnly(fullPath);

				if (dedupFs.Exists(props))
				{
					var streams = dedupFs.EnumerateStreams(props);
					// Each stream name is appended to the file path after a colon, and that
					// combined path is then opened as a file in its own right.
					foreach (var stream in streams.Select(stream => fullPath + ":" + stream))
					{
						AddAdsToMap(stream);
					}
				}
			}
			catch (Exception exception)
			{
				// An exception for a path equal to "No" (in any case) returns without logging. Any
				// other failure is logged, then rethrown unless ignoreFsExceptions is set.
				if (fullPath.Equals("No", StringComparison.OrdinalIgnoreCase))
				{
					// silently ignore
					return;
				}

				Console.WriteLine("Exception while trying to visit: '{0}'. Exception: {1}",
					fullPath, exception);
				if (!ignoreFsExceptions)
				{
					throw;
				}
			}
		}

		private void AddAdsToMap(string ads)
		{
			var stream = new List<byte>();
			using (var ioOpFileStream = dedupFs.OpenFileRead(FileProperties.DiskOnly(ads)))
			{
				// A null stream means no pair is stored for this ADS.
				if (null == ioOpFileStream)
					return;

				DataUtils.CopyContentToByteList(stream, ioOpFileStream);
			}
			adsMap.Add(new XmlableKeyValuePair<string, byte[]>(ads, stream.ToArray()));
		}

		public override void Dump()
		{
			XmlUtils.XmlSerializeObject(adsMap, fs, "NonSis\\AdsFile.xml");
		}
	}
}
