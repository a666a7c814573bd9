/*
 * Caches, per file system id, each file's data signature, meta signature and size in a memory map
 * keyed by the signature of the path, and computes missing values on demand. When block diff
 * applies, a large file is read once in ioBlockSize pieces that feed the whole-file signature, a
 * ".chunks" encoder and, for large enough files, a ".blocks" encoder, all of which write into
 * cacheStorage. Entries left with nothing cached are dropped, and clearing data also deletes those
 * side files. memoryCache is also the lock object, and a serializer can save or replace the map
 * for one id.
 */
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Net.Signatures
{
	public class FileInfoCache : IFileInfoCache
	{
		/// <summary>
		/// One entry per path. A null signature or a null Size means that value is not cached.
		/// </summary>
		public class CachedData
		{
			public Signature DataSignature { get; set; }
			public Signature MetaSignature { get; set; }
			public long? Size { get; set; }

			public CachedData()
			{
				DataSignature = default(Signature);
				MetaSignature = default(Signature);
				Size = null;
			}

			/// <summary>
			/// True when nothing is cached; PurgeEmptyEntry uses this to remove the entry from its
			/// map.
			/// </summary>
			public bool IsEmpty()
			{
				return DataSignature.IsNull && MetaSignature.IsNull && !Size.HasValue;
			}
		}

		public const int HeaderLen = 1;
		public const byte ValidSignature = 1;
		public const byte InvalidSignature = 0;

		private static readonly ILogger logger = LogFactory.GetLogger(typeof (FileInfoCache));

		private readonly int ioBlockSize;
		private readonly IReadWriteStreamDepository cacheStorage;
		/// <summary>
		/// Outer key is the file system id, inner key is GetPathSignature(path), so path strings
		/// themselves are not stored.
		/// </summary>
		private readonly IDictionary<FileSystemId, Dictionary<Signature, CachedData>> memoryCache;
		private readonly INetEnvironment netEnvironment;

		public FileInfoCache(IReadWriteStreamDepository cacheStorage, INetEnvironment netEnvironment)
		{
			ioBlockSize = ConfigEnvironment.GetConfigNumericInt("ioBlockSize", 65536);
			this.cacheStorage = cacheStorage;
			memoryCache = new Dictionary<FileSystemId, Dictionary<Signature, CachedData>>();
			// Deletes every storage directory at construction, so side files from earlier runs do
			// not survive.
			ResetCache();
			this.netEnvironment = netEnvironment;
		}

		#region IFileInfoCache Members
		/// <summary>
		/// Enables block diff, so large files also get side files. A cached signature without a
		/// size is accepted here, since requireSize is false.
		/// </summary>
		public Signature CalculateDataSignature(IFileOpener fileOpener, string path)
		{
			IOptimizationOptions options = new OptimizationOptions {EnableBlockDiff = true};
			FileDataInfo fileDataInfo = GetFileDataInfo(fileOpener, path, options, false);
			return fileDataInfo.DataSignature;
		}

		/// <summary>
		/// Requires a cached size, so an entry holding only a data signature is recomputed.
		/// </summary>
		public FileDataInfo GetFileDataInfo(IFileOpener fileOpener, string path)
		{
			return GetFileDataInfo(fileOpener, path, new OptimizationOptions(), true);
		}

		public Signature CalculateMetaSignature(IFileOpener fileOpener, string path)
		{
			logger.VerboseFormat("Calculating meta signature for {0} (context: {1})", path, fileOpener.Id);

			// A null result means no entry or a cleared meta signature; either way the metadata is
			// read and cached.
			Signature metaSig = GetCachedMetaSignature(fileOpener.Id, path);
			if (!metaSig.IsNull)
				return metaSig;

			FileProperties fileProperties = new FileProperties
			                                	{
			                                		path = path,
			                                	};
			MetaData metadata = fileOpener.GetMetadata(fileProperties);
			metaSig = FileInfoCacheUtils.CalculateSignature(metadata);
			AddCachedMetaSignature(fileOpener.Id, path, metaSig);
			return metaSig;
		}

		/// <summary>
		/// Stores caller-supplied values without reading the file, overwriting any cached data
		/// signature and size.
		/// </summary>
		public void SetFileDataInfo(FileSystemId context, string path, Signature dataSig, long size)
		{
			FileDataInfo fileDataInfo = new FileDataInfo(dataSig, size);

			logger.VerboseFormat("Adding file data info to cache, context: {0}, file: {1}, signature: {2}, size: {3}", context, path, dataSig, size);
			AddCachedDataInfo(context, path, fileDataInfo);
		}

		public void SetMetaSignature(FileSystemId context, string path, Signature metaSig)
		{
			logger.VerboseFormat("Adding meta-data signature to cache, context: {0}, file: {1}, signature: {2}", context, path, metaSig);
			AddCachedMetaSignature(context, path, metaSig);
		}

		public void ResetCache()
		{
			logger.DebugFormat("Cleaning signature cache");
			// Storage and memory are cleared under one lock, so no lookup sees one cleared without
			// the other.
			lock (memoryCache)
			{
				cacheStorage.DeleteAllDirs();
				memoryCache.Clear();
			}
		}

		public void ResetCache(FileSystemId context)
		{
			logger.DebugFormat("Cleaning signature cache for {0}", context);
			lock (memoryCache)
			{
				// The storage directory for a context is named by context.ToString().
				cacheStorage.DeleteDir(context.ToString());
				memoryCache.Remove(context);
			}
			logger.DebugFormat("Cache was reset for {0}", context);
		}

		/// <summary>
		/// If no entry exists, the method returns before the ".chunks" and ".blocks" files are
		/// deleted.
		/// </summary>
		public void ClearDataEntry(FileSystemId context, string path)
		{
			logger.VerboseFormat("Clearing cached data signature/chunks/blocks for {0}", path);

			lock (memoryCache)
			{
				CachedData cachedData = GetCachedData(context, path);
				if (cachedData == null)
					return;

				cachedData.DataSignature = default(Signature);
				cachedData.Size = null;

				// Drops the entry only if its meta signature is also null.
				PurgeEmptyEntry(cachedData, context, path);
				cacheStorage.DeleteFile(FileInfoCacheUtils.GetStoragePath(context, path, ".chunks"));
				cacheStorage.DeleteFile(FileInfoCacheUtils.GetStoragePath(context, path, ".blocks"));
			}
		}

		public void ClearMetaEntry(FileSystemId context, string path)
		{
			logger.VerboseFormat("Clearing cached meta signature for {0}", path);

			lock (memoryCache)
			{
				CachedData cachedData = GetCachedData(context, path);
				if (cachedData == null)
					return;

				cachedData.MetaSignature = default(Signature);
				PurgeEmptyEntry(cachedData, context, path);
			}
		}

		/// <summary>
		/// Writes nothing when the context has no map. Serializing under the lock keeps the map
		/// from changing mid-write.
		/// </summary>
		public void SaveCacheToFile(IFileInfoCacheSerializer serializer, FileSystemId context, IFileCreator fs)
		{
			Dictionary<Signature, CachedData> cache;
			lock (memoryCache)
			{
				if (!memoryCache.TryGetValue(context, out cache))
					return;

				logger.InfoFormat("Saving FileInfoCache to file for file system id: {0}", context.Id);
				serializer.Serialize(fs, context, memoryCache[context]);
			}
		}

		/// <summary>
		/// A successful load replaces the whole map for the context; a null result keeps the
		/// current one.
		/// </summary>
		public void LoadCacheFromFile(IFileInfoCacheSerializer serializer, FileSystemId context, IFileOpener fs)
		{
			logger.DebugFormat("Attempting to load FileInfoCache from file for file system id: {0}", context.Id);
			try
			{
				var cache = serializer.Deserialize(fs, context);
				if (cache == null)
				{
					logger.DebugFormat("FileInfoCache not found.");
					return;
				}

				lock (memoryCache)
				{
					memoryCache[context] = cache;
				}

				logger.InfoFormat("Loaded FileInfoCache for file system id: {0}", context.Id);
			}
			catch (InvalidDataException e)
			{
				// Data and IO errors are logged and swallowed, leaving memory unchanged; other
				// exceptions propagate.
				logger.Error("Failed loading FileInfoCache.", e);
			}
			catch (IOException e)
			{
				logger.Error("Failed loading FileInfoCache.", e);
			}
		}
		#endregion

		/// <summary>
		/// A cache hit returns without opening the file. Otherwise small files, or any file when
		/// block diff is off, are hashed whole and cached with stream.Length as size, and the rest
		/// go through ChunkByBlocks.
		/// </summary>
		private FileDataInfo GetFileDataInfo(IFileOpener fileOpener, string path, IOptimizationOptions options, bool requireSize)
		{
			logger.VerboseFormat("Getting file data info for {0} (context: {1})", path, fileOpener.Id);
			FileDataInfo dataInfo = GetCachedDataInfo(fileOpener.Id, path, requireSize);
			if (dataInfo != null)
				return dataInfo;

			FileProperties fileProperties = new FileProperties
			                                	{
			                                		path = path,
			                                		type = FileType.PlainData,
			                                	};
			using (IFileStream stream = fileOpener.OpenFileRead(fileProperties))
			{
				long size = stream.Length;
				if (!ShouldChunk(options, size))
				{
					Signature dataSig = FileInfoCacheUtils.CalculateSignature(stream);
					FileDataInfo result = new FileDataInfo(dataSig, size);
					AddCachedDataInfo(fileOpener.Id, path, result);
					return result;
				}

				return ChunkByBlocks(options, fileOpener.Id, path, stream, size);
			}
		}

		/// <summary>
		/// Callers hold the lock. The context's inner map is kept even when it becomes empty.
		/// </summary>
		private void PurgeEmptyEntry(CachedData cachedData, FileSystemId context, string path)
		{
			if (!cachedData.IsEmpty())
				return;

			Dictionary<Signature, CachedData> pathToSigMap;

			if (memoryCache.TryGetValue(context, out pathToSigMap))
				pathToSigMap.Remove(FileInfoCacheUtils.GetPathSignature(path));
		}

		/// <summary>
		/// Returns null when no data signature is cached, or when a size is required but missing.
		/// Otherwise a missing size is reported as 0.
		/// </summary>
		private FileDataInfo GetCachedDataInfo(FileSystemId context, string path, bool requireSize)
		{
			CachedData cachedData = GetCachedData(context, path);
			if (cachedData == null)
				return null;

			Signature dataSignature = cachedData.DataSignature;
			if (dataSignature.IsNull)
				return null;

			if (requireSize && (cachedData.Size == null))
				return null;

			logger.VerboseFormat("Found cached entry for {0}, cached data signature: {1}, cached size: {2}", path, cachedData.DataSignature,
			                     cachedData.Size);

			return new FileDataInfo(cachedData.DataSignature, cachedData.Size.HasValue ? cachedData.Size.Value : 0);
		}

		private Signature GetCachedMetaSignature(FileSystemId context, string path)
		{
			CachedData cachedData = GetCachedData(context, path);
			if (cachedData == null)
				return default(Signature);

			logger.VerboseFormat("Found cached entry for {0}, cached meta signature: {1}", path, cachedData.MetaSignature);
			return cachedData.MetaSignature;
		}

		/// <summary>
		/// Monitor locks are reentrant, so callers already holding memoryCache can call this.
		/// </summary>
		private CachedData GetCachedData(FileSystemId context, string path)
		{
			lock (memoryCache)
			{
				Dictionary<Signature, CachedData> pathToSigMap;

				if (!memoryCache.TryGetValue(context, out pathToSigMap))
					return null;

				CachedData cachedData;
				if (!pathToSigMap.TryGetValue(FileInfoCacheUtils.GetPathSignature(path), out cachedData))
					return null;

				return cachedData;
			}
		}

		private static bool ShouldChunk(IOptimizationOptions options, long size)
		{
			// The bound is inclusive: a size equal to MinSizeToChunk is chunked.
			return options.EnableBlockDiff && (size >= options.MinSizeToChunk);
		}

		private static bool ShouldBlock(IOptimizationOptions options, long size)
		{
			return size >= options.MinDiffFileSize;
		}

		/// <summary>
		/// Single pass over the stream. Size is the count of bytes actually read, not streamLength.
		/// The using blocks dispose both encoders even on exceptions, but CompleteStream runs only
		/// when reading finishes normally.
		/// </summary>
		private FileDataInfo ChunkByBlocks(IOptimizationOptions options, FileSystemId context, string path, IFileStream stream, long streamLength)
		{
			logger.VerboseFormat("Processing large data file by blocks, context: {0}, path: {1}, size: {2}", context, path, streamLength);
			byte[] block = new byte[ioBlockSize];

			SignatureCalc sigCalc = new SignatureCalc();
			long streamSize = 0;
			var chunkEncoder = new SignatureCacheDataToChunkEncoder(cacheStorage, FileInfoCacheUtils.GetStoragePath(context, path, ".chunks"),
			                                                        netEnvironment.CreateStatefulChunkSplitter());
			// C# using accepts a null resource and skips disposing it, so a missing block encoder
			// is fine here.
			using (chunkEncoder)
			using (var blockEncoder = CreateBlockEncoder(options, stream, FileInfoCacheUtils.GetStoragePath(context, path, ".blocks")))
			{
				int count;
				while ((count = stream.Read(block, 0, block.Length)) > 0)
				{
					streamSize += count;
					sigCalc.ProcessBlock(block, 0, count);
					chunkEncoder.ProcessBlock(block, count);
					ProcessBlock(blockEncoder, block, count);
				}
				chunkEncoder.CompleteStream();
				CompleteStream(blockEncoder);
			}
			// The signature is finished after the encoders are disposed and is cached together
			// with the counted size.
			Signature dataSig = sigCalc.FinishCalculation();

			FileDataInfo result = new FileDataInfo(dataSig, streamSize);
			AddCachedDataInfo(context, path, result);
			return result;
		}

		private SignatureCacheDataToBlockEncoder CreateBlockEncoder(IOptimizationOptions options, IFileStream stream, string storagePath)
		{
			// Returns null below MinDiffFileSize, so no ".blocks" file is produced; the helpers
			// below skip a null encoder.
			if (!ShouldBlock(options, stream.Length))
				return null;

			return new SignatureCacheDataToBlockEncoder(cacheStorage, storagePath, netEnvironment);
		}

		private static void CompleteStream(SignatureCacheDataToBlockEncoder blockEncoder)
		{
			if (blockEncoder != null)
				blockEncoder.CompleteStream();
		}

		private static void ProcessBlock(SignatureCacheDataToBlockEncoder blockEncoder, byte[] block, int size)
		{
			if (blockEncoder != null)
				blockEncoder.ProcessBlock(block, size);
		}

		/// <summary>
		/// Creates the entry if needed and overwrites both data signature and size.
		/// </summary>
		private void AddCachedDataInfo(FileSystemId context, string path, FileDataInfo fileDataInfo)
		{
			CachedData cachedData = CreateCachedData(context, path);
			cachedData.DataSignature = fileDataInfo.DataSignature;
			cachedData.Size = fileDataInfo.Size;
		}

		private void AddCachedMetaSignature(FileSystemId context, string path, Signature signature)
		{
			CachedData cachedData = CreateCachedData(context, path);
			cachedData.MetaSignature = signature;
		}

		/// <summary>
		/// Get-or-create under the lock, adding the context's inner map on first use. The returned
		/// entry is modified by callers outside the lock.
		/// </summary>
		private CachedData CreateCachedData(FileSystemId context, string path)
		{
			lock (memoryCache)
			{
				Dictionary<Signature, CachedData> sigPerNameMap;
				if (!memoryCache.TryGetValue(context, out sigPerNameMap))
				{
					sigPerNameMap = new Dictionary<Signature, CachedData>();
					memoryCache[context] = sigPerNameMap;
				}

				Signature pathSignature = FileInfoCacheUtils.GetPathSignature(path);
				CachedData cachedData;
				if (!sigPerNameMap.TryGetValue(pathSignature, out cachedData))
				{
					cachedData = new CachedData();
					sigPerNameMap[pathSignature] = cachedData;
				}
				return cachedData;
			}
		}
	}
}
