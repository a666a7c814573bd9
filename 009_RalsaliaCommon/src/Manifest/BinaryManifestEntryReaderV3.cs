/*
 * Reads manifest headers whose fixed part ends with one extra four-byte integer, and node records
 * that add a priority and a one-byte source flag. ReadManifestHeader must run before the node tree
 * is read, because it overwrites biid with the header's value. ReadCommonFields then stamps that
 * value on every node whose flag byte is nonzero. Tree traversal itself comes from the base
 * class's ProcessChildren and ReadEntry.
 */
using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
	public class BinaryManifestEntryReaderV3 : AbstractBinaryManifestEntryReader
	{
		/// <summary>
		/// Starts as the constructor argument and is replaced by the header read; ReadCommonFields
		/// copies it into Source of each flagged node.
		/// </summary>
		private int biid;

		public BinaryManifestEntryReaderV3(int biid)
		{
			this.biid = biid;
		}

		#region IBinaryManifestEntryReader Members

		public override IManifest ReadManifestHeader(Stream inStream)
		{
			Manifest manifest = new Manifest();
			Signature uniqueIdentifier;
            ulong totalFileSize;
			uint totalFileCount, totalDataCount;
			// Passing the field as an out argument makes the header's value replace the one given
			// to the constructor.
			ReadManifestHeader(inStream, out uniqueIdentifier, out totalFileSize, out totalFileCount, out totalDataCount, out biid);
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
		public static void ReadManifestHeader(Stream inStream, out Signature uniqueIdentifier, out ulong totalFileSize, out uint totalFileCount, out uint totalDataCount, out int biid)
		{
			// Layout: a 16-byte signature at 0, total size at 16, file count at 24, data count at
			// 28 and the integer at 32.
			byte[] manifestFieldsBuf = new byte[36];
			inStream.Read(manifestFieldsBuf, 0, 36); 
			uniqueIdentifier = ReadSignature(manifestFieldsBuf, 0);
			totalFileSize = (ulong)DataUtils.ReadQword(manifestFieldsBuf, 16);
			totalFileCount = (uint)DataUtils.ReadDword(manifestFieldsBuf, 24);
			totalDataCount = (uint)DataUtils.ReadDword(manifestFieldsBuf, 28);
			biid = DataUtils.ReadDword(manifestFieldsBuf, 32);
		}

		public override void ReadCommonFields(Stream inStream, ManifestNode entry)
		{
			entry.ShortName = ReadShortName(inStream);

			// now read the rest of the fields
			byte[] fields = new byte[43];
			inStream.Read(fields, 0, 43);
			entry.MetaSignature = ReadSignature(fields, 0);
			entry.CreateTime = ReadTime(fields, 16);
			entry.ModifyTime = ReadTime(fields, 24);
			entry.Attributes = (FileAttributes)DataUtils.ReadDword(fields, 32);
			entry.Priority = (uint)DataUtils.ReadDword(fields, 36);
			entry.Operation = (ManifestOperation)fields[40];
			entry.Content = (ManifestContent)fields[41];
			// Any nonzero flag byte, such as 1 or 255, gives the header's biid, while 0 gives
			// Source 0.
			entry.Source = fields[42] == 0 ? 0 : biid;
		}

		public override int ManifestFieldsLen
		{
			get { return 36; }
		}
	}
}
