/*
 * Acts as a file creator that stores nothing: every created file is a NullFileStream for the
 * requested path, directory, copy and metadata calls do nothing, and Id is Undefined.
 */
using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Net.FileSystem;

namespace Ralsalia.Agent.FileSystem
{
	public class NullFileCreator : IFileCreator
	{
		public FileSystemId Id
		{
			get
			{
				return FileSystemId.Undefined;
			}
		}

		public IFileStream CreateFile(FileProperties properties)
		{
			return new NullFileStream(properties.path);
		}

		public IFileStream CreateFile(FileProperties properties, FileStreamFlags flags)
		{
			return new NullFileStream(properties.path);
		}

		public void CreateDirectory(FileProperties properties)
		{
		}

		public void CopyFile(FileProperties properties, string dstPath)
		{
		}

		public void CopyMetaData(FileProperties srcProperties, string dstPath)
		{
		}

		public void SetMetadata(FileProperties properties, MetaData metaData)
		{
		}

		public IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
		{
			// Opening an existing file always returns null, so callers see every file as absent.
			return null;
		}
	}
}
