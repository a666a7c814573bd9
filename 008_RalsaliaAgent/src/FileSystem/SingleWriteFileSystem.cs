/*
 * Wraps another file creator so that each path, compared case-insensitively, is written at most
 * once. The first CreateFile for a path goes to the inner creator, and later ones get a
 * NullFileStream for that path. Copies to an already-used destination throw
 * FileAlreadyCreatedException. Every call that fails rethrows the original exception with the
 * paths, flags or access added to its Data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Dedup;
using Ralsalia.Net.FileSystem;

namespace Ralsalia.Agent.FileSystem
{
	public class SingleWriteFileSystem : IFileCreator
	{
		private readonly IFileCreator innerCreator;
		/// <summary>
		/// Every check of this set, and every inner create, copy or open that depends on it, runs
		/// inside a lock on the set, so those inner calls are serialized.
		/// </summary>
		private readonly HashSet<string> createdPaths = new HashSet<string>(BasicStringUtils.IgnoreCaseComparer);

		public FileSystemId Id
		{
			get
			{
				return innerCreator.Id;
			}
		}

		public SingleWriteFileSystem(IFileCreator innerCreator)
		{
			this.innerCreator = innerCreator;
		}

		public IFileStream CreateFile(FileProperties properties)
		{
			string path = properties.path;
			lock (createdPaths)
			{
				if (createdPaths.Contains(path))
				{
					// A second create of the same path, even with different letter case, returns a
					// stream backed by NullFileStream instead of opening the file again.
					return new NullFileStream(path);
				}
				// The path is claimed before the inner call, so it stays claimed even if that call
				// throws. A later create of it returns a NullFileStream.
				createdPaths.Add(path);
				try
				{
					return innerCreator.CreateFile(properties);
				}
				catch (Exception ex)
				{
					ex.Data["path"] = path;
					throw;
				}
			}
		}

		public IFileStream CreateFile(FileProperties properties, FileStreamFlags flags)
		{
			string path = properties.path;
			lock (createdPaths)
			{
				if (createdPaths.Contains(path))
				{
					return new NullFileStream(path);
				}
				createdPaths.Add(path);
				try
				{
					return innerCreator.CreateFile(properties, flags);
				}
				catch (Exception ex)
				{
					ex.Data["path"] = path;
					ex.Data["flags"] = flags;
					throw;
				}
			}
		}

		public void CreateDirectory(FileProperties properties)
		{
			try
			{
				innerCreator.CreateDirectory(properties);
			}
			catch (Exception ex)
			{
				ex.Data["path"] = properties.path;
				throw;
			}
		}

		public void CopyFile(FileProperties properties, string dstPath)
		{
			lock (createdPaths)
			{
				if (createdPaths.Contains(dstPath))
				{
					// A copy treats an already-claimed destination as an error, unlike CreateFile.
					throw new FileAlreadyCreatedException(dstPath);
				}
				createdPaths.Add(dstPath);
				try
				{
					innerCreator.CopyFile(properties, dstPath);
				}
				catch (Exception ex)
				{
					ex.Data["srcPath"] = properties.path;
					ex.Data["dstPath"] = dstPath;
					throw;
				}
			}
		}

		public void CopyMetaData(FileProperties srcProperties, string dstPath)
		{
			try
			{
				innerCreator.CopyMetaData(srcProperties, dstPath);
			}
			catch (Exception ex)
			{
				ex.Data["srcPath"] = srcProperties.path;
				ex.Data["dstPath"] = dstPath;
				throw;
			}
		}

		public void SetMetadata(FileProperties properties, MetaData metaData)
		{
			try
			{
				innerCreator.SetMetadata(properties, metaData);
			}
			catch (Exception ex)
			{
				ex.Data["path"] = properties.path;
				throw;
			}
		}

		public IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
		{
			string path = properties.path;
			lock (createdPaths)
			{
				if (createdPaths.Contains(path))
				{
					// A path this wrapper has already created or opened for writing is reported as
					// not existing.
					return null;
				}
				IFileStream fileStream;
				try
				{
					fileStream = innerCreator.OpenExistingFile(properties, access);
				}
				catch (Exception ex)
				{
					ex.Data["path"] = path;
					ex.Data["access"] = access;
					throw;
				}
				// Only a successful open with write access claims the path. Read-only opens leave
				// it free for a later CreateFile.
				if (fileStream != null && access != System.IO.FileAccess.Read)
				{
					createdPaths.Add(path);
				}
				return fileStream;
			}
		}
	}
}
