using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
	/// <summary>
	/// Reads version 2 manifests, whose header holds no base image references and whose entries
	/// carry no priority or source.
	/// </summary>
	public class BinaryManifestEntryReaderV2 : AbstractBinaryManifestEntryReader
	{
		#region IBinaryManifestEntryReader Members

		public override IManifest ReadManifestHeader(Stream inStream)
		{
			Manifest manifest = new Manifest();
			Signature uniqueIdentifier;
            ulong totalFileSize;
			uint totalFileCount, totalDataCount;
			ReadManifestHeader(inStream, out uniqueIdentifier, out totalFileSize, out totalFileCount, out totalDataCount);
			manifest.UniqueIdentifier = uniqueIdentifier;
			manifest.TotalFileSize = totalFileSize;
			manifest.TotalFileCount = totalFileCount;
			manifest.TotalDataCount = totalDataCount;

			return manifest;
		}

		public override void ReadManifestData(Stream inStream, IManifest manifest)
		{
			ProcessChildren(inStream, manifest);
		}

		#endregion

		/// <summary>
		/// Reads and validates the manifest header.
		/// </summary>
		/// <param name="inStream">Stream to read from.</param>
		/// <param name="uniqueIdentifier">The unique manifest signature.</param>
		/// <param name="totalFileSize">Total size of all files this manifest contains.</param>
		/// <param name="totalFileCount">Total amount of files this manifest contains.</param>
		/// <param name="totalDataCount">Total amount of data signatures this manifest contains.</param>
		public static void ReadManifestHeader(Stream inStream, out Signature uniqueIdentifier, out ulong totalFileSize, out uint totalFileCount, out uint totalDataCount)
		{
			byte[] manifestFieldsBuf = new byte[32];
			// The 32 header bytes are a 16-byte signature, an 8-byte total size and two 4-byte
			// counts, matching ManifestFieldsLen.
			inStream.Read(manifestFieldsBuf, 0, 32);
			uniqueIdentifier = ReadSignature(manifestFieldsBuf, 0);
			totalFileSize = (ulong)DataUtils.ReadQword(manifestFieldsBuf, 16);
			totalFileCount = (uint)DataUtils.ReadDword(manifestFieldsBuf, 24);
			totalDataCount = (uint)DataUtils.ReadDword(manifestFieldsBuf, 28);
		}

		public override void ReadCommonFields(Stream inStream, ManifestNode entry)
		{
			// The short name comes before the fixed 38-byte block.
			entry.ShortName = ReadShortName(inStream);

			// now read the rest of the fields
			byte[] fields = new byte[38];
			// The layout is signature 0-15, create time 16-23, modify time 24-31, attributes
			// 32-35, operation 36 and content 37.
			inStream.Read(fields, 0, 38);
			entry.MetaSignature = ReadSignature(fields, 0);
			entry.CreateTime = ReadTime(fields, 16);
			entry.ModifyTime = ReadTime(fields, 24);
			entry.Attributes = (FileAttributes)DataUtils.ReadDword(fields, 32);
			entry.Operation = (ManifestOperation)fields[36];
			entry.Content = (ManifestContent)fields[37];
		}

		public override int ManifestFieldsLen
		{
			get { return 32; }
		}
	}
}
