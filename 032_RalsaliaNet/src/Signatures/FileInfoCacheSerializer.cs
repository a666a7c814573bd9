/*
 * Saves and loads one cache file per file system id, named "<id>.FileInfo.cache". The file holds a
 * 64-byte header with id word, version word, entry count dword at 4 and context id qword at 8,
 * with remaining bytes zero. Then comes one record per entry: path signature, data signature and
 * meta signature, which the reader takes as 16 bytes each, followed by 16 bytes of size and flags.
 * Loading checks header id, version, context id and each record's IsValid flag, and throws
 * InvalidDataException on a mismatch or a short record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
	public class FileInfoCacheSerializer : IFileInfoCacheSerializer
	{
		/// <summary>
		/// Flags are stored per record as a qword. IsValid is set on every write, so a record whose
		/// tail is all zero is rejected on read.
		/// </summary>
		[Flags]
		private enum ExistanceFlags
		{
			None = 0x0,
			HasData = 0x1,
			HasMeta = 0x2,
			HasSize = 0x4,
			IsValid = 0x8
		}

		public const int HeaderLen = 64;
		public const ushort InfoCacheHeaderId = 0x4649;

		public const ushort Version = 0x0100;

		#region IFileInfoCacheSerializer Members
		public void Serialize(IFileCreator fs, FileSystemId context,
		                      Dictionary<Signature, FileInfoCache.CachedData> cache)
		{
			FileProperties fp = new FileProperties
			                                       {
			                                       	path = GetSerializedCachePath(context),
			                                       	type = FileType.PlainData
			                                       };

			// Trunc replaces any earlier file for this context.
			using (IFileStream file = fs.CreateFile(fp, FileStreamFlags.Trunc))
			{
				// write header
				WriteHeader(file, cache.Count, context);

				// write entries
				foreach (KeyValuePair<Signature, FileInfoCache.CachedData> entry in cache)
					WriteEntry(file, entry);
			}
		}

		private static void WriteHeader(IFileStream stream, int count, FileSystemId context)
		{
			byte[] header = new byte[HeaderLen];

			DataUtils.WriteWord(InfoCacheHeaderId, header, 0);
			DataUtils.WriteWord(Version, header, 2);
			// The count must equal the records written; the caller holds the map's lock during
			// serialization.
			DataUtils.WriteDword(count, header, 4);
			DataUtils.WriteQword(context.Id, header, 8);

			FileStreamHelper.Write(stream, header);
		}

		private static void WriteEntry(IFileStream stream, KeyValuePair<Signature, FileInfoCache.CachedData> entry)
		{
			ExistanceFlags flags = ExistanceFlags.IsValid;

			if (!entry.Value.DataSignature.IsNull)
				flags |= ExistanceFlags.HasData;
			if (!entry.Value.MetaSignature.IsNull)
				flags |= ExistanceFlags.HasMeta;
			if (entry.Value.Size != null)
				flags |= ExistanceFlags.HasSize;

			FileStreamHelper.Write(stream, entry.Key.Bytes);
			// Null signatures are still written to keep records fixed-size; the flags tell the
			// reader to ignore them.
			FileStreamHelper.Write(stream, entry.Value.DataSignature.Bytes);
			FileStreamHelper.Write(stream, entry.Value.MetaSignature.Bytes);

			// -1 stands for no size in the file, but the reader relies on HasSize, not on -1.
			long size = (entry.Value.Size != null) ? entry.Value.Size.Value : -1;
			byte[] temp = new byte[16];

			DataUtils.WriteQword(size, temp, 0);
			DataUtils.WriteQword((long) flags, temp, 8);

			FileStreamHelper.Write(stream, temp);
		}

		public Dictionary<Signature, FileInfoCache.CachedData> Deserialize(IFileOpener fs, FileSystemId context)
		{
			FileProperties fp = new FileProperties
			                    	{
			                    		path = GetSerializedCachePath(context),
										type = FileType.PlainData,
			                    	};
			using (IFileStream file = fs.OpenFileRead(fp))
			{
				// A null stream is taken as no saved cache, and the caller then keeps its current
				// map.
				if (file == null)
					return null;

				// read header
				int entries = ReadHeader(file, context);
				Dictionary<Signature, FileInfoCache.CachedData> cache = new Dictionary<Signature, FileInfoCache.CachedData>();
								
				// read entries
				for (int i = 0; i < entries; i++)
				{
					KeyValuePair<Signature, FileInfoCache.CachedData> entry = ReadEntry(file);
					// Dictionary.Add throws on a duplicate path signature in the file.
					cache.Add(entry.Key, entry.Value);
				}

				return cache;
			}
		}

		private static int ReadHeader(IFileStream stream, FileSystemId context)
		{
			byte[] header = new byte[HeaderLen];
			stream.Read(header, 0, HeaderLen);

			if (DataUtils.ReadWord(header, 0) != InfoCacheHeaderId)
				throw new InvalidDataException("FileInfoCacheFile does not seem to be a FileInfoCache");
			if (DataUtils.ReadWord(header, 2) != Version)
				throw new InvalidDataException(String.Format("FileInfoCacheFile is incorrect version. Expected: 0x{0:x4} Actual: 0x{1:x4}",
				                                             Version, DataUtils.ReadWord(header, 2)));

			long cacheContextId = DataUtils.ReadQword(header, 8);
			if (cacheContextId != context.Id)
				throw new InvalidDataException(String.Format("FileInfoCacheFile is not for expected FileSystemId. Expected: {0} Actual: {1}",
				                                             context.Id, cacheContextId));

			// The count is returned only after id, version and context id have all matched.
			return DataUtils.ReadDword(header, 4);
		}

		private static KeyValuePair<Signature, FileInfoCache.CachedData> ReadEntry(IFileStream stream)
		{
			byte[] temp = new byte[16];
			if (stream.Read(temp, 0, 16) != 16)
				throw new InvalidDataException("FileInfoCacheFile was cut in middle");
			Signature pathSig = new Signature(temp);

			if (stream.Read(temp, 0, 16) != 16)
				throw new InvalidDataException("FileInfoCacheFile was cut in middle");
			Signature dataSig = new Signature(temp);

			if (stream.Read(temp, 0, 16) != 16)
				throw new InvalidDataException("FileInfoCacheFile was cut in middle");
			Signature metaSig = new Signature(temp);

			if (stream.Read(temp, 0, 16) != 16)
				throw new InvalidDataException("FileInfoCacheFile was cut in middle");
			long size = DataUtils.ReadQword(temp, 0);
			// The flags qword is cast back to the enum, so unknown bits are kept but ignored.
			ExistanceFlags flags = (ExistanceFlags)DataUtils.ReadQword(temp, 8);
			if ((flags & ExistanceFlags.IsValid) == 0)
				throw new InvalidDataException("FileInfoCacheFile seems to be corrupted");

			FileInfoCache.CachedData entry = new FileInfoCache.CachedData
			                                        {
			                                        	DataSignature = ((flags & ExistanceFlags.HasData) != 0) ? dataSig : Signature.NullSignature,
			                                        	MetaSignature = ((flags & ExistanceFlags.HasMeta) != 0) ? metaSig : Signature.NullSignature,
			                                        	Size = ((flags & ExistanceFlags.HasSize) == 0) ? null : (long?)size,
			                                        };

			return new KeyValuePair<Signature, FileInfoCache.CachedData>(pathSig, entry);
		}

		#endregion

		public string GetSerializedCachePath(FileSystemId context)
		{
			// Same name for save and load, so files for different ids never collide.
			return context.Id + ".FileInfo.cache";
		}
	}
}
