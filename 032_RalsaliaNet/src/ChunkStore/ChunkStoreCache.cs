/*
 * Caches content-addressed chunks on disk, grouping them by the leading bits of their signature so
 * that each group lives in one container file inside a layered directory tree. Reads check a
 * negative table first, then whether the container file exists, then the container's index. Writes
 * reserve space first, which may evict the least-used group, and then add the block to the group's
 * container under that group's lock. A persisted 8-byte counter tracks the bytes flushed to disk,
 * while LRU bookkeeping tracks each group's size and hits. The negative table is filled lazily on
 * the first operation, and Close disables further operations before flushing every container.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Net.FingerPrint;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Implements <c>IChunkStoreCache</c> using a rank-based cache
    /// </summary>
    public class ChunkStoreCache : IChunkStoreCache
    {
        /// <summary>
        /// With the defaults of 2 layers of 1 character, rankGroupBits = 2 * 1 * 4 = 8, which gives
        /// 256 groups.
        /// </summary>
        public const int DefaultNumLayers = 2;
        public const int DefaultLayerChars = 1;
        /// <summary>
        /// Bounds for CalculateBestHeaderSize: computed sizes are clamped between these values, and
        /// values in between are rounded up to a multiple of DefaultHeaderSize.
        /// </summary>
        public const int DefaultHeaderSize = 32 * 1024; // 32k
        public const int MaxHeaderSize = 32 * 1024 * 128; // 4MB
        /// <summary>
        /// An expected average block size and a safety multiplier, used only to estimate how many
        /// index entries a container header must hold.
        /// </summary>
        public const int ProjectedBlockSize = 8 * 1024; // 8k
        public const int BlockSizeVariationFactor = 4;
        /// <summary>
        /// Bits contributed by one path character of the group directory layout.
        /// </summary>
        public const int BitsInChar = 4;

        /// <summary>
        /// Disk-only file holding the persisted flushed size as a single 8-byte value at offset 0.
        /// </summary>
        public const string CacheSizeFile = "cache.Size";

        private readonly IFileSystem fileSystem;
        /// <summary>
        /// Kept open for the cache's lifetime so every size change can be rewritten in place. It is
        /// closed in Close.
        /// </summary>
        private readonly IFileStream cacheSizeStream;

        /// <summary>
        /// A signature is set here for every stored block and cleared when its group is removed. A
        /// failed test lets ContainsBlock answer false without touching disk.
        /// </summary>
        private readonly INegativeTable negativeTable;
        private readonly LruGroups lruGroups;
        /// <summary>
        /// Per-group locks serialize access to one container. The global lock is only tried, never
        /// waited on, before evicting.
        /// </summary>
        private readonly ILockTable lockTable;
        /// <summary>
        /// Holds loaded containers by group id. DisposeEntry drops one, so the next access to that
        /// group reloads it from disk.
        /// </summary>
        private readonly IChunkStoreCacheResourcePool<ChunkStoreCacheContainer> containerPool;

        private readonly int numLayers;
        private readonly int layerChars;
        private readonly int rankGroupBits;
        /// <summary>
        /// Header length given to newly created containers only. Existing containers keep the
        /// length stored in their own file.
        /// </summary>
        private readonly int headerSize;

        /// <summary>
        /// padlock guards actualCacheSize and the one-time negative table population.
        /// globalWriteLock is handed to every container for its flushes.
        /// </summary>
        private readonly Object padlock = new Object();
        private readonly Object globalWriteLock = new Object();
        /// <summary>
        /// Bytes flushed into container files, persisted through UpdateCacheSize. Queued data that
        /// has not been flushed is not counted.
        /// </summary>
        private long actualCacheSize;
        private long maxCacheSize;

        /// <summary>
        /// Volatile so that the unlocked checks in AvailabilityCheck see writes made by other
        /// threads.
        /// </summary>
        private volatile bool populatedNegativeTable;
        private volatile bool available;

        private readonly bool calcGroupStat;
        private readonly bool skipSignatureValidation;

        public long MaxSize
        {
            get {
                return maxCacheSize;
            }
            // The setter also runs in the constructor before lruGroups exists, hence the null
            // check. Later changes resize the LRU bookkeeping.
            set
            {
                this.maxCacheSize = value;
                if (this.lruGroups != null)
                {
                    this.lruGroups.UpdateCacheSize(value);
                }
            }
        }

        public long CurrentSize
        {
            get
            {
                // Locked because a 64-bit read is not guaranteed to be atomic, and writers update
                // the value under the same lock.
                lock (padlock)
                {
                    return actualCacheSize;
                }
            }
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ChunkStoreCache));

        private static readonly StatManager<CounterNames> statManager = StatManager<CounterNames>.Instance;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fileSystem">The file system object</param>
        /// <param name="netEnvironment">The appropriate net environment object</param>
        public ChunkStoreCache(IFileSystem fileSystem, INetEnvironment netEnvironment)
            : this(fileSystem, DefaultNumLayers, DefaultLayerChars, netEnvironment)
        {
        }

        /// <param name="fileSystem">The file system object</param>
        /// <param name="numLayers"><c>RankGroup</c> number of layers</param>
        /// <param name="layerChars"><c>RankGroup</c> number of characters in each layer</param>
        /// <param name="netEnvironment">The appropriate net environment object</param>
        public ChunkStoreCache(IFileSystem fileSystem, int numLayers, int layerChars, INetEnvironment netEnvironment)
        {
            // Unlimited unless configured. The setting is in megabytes, so "1024" gives 1024 *
            // 1024 * 1024 = 1073741824 bytes.
            this.MaxSize = Int64.MaxValue;
            if (ConfigEnvironment.HasConfigString("chunkStoreCacheSize"))
            {
                this.MaxSize = long.Parse(ConfigEnvironment.GetConfigString("chunkStoreCacheSize")) * 1024 * 1024;
            }
            this.fileSystem = fileSystem;
            this.numLayers = numLayers;
            this.layerChars = layerChars;
            // Each character of each layer adds BitsInChar (4) bits to the group id.
            rankGroupBits = numLayers * layerChars * 4;
            // Must come after MaxSize, numLayers and layerChars are set, because the header size
            // is derived from all three.
            headerSize = CalculateBestHeaderSize();
            calcGroupStat = ConfigEnvironment.GetConfigBool("chunkCacheCalcGroupStat", false);
            skipSignatureValidation = ConfigEnvironment.GetConfigBool("chunkCacheSkipSignatureValidation", false);

            cacheSizeStream = fileSystem.OpenFile(FileProperties.DiskOnly(CacheSizeFile), 
                System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);

            // Runs before any other access to the stream, so the 8 bytes come from offset 0 of the
            // size file.
            ReadCacheSize();

            // The table starts empty here and is only filled on first use, in AvailabilityCheck.
            negativeTable = netEnvironment.CreateNegativeTable();
            lruGroups = netEnvironment.CreateLruGroups(rankGroupBits, MaxSize);
            containerPool = netEnvironment.CreateChunkStoreCacheStreamPool(rankGroupBits);
            lockTable = netEnvironment.CreateLockTable(rankGroupBits);

            populatedNegativeTable = false;
            available = true;

            logger.DebugFormat("Initializing ChunkStoreCache with size {0}MB (layers={1}, layer_chars={2}, header={3}KB)", 
                MaxSize / 1024 / 1024, numLayers, layerChars, headerSize / 1024);
        }

        public IoStatus Store(Signature signature, byte[] data)
        {
            return StoreChunk(signature, data, 0, data.Length);
        }

        /// <summary>
        /// Wraps the asynchronous store path and blocks the caller until the completion callback
        /// reports a status.
        /// </summary>
        public IoStatus BlockingStore(ChunkInfo chunk, IFileStream stream)
        {
            Synchronizer<IoStatus> synch = new Synchronizer<IoStatus>();
            StoreFromStream(chunk, stream, synch.NotifyComplete);
            return synch.BlockUntilNotifyComplete();
        }

        public byte[] GetBlockData(Signature signature)
        {
            // The group id is computed before the try so that the catch block can drop the pooled
            // container for that group.
            int groupId = GetGroup(signature);
            ChunkStoreCacheContainer container;
            try
            {
                AvailabilityCheck();

                using (var l = lockTable.TakeGroupLock(groupId))
                {
                    container = GetContainerObject(groupId);
                    // A null container means there is no usable container file, so the method
                    // falls through to a null result.
                    if (container != null)
                    {
                        statManager.Increment(CounterNames.ChunkStoreCacheReads);
                        byte[] data = container.ExtractBlock(signature);

                        // Check data - now we compare the whole buffer with the hash
                        // We might think of a more complicated, time/memory efficient way to check
                        // For now we assume the cache is very reliable, if this is not the case in the future,
                        // we can always change this algorithm to some check-sum-based-comparison
                        if (data != null && !MatchSignatures(signature, data))
                        {
                            logger.DebugFormat("Data inconsistency found for signature {0} (group: {1}), removing group",
                                               signature, groupId);
                            // The whole group is removed, not just the bad block, and the caller
                            // sees a miss.
                            RemoveGroup(groupId);
                            return null;
                        }

                        return data;
                    }
                }
            }
            catch (CacheNotAvailableException)
            {
                return null;
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                logger.Warn(
                    String.Format("Exception while extracting block from container - signature: {0}, container: {1}",
                    signature, GetContainerPath(signature)), e);
                // Dropping the pooled container forces a fresh load from disk on the next access
                // to this group.
                containerPool.DisposeEntry(groupId);
            }

            return null;
        }

        public bool ContainsBlock(Signature signature)
        {
            return ContainsBlock(signature, null);
        }

        private void StoreFromStream(ChunkInfo chunk, IFileStream stream, StoreComplete callback)
        {
            // Passing the chunk length makes a block with the same signature but a different
            // length count as absent, so it is read and stored again.
            if (!ContainsBlock(chunk.Hash, chunk.Length)) {
                stream.Seek(chunk.Offset);
                // Reads exactly chunk.Length bytes starting at the chunk's offset. The handler
                // stores them once the read completes.
                byte[] buff = ArrayAllocator<byte>.Allocate(chunk.Length);
                ReadAndStoreCompletionHandler handler = new ReadAndStoreCompletionHandler(this, chunk.Hash, callback);
                FileStreamHelper.BeginRead(stream, buff, handler.OnFetchComplete, null);
            } else
            {
                // Marks the chunk as already cached and reports success synchronously, without
                // reading the stream.
                chunk.IsHit = true;
                callback(IoStatus.Success);
            }
        }

        /// <summary>
        /// Checks run from cheapest to most costly: negative table, then container file existence,
        /// then the container index. Only an index hit counts toward the group's LRU hits.
        /// </summary>
        private bool ContainsBlock(Signature signature, int? length)
        {
            int groupId = GetGroup(signature);
            ChunkStoreCacheContainer container;
            bool contains;
            try
            {
                AvailabilityCheck();

                using (var l = lockTable.TakeGroupLock(groupId))
                {
                    // A negative-table miss is final and avoids any disk access.
                    if (!CheckNegativeCache(signature))
                    {
                        return false;
                    }

                    if (!CheckContainerExists(signature))
                    {
                        return false;
                    }

                    container = GetContainerObject(groupId);
                    if (container.HasBlock(signature, length))
                    {
                        lruGroups.Hit(groupId);
                        statManager.Increment(CounterNames.ChuckStoreCacheHits);
                        contains = true;
                    }
                    else
                    {
                        statManager.Increment(CounterNames.LruMissOnFetch);
                        statManager.Increment(CounterNames.ChuckStoreCacheMisses);
                        contains = false;
                    }
                }
            }
            catch (CacheNotAvailableException)
            {
                contains = false;
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                logger.Warn(String.Format("Exception while checking the chunk - signature: {0}", signature), e);
                // On an unexpected error the pooled container is dropped so a later call reloads
                // it, and the block is reported as absent.
                containerPool.DisposeEntry(groupId);
                contains = false;
            }
            return contains;
        }

        /// <summary>
        /// Obtains a formatted report about the groups
        /// </summary>
        /// <returns>The formatted group statistics report string</returns>
        public string GetGroupStatReport()
        {
            // Group sizes are only counted when chunkCacheCalcGroupStat is enabled, so otherwise
            // the report is empty.
            if (!calcGroupStat)
            {
                return string.Empty;
            }
            // minSize stays -1 until a group with a positive size is seen, so it reads -1 when
            // every group is empty.
            long minSize = -1;
            long maxSize = 0;
            long totalSize = 0;
            Int32 nonEmptyCount = 0;
            StringBuilder res = new StringBuilder(2048);
            int groupsCount = 1 << rankGroupBits;
            for (int i = 0; i < groupsCount; i++)
            {
                long groupSize = statManager.GetByContext(CounterNames.ChunkStoreCacheGroupSize, i);
                if (groupSize != 0)
                {
                    nonEmptyCount++;
                }
                if (groupSize > 0)
                {
                    if (minSize == -1)
                    {
                        minSize = groupSize;
                    }
                    minSize = Math.Min(minSize, groupSize);
                }
                maxSize = Math.Max(maxSize, groupSize);
                totalSize += groupSize;
            }

            res.Append("Number of groups: ").Append(StringUtils.FormatNumber(groupsCount)).AppendLine();
            res.Append("Number of non-empty groups: ").Append(StringUtils.FormatNumber(nonEmptyCount)).AppendLine();
            res.Append("Smallest group: ").AppendFormat(StringUtils.FormatNumber(minSize)).Append(" bytes").AppendLine();
            res.Append("Biggest group: ").AppendFormat(StringUtils.FormatNumber(maxSize)).Append(" bytes").AppendLine();
            long avgSize = nonEmptyCount != 0 ? totalSize / nonEmptyCount : 0;
            // Deviation is the spread from smallest to largest as a percentage of the average. For
            // non-empty groups of 100 and 300 bytes, avg = 200 and deviation = (300 - 100) / 200 *
            // 100 = 100%.
            double avgDeviation = avgSize != 0 ? ( (double) (maxSize - minSize)/ avgSize) * 100 : 0;
            res.Append("Average group size (deviation): ").Append(StringUtils.FormatNumber(avgSize)).AppendFormat(" bytes ({0:F2}%)", avgDeviation).AppendLine();

            // The desired size spreads the total over all groups, empty or not. For example, 400
            // bytes over 256 groups gives 400 / 256 = 1 byte by integer division.
            long idealSize = CurrentSize != 0 ? totalSize / groupsCount : 0;
            double idealDeviation = idealSize != 0 ? ((double)(maxSize - minSize) / idealSize) * 100 : 0;
            res.Append("Desired group size (deviation): ").Append(StringUtils.FormatNumber(idealSize)).AppendFormat(" bytes ({0:F2}%)", idealDeviation).AppendLine();

            return res.ToString();
        }

        public void Close()
        {
            // Cleared first so that any operation starting from now on throws
            // CacheNotAvailableException and is reported as a miss or a failure.
            available = false;
            
            logger.DebugFormat("Tear down chunk store cache");

            try
            {
                FlushAllContainers();
                containerPool.TearDown();
            }
            finally
            {
                // The size file is closed even when flushing or tearing down the pool throws.
                cacheSizeStream.Close();
            }
        }

        private void FlushAllContainers()
        {
            long bytesWrittenTotal = 0;
            // Visits every group id and takes each group's lock, so a flush cannot overlap a read
            // or store on that group.
            for (int i = 0; i < ChunkStorePathConverstion.GetTotalGroupNumber(rankGroupBits); ++i)
            {
                using (ILock l = lockTable.TakeGroupLock(i))
                {
                    ChunkStoreCacheContainer container = containerPool.GetEntry(i);
                    if (container != null)
                    {
                        var res = container.Flush();
                        // Only successful flushes count. Their bytes are added in a single
                        // IncreaseSize call after the loop.
                        bytesWrittenTotal += (res.Status == AddBlockResultStatus.Success) ? res.BytesWritten : 0;
                    }
                }
            }

            IncreaseSize(bytesWrittenTotal);
        }

        /// <summary>
        /// Calculates the best header size using the formula in-comments in <c>containerHeaderSize.doc</c>
        /// </summary>
        /// <returns>The header size to declare (only one would be used)</returns>
        private int CalculateBestHeaderSize()
        {
            // Same group count as 1 << rankGroupBits.
            int numGroups = (1 << (numLayers * layerChars * BitsInChar));
            // The estimate assumes 24 bytes per index entry. Example with 256 groups and a MaxSize
            // of 10 GiB (10737418240): 10737418240 / 8192 = 1310720 blocks, then / 256 = 5120 per
            // group, then * 24 * 4 = 491520 bytes.
            long targetHeaderSize = ((MaxSize / ProjectedBlockSize) / numGroups) * 24 * BlockSizeVariationFactor;
            // The default unlimited MaxSize clamps to MaxHeaderSize (4MB). In the middle case the
            // rounding always adds one step: 491520 / 32768 = 15, giving 16 * 32768 = 524288 bytes
            // even though 491520 is already a multiple.
            if (targetHeaderSize <= DefaultHeaderSize)
            {
                return DefaultHeaderSize;
            } else if (targetHeaderSize >= MaxHeaderSize)
            {
                return MaxHeaderSize;
            } else
            {
				// Align this to be DefaultHeaderSize devided in an integer number
                return ((int) (targetHeaderSize / DefaultHeaderSize) + 1) * DefaultHeaderSize;
            }
        }

        /// <summary>
        /// Read-path lookup. It returns the pooled container, loads it from its file, or returns
        /// null when the file is missing or corrupt. Unlike CreateContainerObject, it never creates
        /// a file.
        /// </summary>
        private ChunkStoreCacheContainer GetContainerObject(int groupId)
        {
            ChunkStoreCacheContainer cached = containerPool.GetEntry(groupId);
            if (cached != null)
            {
                return cached;
            }

            IFileStream curStream = OpenStream(groupId);
            // A null stream is taken to mean there is no container file for the group.
            if (curStream == null)
            {
                return null;
            }

            try
            {
                long curSize;
                ChunkStoreCacheContainer container = ChunkStoreCacheContainer.LoadFromExisting(curStream, groupId,
                    out curSize, globalWriteLock, GetUpdateHitCountAction(groupId), GetHitCountQuery(groupId));
                // Registers the loaded data size with the LRU bookkeeping so that eviction takes
                // it into account.
                lruGroups.SizeChanged(groupId, curSize);
                containerPool.AddEntry(groupId, container);
                return container;
            }
            catch (InvalidContainerException e)
            {
                logger.Warn("Tried to fetch from a corrupted container. Deleting from disk.", e);
                curStream.Close();
                // The corrupted file is deleted, so the next store for this group starts a fresh
                // container.
                fileSystem.DeleteFile(new FileProperties { path = GetContainerPath(groupId), type = FileType.PlainData });
                return null;
            }
            catch (Exception)
            {
                // The stream is closed before rethrowing because no container took ownership of
                // it.
                curStream.Close();
                throw;
            }
        }

        /// <summary>
        /// Links the hit count stored in a container header to the LRU groups. This action seeds
        /// the LRU hits when a container loads, and the query below supplies the count that the
        /// container writes into its header on each flush.
        /// </summary>
        private Action<int> GetUpdateHitCountAction(int groupId)
        {
            return hitCount => lruGroups.SetHits(groupId, hitCount);
        }

        private Func<int> GetHitCountQuery(int groupId)
        {
            return () => (lruGroups.GetHits(groupId));
        }

        /// <summary>
        /// Each size change is persisted while padlock is still held, so writes to the size file
        /// happen in the same order as the updates.
        /// </summary>
        private void IncreaseSize(long delta)
        {
            lock (padlock)
            {
                actualCacheSize += delta;
                UpdateCacheSize();
            }
        }

        private void DecreaseSize(long delta)
        {
            lock (padlock)
            {
                actualCacheSize -= delta;
                UpdateCacheSize();
            }
        }

        private bool CheckNegativeCache(Signature signature)
        {
            if (!negativeTable.Test(signature))
            {
                statManager.Increment(CounterNames.BloomMissOnFetch);
                statManager.Increment(CounterNames.ChunkStoreNegativeTableHits);
                return false;
            }

            return true;
        }

        private IFileStream OpenStream(int groupId)
        {
            string path = GetContainerPath(groupId);
            // Opens the existing file exclusively for read/write. FileMode.Open does not create a
            // missing file.
            return fileSystem.OpenFile(new FileProperties { path = path, type = FileType.PlainData }, 
                System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.None, FileStreamFlags.None);
        }
        /// <summary>
        /// Stores the data chunk in the cache, and generates the whole signature from the chunk
        /// </summary>
        /// <param name="signature">The signature of this chunk</param>
        /// <param name="data">The chunk data</param>
        /// <param name="offset">The start offset of the chunk in <c>data</c></param>
        /// <param name="len">The length of the chunk inside <c>data</c></param>
        private IoStatus StoreChunk(Signature signature, byte[] data, int offset, int len)
        {
            try
            {
                AvailabilityCheck();

                // Space is checked, and a group may be evicted, before this group's lock is taken.
                if (!FreeCacheSpace(len))
                {
                    return IoStatus.Failure;
                }

                int groupId = GetGroup(signature);
                using (lockTable.TakeGroupLock(groupId))
                {
                        // Callers in this class pass offset 0 and the full length, so the whole
                        // array is stored.
                        return StoreBlockIntoContainer(signature, data);
                }
            }
            catch (CacheNotAvailableException)
            {
                // We catch and release this exception - will only cause an extra storage request
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                logger.Warn(String.Format("Exception while storing the chunk - signature: {0}, offset: {1}, len: {2}", 
                    signature, offset, len), e);
            }

            return IoStatus.Failure;
        }

        private bool MatchSignatures(Signature signature, byte[] data)
        {
            // When chunkCacheSkipSignatureValidation is set, cached data is returned without
            // rehashing.
            if (skipSignatureValidation)
            {
                return true;
            }

            using (SignatureCalc sig = new SignatureCalc())
            {
                Signature actualSignature = sig.CalculateSignature(data);

                if (!actualSignature.Equals(signature))
                {
                	logger.ErrorFormat("Signature-data mismatch when fetching block from cache - expected: {0}, actual: {1}, block size: {2}",
                		signature, actualSignature, data.Length);
                	return false;
                }
                        
                return true;
            }
            
        }

        /// <summary>
        /// Frees cache space if the cache is full
        /// </summary>
        /// <param name="blockSize">The block size being inserted</param>
        /// <returns><c>true</c> iff the cache has space to accept this block</returns>
        private bool FreeCacheSpace(int blockSize)
        {
            // Fast path with no eviction. For example, with a max of 1000, a current size of 900
            // and a 50-byte block, 950 < 1000 passes.
            if (CurrentSize + blockSize < maxCacheSize)
            {
                return true;
            }

            // If another thread holds the global lock, the store proceeds without evicting or
            // waiting.
            using (ILock globalLock = lockTable.TryToTakeGlobalLock())
            {
                if (globalLock == null)
                {
                    return true;
                }

                // Evicts at most one group per call, so a block can still fail to fit afterwards.
                Evict();
                
                if (CurrentSize + blockSize > maxCacheSize)
                {
                    logger.WarnFormat("No space left to write block after eviction, cache size: {0}, block size: {1}",
                                      CurrentSize, blockSize);
                    return false;
                }

                return true;
            }
        }

        private bool CheckContainerExists(Signature signature)
        {
            string path = GetContainerPath(signature);
            // A missing container file counts as a miss in both miss counters.
            if (!fileSystem.Exists(new FileProperties { path = path, type = FileType.PlainData }))
            {
                statManager.Increment(CounterNames.LruMissOnFetch);
                statManager.Increment(CounterNames.ChuckStoreCacheMisses);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs under the caller's group lock. The group is marked as hit even when the block turns
        /// out to exist already.
        /// </summary>
        private IoStatus StoreBlockIntoContainer(Signature s, byte[] data)
        {
            int groupId = GetGroup(s);
            lruGroups.Hit(groupId);

            try
            {
                ChunkStoreCacheContainer container = CreateContainerObject(groupId);
                // Duplicates are accepted without writing anything. Pending blocks count as
                // present.
                if (container.HasBlock(s, data.Length))
                {
                    return IoStatus.Success;
                }

                statManager.Increment(CounterNames.ChunkStoreCacheWrites);
                // The signature enters the negative table before the add is attempted.
                negativeTable.Set(s);

                long delta;
                var result = container.AddBlock(s, data, out delta);
                
                // The LRU group size grows by the data length as soon as the block is queued,
                // before it reaches disk.
                lruGroups.SizeChanged(groupId, delta);

                if (result.Status == AddBlockResultStatus.Success)
                {
                    // BytesWritten is nonzero only when this add triggered a flush, so
                    // actualCacheSize counts flushed bytes only.
                    if (result.BytesWritten > 0)
                    {
                        IncreaseSize(result.BytesWritten);
                    }

                    return IoStatus.Success;
                }
                // A failed flush discards the whole group. An overflow only rejects this block and
                // keeps the container.
                if (result.Status == AddBlockResultStatus.Failure)
                {
                    RemoveGroup(groupId);
                }
                
                return IoStatus.Failure;
            }
            catch(Exception)
            {
                // The pooled container is dropped before the exception reaches StoreChunk, which
                // logs it and returns Failure.
                containerPool.DisposeEntry(groupId);
                throw;
            }
        }

        /// <summary>
        /// Write-path lookup. It works like GetContainerObject, but a missing or corrupt file leads
        /// to a new container with a header of headerSize bytes.
        /// </summary>
        private ChunkStoreCacheContainer CreateContainerObject(int groupId)
        {
            ChunkStoreCacheContainer cached = containerPool.GetEntry(groupId);
            if (cached != null)
            {
                return cached;
            }

            IFileStream curStream = OpenStream(groupId);
            if (curStream != null)
            {
                try
                {
                    long curSize;
                    ChunkStoreCacheContainer container = ChunkStoreCacheContainer.LoadFromExisting(curStream, groupId,
                        out curSize, globalWriteLock, GetUpdateHitCountAction(groupId), GetHitCountQuery(groupId));
                    lruGroups.SizeChanged(groupId, curSize);
                    containerPool.AddEntry(groupId, container);
                    return container;
                }
                catch (InvalidContainerException e)
                {
                    logger.Warn("Tried to load a corrupted container, creating a new one.", e);
                    curStream.Close();
                    fileSystem.DeleteFile(new FileProperties { path = GetContainerPath(groupId), type = FileType.PlainData });
                }
                catch (Exception)
                {
                    curStream.Close();
                    throw;
                }
            }

            // FileMode.CreateNew requires that no file exists at this path.
            curStream = fileSystem.OpenFile(new FileProperties { path = GetContainerPath(groupId), type = FileType.PlainData},
                System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, FileShare.None, FileStreamFlags.None);
            
            try
            {
                ChunkStoreCacheContainer container = ChunkStoreCacheContainer.CreateNew(curStream,
                    headerSize, groupId, globalWriteLock, GetHitCountQuery(groupId));
                // A new container starts with zero size in the LRU bookkeeping.
                lruGroups.ResetSize(groupId);
                containerPool.AddEntry(groupId, container);
                return container;
            }
            catch (Exception)
            {
                curStream.Close();
                throw;
            }
        }

        private string GetContainerPath(Signature signature)
        {
            int groupId = GetGroup(signature);
            return GetContainerPath(groupId);
        }

        private string GetContainerPath(int groupId)
        {
            return ChunkStorePathConverstion.GetContainerPath(numLayers, layerChars, rankGroupBits, groupId);
        }

        private int GetGroup(Signature s)
        {
            return ChunkStorePathConverstion.GetGroup(rankGroupBits, s);
        }

        private void ReadCacheSize()
        {
            // A newly created, empty size file leaves the buffer zeroed, giving a starting size of
            // 0.
            byte[] data = new byte[8];
            cacheSizeStream.Read(data, 0, data.Length);
            actualCacheSize = DataUtils.ReadQword(data, 0);
        }

        private void UpdateCacheSize()
        {
            byte[] data = new byte[8];
            DataUtils.WriteQword(actualCacheSize, data, 0);
            // Always rewrites offset 0, so the file holds only the latest 8-byte value.
            cacheSizeStream.Seek(0);
            FileStreamHelper.Write(cacheSizeStream, data);
        }

        private void AvailabilityCheck()
        {
            if(!available)
            {
                logger.TraceFormat("Cache is no longer available - operation won't be allowed");
                throw new CacheNotAvailableException();
            }

            // Double-checked locking: the volatile flag is tested without the lock, then again
            // under padlock, so only one thread populates the table.
            if(!populatedNegativeTable)
            {
                lock(padlock)
                {
                    if (!populatedNegativeTable)
                    {
                        logger.DebugFormat("Creating negative table, layers: {0}", numLayers);
                        PopulateNegativeTable(numLayers, string.Empty, string.Empty);
                        populatedNegativeTable = true;
                        logger.DebugFormat("Negative table is ready for use");
                    }
                }
            }
        }

        /// <summary>
        /// Walks layersLeft - 1 directory levels, adding each directory name to the signature
        /// prefix. At the last level, each file name completes the prefix for one container.
        /// </summary>
        private void PopulateNegativeTable(int layersLeft, string path, string signaturePart)
        {
            logger.VerboseFormat("PopulateNegativeTable negative table, layers left: {0}, path: {1}, sign part: {2}", layersLeft, path, signaturePart);
            if (layersLeft > 1)
            {
                foreach (string child in fileSystem.ListDirectories(path))
                {
                    string childPath = path == string.Empty ? child : StringUtils.ConcatPath(path, child);
                    // Directories whose names are not exactly layerChars long cannot map to a
                    // group, so they are deleted recursively.
                    if (child.Length != layerChars)
                    {
                        logger.WarnFormat("Bad path in chunk store directory structure, deleting {0}.", childPath);
                        fileSystem.DeleteDir(new FileProperties {path = childPath, type = FileType.PlainData}, true);
                        continue;
                    }
                    PopulateNegativeTable(layersLeft - 1, childPath, signaturePart + child);
                }
            } else
            {
                foreach (string fileName in fileSystem.ListFiles(path))
                {
                    try
                    {
                        int groupId = GetGroupFromSignaturePart(signaturePart + fileName);
                        // Loading each container here also registers its size with the LRU groups
                        // and places it in the pool.
                        ChunkStoreCacheContainer container = GetContainerObject(groupId);
                        if (container != null)
                        {
                            foreach (ChunkInfo block in container.Blocks)
                            {
                                negativeTable.Set(block.Hash);
                            }
                        }
                    } catch (Exception e)
                    {
                        if (ExceptionUtils.IsExceptionFatal(e))
                        {
                            throw;
                        }

                        // A container that fails is logged and skipped, so the rest of the table
                        // can still be filled.
                        logger.Error("Exception when populating negative table.", e);
                    }
                }
            }
        }

        private void Evict()
        {
            // A return of -1 means the LRU bookkeeping has no group to evict.
            int leastUsedGroup = lruGroups.Evict();
            
            if (leastUsedGroup == -1)
            {
                logger.WarnFormat("No groups to evict");
                return;
            }

            statManager.Increment(CounterNames.ChunkStoreCacheGroupEviction);

            RemoveGroup(leastUsedGroup);
        }

        private void RemoveGroup(int groupId)
        {
            // The container is loaded if needed, so its blocks and disk size are known before its
            // pooled entry is dropped and the file is deleted.
            ChunkStoreCacheContainer container = GetContainerObject(groupId);

            if (container != null)
            {
                DecreaseSize(container.CalculateDiskSize());
                UpdateNegativeTable(container.Blocks);
            }
            containerPool.DisposeEntry(groupId);

            fileSystem.DeleteFile(new FileProperties { path = GetContainerPath(groupId), type = FileType.PlainData });

            if (calcGroupStat)
            {
                statManager.ResetByContext(CounterNames.ChunkStoreCacheGroupSize, groupId);
            }

            lruGroups.RemoveGroup(groupId);
        }

        private void UpdateNegativeTable(IEnumerable<ChunkInfo> blocks)
        {
            foreach (ChunkInfo block in blocks)
            {
                negativeTable.Clear(block.Hash);
            }
        }

        private int GetGroupFromSignaturePart(string signaturePart)
        {
            // Separators are stripped and the prefix is right-padded with '0' to 32 characters so
            // it parses as a full signature. With 2 layers of 1 character, directory "a" and file
            // "b" give "ab" followed by 30 zeros.
            string signStr = signaturePart.Replace(string.Empty + Path.AltDirectorySeparatorChar, string.Empty);
            while (signStr.Length < 32)
            {
                signStr += "0";
            }
            return GetGroup(new Signature(signStr));
        }

        /// <summary>
        /// Thrown by AvailabilityCheck after Close. Every caller of AvailabilityCheck catches it
        /// and reports a miss or failure instead of propagating it.
        /// </summary>
        private sealed class CacheNotAvailableException : IOException
        {

        }

        /// <summary>
        /// Completes the asynchronous read started by StoreFromStream: it stores the bytes read
        /// under the chunk's signature and passes the result to the callback.
        /// </summary>
        private sealed class ReadAndStoreCompletionHandler
        {
            private readonly ChunkStoreCache chunkStore;
            private readonly Signature signature;
            private readonly StoreComplete callback;

            private static readonly ILogger logger = LogFactory.GetLogger(typeof(ChunkStoreCache.ReadAndStoreCompletionHandler));

            public ReadAndStoreCompletionHandler(ChunkStoreCache chunkStore, Signature signature,
                                          StoreComplete callback)
            {
                this.chunkStore = chunkStore;
                this.signature = signature;
				this.callback = callback;
			}

            public void OnFetchComplete(IFileStream source, IoStatus status, byte[] buffer, int byteCount, object cookie)
            {
                // A short read is never stored. A success status becomes Failure, while an error
                // status is passed on unchanged.
                if (byteCount < buffer.Length)
                {
                    logger.WarnFormat(
                        "Unexpected block size in cache, expected: {0}, read: {1}",
                        buffer.Length, byteCount);

                    callback(status.IsSuccess ? IoStatus.Failure : status);
                    return;
                }

                IoStatus res = chunkStore.StoreChunk(signature, buffer, 0, buffer.Length);
                callback(res);
            }
        }
    }
}
