/*
 * Wraps another file opener so that paths listed in the local manifest molder's PST part map are
 * read as fragment views of their main .pst file. All other paths go straight to the inner opener.
 * Part paths that don't end in .pst are also wrapped in EncodedPstFileStream. Metadata for any
 * PST-related path comes from the main file.
 */
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Signatures;
using System;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Service
{
	public class FileOpenerWithPstSupport : IFileOpener
	{
		IFileOpener innerOpener;
		Dictionary<string, List<PstPartInfo>> pathToPstPartInfo;

		public FileOpenerWithPstSupport(IFileOpener innerOpener)
		{
			this.innerOpener = innerOpener;
			// The map is taken once, at construction, from the molder cast to LocalManifestMolder.
			pathToPstPartInfo = ((LocalManifestMolder)T.Self.GetLocalManifestMolder()).PathToPstPartInfo;
		}

		public FileSystemId Id
		{
			get { return Constants.PstFileSystemId; }
		}

		public IFileStream OpenFileRead(FileProperties properties)
		{
			var path = properties.path;
			if (!IsPstRelatedPath(path))
			{
				return innerOpener.OpenFileRead(properties);
			}

			// Only the first PstPartInfo listed for the path is used for reading.
			var partInfo = pathToPstPartInfo[path][0];
			var mainPath = GetMainPstPath(path);
			var mainFileStream = innerOpener.OpenFileRead(new FileProperties { path = mainPath });
			var stream = new FileFragmentsStream(mainFileStream, partInfo.FileFragments, partInfo.Size);
			if (IsMainPstPath(path))
			{
				return stream;
			}

			return new EncodedPstFileStream(stream);
		}

		bool IsMainPstPath(string path)
		{
			return path.EndsWith(".pst", StringComparison.OrdinalIgnoreCase);
		}
		
		string GetMainPstPath(string path)
		{
			if (IsMainPstPath(path))
			{
				return path;
			}

			// Example: "D:\mail\a.pst.MiragePstPart.1" gives "D:\mail\a.pst"; without the suffix,
			// IndexOf returns -1 and Substring throws.
			var indexOfPartSuffix = path.IndexOf(".MiragePstPart.", StringComparison.Ordinal);
			return path.Substring(0, indexOfPartSuffix);
		}

		public MetaData GetMetadata(FileProperties properties)
		{
			if (!IsPstRelatedPath(properties.path))
			{
				return innerOpener.GetMetadata(properties);
			}

			// It doesn't matter is this is the main path or the part,
			// dos and signature will be the same.
			var mainPath = GetMainPstPath(properties.path);
			return innerOpener.GetMetadata(new FileProperties { path = mainPath });
		}

		bool IsPstRelatedPath(string path)
		{
			return pathToPstPartInfo.ContainsKey(path);
		}
	}
}
