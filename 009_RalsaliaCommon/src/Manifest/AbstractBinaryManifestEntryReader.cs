using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.DataStructures;
using System;

namespace Ralsalia.Common.Manifest
{
	using System.IO;

	/// <summary>
	/// Read manifest data as stored in a stream.
	/// </summary>
	public abstract class AbstractBinaryManifestEntryReader : IBinaryManifestEntryReader
	{
		/// <summary>
		/// Check the manifest stream is valid, and return its version.
		/// If the manifest header or node type are invalid,
		/// an exception is thrown.
		/// </summary>
		/// <param name="inStream">Stream with manifest data.</param>
		/// <returns>Manifest version.</returns>
		public static BinaryManifestVersion CheckStreamStart(Stream inStream)
		{
			// header ID check (the ID the writer writes)
			byte[] bytes = new byte[8];
			// The 8-byte preamble is a 2-byte ID, a 2-byte version and a 4-byte total length; the
			// root node type byte follows it directly.
			inStream.Read(bytes, 0, 8);
			if (DataUtils.ReadWord(bytes, 0) != BinaryManifestConsts.HEADER_ID)
				throw new InvalidDataException("The manifest has the wrong header ID.");
			// The version is returned unchecked, so the caller chooses the matching reader and
			// handles unknown values.
			BinaryManifestVersion manifestVersion = (BinaryManifestVersion)DataUtils.ReadWord(bytes, 2);

			// manifest's length vs written length check
			if (DataUtils.ReadDword(bytes, 4) != inStream.Length)
				throw new InvalidDataException("The manifest's length doesn't match written length. Corrupted file.");

			// Verify root node type.
			var rootNodeType = ReadNodeType(inStream);

			// A short or empty stream gives ReadByte -1, which casts to 0xFF and fails this check
			// unless 0xFF is the Manifest node type.
			if (rootNodeType != BinaryNodeType.Manifest)
				throw new InvalidDataException("Manifest data is corrupt.");
			return manifestVersion;
		}

		/// <summary>
		/// Read a <see cref="BinaryNodeType"/> from a stream.
		/// </summary>
		/// <param name="inStream">Stream to for node type data.</param>
		/// <returns>The fetched node type record</returns>
		public static BinaryNodeType ReadNodeType(Stream inStream)
		{
			// ReadByte returns -1 at end of stream; the byte cast turns it into 0xFF, so end of
			// data reads as node type 255 and not as an error here.
			return (BinaryNodeType)(byte)inStream.ReadByte();
		}

		/// <summary>
		/// Read a common class field.
		/// </summary>
		/// <param name="inStream">The stream to read from</param>
		/// <param name="entry">The entry used as context</param>
		public abstract void ReadCommonFields(Stream inStream, ManifestNode entry);

		/// <summary>
		/// Read manifest's nodes given PL tree structure.
		/// </summary>
		/// <param name="inStream">The stream to read from.</param>
		/// <param name="manifest">Manifest to encapsulate nodes.</param>
		/// <seealso cref="IBinaryManifestEntryReader"/>
		public abstract void ReadManifestData(Stream inStream, IManifest manifest);

		/// <summary>
		/// Read the manifest header.
		/// </summary>
		/// <param name="inStream">The stream to read from.</param>
		/// <returns>The read manifest header.</returns>
		public abstract IManifest ReadManifestHeader(Stream inStream);

		/// <summary>
		/// Gets the length of the manifest fields in the class.
		/// </summary>
		public abstract int ManifestFieldsLen { get; }

		/// <summary>
		/// Read a <see cref="Signature"/>.
		/// </summary>
		/// <param name="fields">Array with signature data.</param>
		/// <param name="index">Index int the array.</param>
		protected static Signature ReadSignature(byte[] fields, int index)
		{
			return Signature.FromByteArray(fields, index);
		}

		/// <summary>
		/// Read a FILETIME field.
		/// </summary>
		/// <param name="fields">Array with time data.</param>
		/// <param name="index">Index int the array.</param>
		protected static FILETIME ReadTime(byte[] fields, int index)
		{
			FILETIME time;
			// The high dword comes first in the stored layout, the reverse of the struct's field
			// order, so these two reads must not be swapped.
			time.dwHighDateTime = DataUtils.ReadDword(fields, index);
			time.dwLowDateTime = DataUtils.ReadDword(fields, index + 4);
			return time;
		}

		/// <summary>
		/// Read a name field from the given stream.
		/// </summary>
		/// <param name="inStream">Stream to read name data from.</param>
		/// <returns>The read name.</returns>
		public static string ReadName(Stream inStream)
		{
			// The leading byte counts UTF-16 characters, not bytes, so a name holds at most 255
			// characters and its buffer at most 510 bytes.
			int equ = inStream.ReadByte();
			// Only zero is treated as empty; a -1 from end of stream is passed on to the allocator
			// as a negative length.
			if (equ == 0)
				return string.Empty;
			
			// The count is widened to long before doubling; for example 12 characters give 24
			// bytes.
			byte[] wcsbuf = ArrayAllocator<byte>.Allocate(equ * 2L);
			inStream.Read(wcsbuf, 0, wcsbuf.Length);
            return Encoding.Unicode.GetString(wcsbuf);
		}

		/// <summary>
		/// Read an equ and name field from the given stream.
		/// </summary>
		/// <param name="inStream">Stream to read name data from.</param>
		/// <returns>The read name.</returns>
		protected static string ReadShortName(Stream inStream)
		{
			// Unlike ReadName, this byte counts single ASCII bytes, so 8 gives an 8-byte buffer.
			int equ = inStream.ReadByte();
			if (equ == 0)
				return string.Empty;

			byte[] chars = ArrayAllocator<byte>.Allocate(equ);
			inStream.Read(chars, 0, chars.Length);
			return Encoding.ASCII.GetString(chars);
		}

		/// <summary>
		/// Read manifest child nodes.
		/// </summary>
		/// <param name="inStream">Stream to read from.</param>
		/// <param name="manifest">Manifest object to populate.</param>
		protected void ProcessChildren(Stream inStream, IManifest manifest)
		{
			// Volumes are read until an EndNode byte; any other node type at this level is
			// rejected, so files and folders cannot sit directly under the manifest.
			bool closed = false;
			do
			{
				// make sure there is something to load next
				BinaryNodeType nodeType = ReadNodeType(inStream);

				switch (nodeType)
				{
					case BinaryNodeType.Volume:
						string volumeName = ReadName(inStream);
				        VolumeEntry volumeEntry = manifest.AddVolume(volumeName);
						ReadEntry(inStream, volumeEntry);
						break;

					case BinaryNodeType.EndNode:
						closed = true;
						break;

					default:
						throw new InvalidDataException(string.Format("Unexpected node type in manifest ({0}).", nodeType));
				}
			} while (!closed);
		}

		/// <summary>
		/// Read child nodes of a container node.
		/// </summary>
		/// <param name="inStream">Stream to read from.</param>
		/// <param name="parent">Parent object to populate.</param>
		protected void ProcessChildren(Stream inStream, EntryContainer parent)
		{
			bool closed = false;
			do
			{
				// make sure there is something to load next
				BinaryNodeType nodeType = ReadNodeType(inStream);

				switch (nodeType)
				{
					// Each child is a type byte, then its name, then its fields; a directory
					// recurses through ReadEntry, so nesting depth follows the data.
					case BinaryNodeType.Directory:
						string dirName = ReadName(inStream);
						DirectoryEntry dirEntry = parent.AddDirectoryEntry(dirName);
						ReadEntry(inStream, dirEntry);
						break;

					case BinaryNodeType.File:
						string fileName = ReadName(inStream);
						FileEntry fileEntry = parent.AddFileEntry(fileName);
						// Files are leaves and have no EndNode of their own, unlike directories
						// and volumes.
						ReadFileEntry(inStream, fileEntry);
						break;

					case BinaryNodeType.EndNode:
						closed = true;
						break;

					default:
						throw new InvalidDataException(string.Format("Unexpected node type in manifest ({0}).", nodeType));
				}
			} while (!closed);
		}

		/// <summary>
		/// Reads the given entry tree from an input stream.
		/// </summary>
		/// <param name="inStream">Stream to read from.</param>
		/// <param name="entry">The entry to start the reading context from.</param>
		public void ReadEntry(Stream inStream, EntryContainer entry)
		{
			// read entry attributes
			ReadCommonFields(inStream, entry);

			// now read all children
			ProcessChildren(inStream, entry);
		}

		/// <summary>
		/// Read the given <see cref="FileEntry"/> from the input stream.
		/// </summary>
		/// <param name="inStream">Binary manifest stream.</param>
		/// <param name="entry">The entry to be filled-in.</param>
		public void ReadFileEntry(Stream inStream, FileEntry entry)
		{
			// Common fields come first and the 24 file-specific bytes after them, so the order of
			// these reads follows the stored layout.
			ReadCommonFields(inStream, entry);

			// now read the file-specific attributes
			byte[] fileDataBuf = new byte[24];
			inStream.Read(fileDataBuf, 0, 24);
			entry.DataSignature = ReadSignature(fileDataBuf, 0);
			// Bytes 0 to 15 hold the data signature and bytes 16 to 23 the size.
			entry.Size = DataUtils.ReadQword(fileDataBuf, 16);
		}
	}
}
