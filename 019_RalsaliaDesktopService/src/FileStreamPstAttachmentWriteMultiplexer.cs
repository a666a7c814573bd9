/*
 * Write-only stream that repeats each write, seek, flush and close on one stream per PstPartInfo.
 * Each of those streams is a FileFragmentsStream over the main .pst file, opened read-write
 * through the skeleton file creator. When the manifest path is a part path rather than a .pst,
 * each stream is wrapped in EncodedPstFileStream. Length and Signature come from the first part
 * info and Position from the first stream. Reads throw NotSupportedException.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using static Ralsalia.Desktop.Common.Win32Defs;
using System.Collections.Generic;
using System;
using System.IO;
using System.Security.AccessControl;

namespace Ralsalia.Desktop.Service
{
	public class FileStreamPstAttachmentWriteMultiplexer : IFileStream
	{
		/// <summary>
		/// Holds one stream per part info, in list order.
		/// </summary>
		List<IFileStream> fileFragmentsStreams;
		
		string GetMainPstPath(string path)
		{
			if (IsMainPstPath(path))
			{
				return path;
			}

			// Example: "a.pst.MiragePstPart.2" gives "a.pst"; a path with neither the .pst ending
			// nor the suffix makes Substring throw.
			var indexOfPartSuffix = path.IndexOf(".MiragePstPart.", StringComparison.Ordinal);
			return path.Substring(0, indexOfPartSuffix);
		}

		bool IsMainPstPath(string path)
		{
			return path.EndsWith(".pst", StringComparison.OrdinalIgnoreCase);
		}

		public FileStreamPstAttachmentWriteMultiplexer(List<PstPartInfo> pstPartInfos, ISkeletonFileCreator creator, string manifestPath)
		{
			Path = manifestPath;
			// Reads pstPartInfos[0], so an empty list throws here.
			Length = pstPartInfos[0].Size;
			Signature = new Signature(pstPartInfos[0].DataSignature);
			fileFragmentsStreams = new List<IFileStream>();
			foreach (var partInfo in pstPartInfos)
			{
				// Each part opens its own handle on the main file and lays the same bytes out over
				// its own fragments.
				IFileStream stream = OpenFileFragmentsStream(creator, manifestPath, partInfo);
				// Depends only on manifestPath, so every stream in the list is either wrapped or
				// left plain.
				if (!IsMainPstPath(manifestPath))
				{
					stream = new EncodedPstFileStream(stream);
				}
				fileFragmentsStreams.Add(stream);
			}
		}

		private FileFragmentsStream OpenFileFragmentsStream(ISkeletonFileCreator creator, string manifestPath, PstPartInfo partInfo)
		{
			string mainFilePath = GetMainPstPath(manifestPath);
			var mainFileStream = creator.OpenExistingFile(new FileProperties { path = mainFilePath }, FileAccess.ReadWrite);
				
			return new FileFragmentsStream(mainFileStream, partInfo.FileFragments, partInfo.Size);
		}

		public void Dispose()
		{
			// Both the plain fragment streams and the encoded wrappers that are added for
			// part paths are disposed.
			foreach (IDisposable stream in fileFragmentsStreams)
			{
				stream.Dispose();
			}
		}
		
		public void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie)
		{
			throw new NotSupportedException("Can't read from write multiplexer");
		}

		public void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie)
		{
			Write(buffer, offset, count);
			onWriteComplete(this, IoStatus.Success, buffer, count, cookie);
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			// Every stream receives the same buffer, offset and count. With two parts, a 100-byte
			// write puts 100 bytes into each part's fragment layout.
			foreach (IFileStream stream in fileFragmentsStreams)
			{
				stream.Write(buffer, offset, count);
			}
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException("Can't read from write multiplexer");
		}

		public void Seek(long offset)
		{
			// Each fragment stream checks the offset against its own Length and throws when the
			// offset exceeds it.
			foreach (IFileStream stream in fileFragmentsStreams)
			{
				stream.Seek(offset);
			}
		}

		public void Lock(long offset, long len)
		{
			throw new NotSupportedException("Not supporting lock for write multiplexer yet");
		}

		public void Unlock(long offset, long len)
		{
			throw new NotSupportedException("Not supporting unlock for write multiplexer yet");
		}

		public void Flush()
		{
			foreach (IFileStream stream in fileFragmentsStreams)
			{
				stream.Flush();
			}
		}

		public void Close()
		{
			foreach (IFileStream stream in fileFragmentsStreams)
			{
				stream.Close();
			}
		}

		public string Path { get; private set; }
		public long Length { get; private set; }

		public long Position 
		{
			// Taken from the first stream only.
			get { return fileFragmentsStreams[0].Position; }
		}

		public void SetMetadata(MetaData metaData)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Accepted and ignored; Length stays at the first part's size.
		/// </summary>
		public void SetLength(long length)
		{
		}

		public void SetHints(FileStreamFlags flags)
		{
		}

		public FileStreamFlags GetHints()
		{
			return FileStreamFlags.None;
		}

		public Signature Signature { get; private set; }

		public void SetSignature(Ralsalia.Common.Signatures.Signature sig)
		{
			throw new NotSupportedException();
		}

		public void Close(Action<IoStatus> onCloseStreamComplete)
		{
			throw new NotImplementedException();
		}
	}
}
