/*
 * Saves and restores a volume's alternate data streams through an XML file at NonSis\AdsFile.xml
 * inside the volume. CreateAdsFile scans the whole volume from its root with AdsScanner and writes
 * that file. RecreateAds reads the file back and writes each stored stream to its file:stream
 * path.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.FileSystem;

namespace Ralsalia.Server.Tools.Common
{
	public class ExportedVolumeAdsFormater
	{
		private readonly IDedupFileSystem dedupFs;
		private readonly IFileSystem fs;
		private static readonly byte[] emptyBytesArray = new byte[0];

		public ExportedVolumeAdsFormater(string volumeRoot)
		{
			// These are two views of the same root. fs, rooted at volumeRoot, handles the XML
			// file, while dedupFs, the mounted volume, holds the file data and streams.
			IFileSystem nativeFs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
			fs = new MountedFileSystem(nativeFs, volumeRoot);
			dedupFs = VolumeMountingUtils.MountVolume(nativeFs, volumeRoot);
		}

		public void CreateAdsFile(bool ignoreFsExceptions)
		{
			var scanner = new AdsScanner(dedupFs, fs, ignoreFsExceptions);
			scanner.ScanVolume(String.Empty);
			scanner.Dump();
		}

		public void RecreateAds(bool ignoreAdsFsExceptions)
		{
			var pairs = XmlUtils.XmlDeserializeObject<List<XmlableKeyValuePair<string, byte[]>>>(fs, "NonSis\\AdsFile.xml");

			foreach (var pair in pairs)
			{
				RecreateAds(pair, ignoreAdsFsExceptions);
			}
		}

		private void RecreateAds(XmlableKeyValuePair<string, byte[]> pair, bool ignoreAdsFsExceptions)
		{
			try
			{
				// FileMode.Create overwrites any existing stream, and a null value writes an empty
				// one.
				using (var fileStream = dedupFs.OpenFile(FileProperties.DiskOnly(pair.Key),
					System.IO.FileMode.Create, System.IO.FileAccess.Write))
				{
					FileStreamHelper.Write(fileStream, pair.Value ?? emptyBytesArray);
				}
			}
			catch (Exception exception)
			{
				// Unless failures are ignored, the first one stops RecreateAds, and later pairs
				// are left unwritten.
				if (!ignoreAdsFsExceptions)
				{
					throw;
				}
				Console.WriteLine("WARN - Failed to set ADS on: {0}", pair.Key);
				Console.WriteLine(exception);
			}
		}
	}
}
