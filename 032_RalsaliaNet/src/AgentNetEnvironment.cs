/*
 * Sets up the network environment for an agent that owns a working file system, swapping several
 * defaults for persistent parts. Construction mounts the "signature_cache" subdirectory and loads
 * the file info cache from it. It then deletes the saved file and shares the same depository with
 * one AgentHashEnumerator that serves as both chunk and block hash cache. SaveFileInfoCache writes
 * the cache back to that subdirectory under the same staging-area file system id. Blocks are split
 * at 1048576 bytes, every stream except partial-diff streams is wrapped for signing, and
 * partial-diff caching is turned on only by configuration.
 */
#region

using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Time;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Signatures;
using Ralsalia.Net.Throttling;

#endregion

namespace Ralsalia.Net
{
    public class AgentNetEnvironment : DefaultNetEnvironment
    {
        public const string SignatureCacheDir = "signature_cache";
        public const string PartialDiffCacheDir = "partial_diff_cache";

        private readonly IFileSystem workFileSystem;
        private readonly FileInfoCache fileInfoCache;
        private readonly IPartialDiffCreator partialDiffCreator;
        private readonly IAuthenTokenStore authenTokenStore;
        private readonly AgentHashEnumerator agentHashEnumerator;

        public AgentNetEnvironment(IFileSystem workFileSystem)
        {
            this.workFileSystem = workFileSystem;
            // Paths in the file info cache and the hash cache resolve inside signature_cache, so
            // both live under one directory of the work file system.
            var fileInfoCacheFs = new MountedFileSystem(workFileSystem, SignatureCacheDir);
            var signatureFs = new ReadWriteStreamDepository(fileInfoCacheFs);
            // fileInfoCache must be assigned before InitFileInfoCache runs, because that method
            // loads into this instance.
            fileInfoCache = new FileInfoCache(signatureFs, this);
            InitFileInfoCache(fileInfoCacheFs);
            authenTokenStore = new AuthenTokenStore(workFileSystem);
            agentHashEnumerator = new AgentHashEnumerator(signatureFs, this);
            // The hash enumerator must already exist here, since the partial-diff creator is built
            // on top of it.
            partialDiffCreator = InitPartialDiffCreator(agentHashEnumerator, workFileSystem);
        }

        public override IFileInfoCache FileInfoCache
        {
            get { return fileInfoCache; }
        }

        public override IChunkHashEnumeratorCache ChunkHashEnumeratorCache
        {
            get { return agentHashEnumerator; }
        }

        public override IBlockHashEnumeratorCache BlockHashEnumeratorCache
        {
            get { return agentHashEnumerator; }
        }

        public override IAuthenTokenStore AuthenTokenStore
        {
            get { return authenTokenStore; }
        }

        public override IBlockSplitter CreateBlockSplitter()
        {
            // 1048576 is 1024 × 1024, so blocks are 1 MiB; the stateful splitter below uses the
            // same size.
            return new BlockSplitter(1048576, this);
        }

        public override IStatefulBlockSplitter CreateStatefulBlockSplitter()
        {
            return new StatefulBlockSplitter(1048576);
        }

        public override IFileStream CreateSignedFileStream(IFileStream stream)
        {
            FileStreamFlags hints = stream.GetHints();
            // Streams already flagged as partial diffs are returned as they are; all others get a
            // SignedFileStream wrapper.
            if (!FileStreamUtils.IsTypeOf(hints, FileStreamFlags.PartialDiff))
            {
                return new SignedFileStream(stream);
            }
            return stream;
        }

        public override IPartialDiffCreator PartialDiffCreator
        {
            get { return partialDiffCreator; }
        }

        public override ILinkRateLimiter LinkRateLimiter
        {
            // Every read builds a new limiter with fresh bandwidth sensors and schedulers, so two
            // reads share no throttling state.
            get { return InitLinkRateLimiter(); }
        }

        public override void SaveFileInfoCache()
        {
            // Mounts the same subdirectory again so the save lands where InitFileInfoCache loaded
            // from.
            var fileInfoCacheFs = new MountedFileSystem(workFileSystem, SignatureCacheDir);
            var serializer = new FileInfoCacheSerializer();
            fileInfoCache.SaveCacheToFile(serializer, Constants.CvdStagingAreaFileSystemId, fileInfoCacheFs);
        }

        private void InitFileInfoCache(IFileSystem fileInfoCacheFs)
        {
            var serializer = new FileInfoCacheSerializer();
            fileInfoCache.LoadCacheFromFile(serializer, Constants.CvdStagingAreaFileSystemId, fileInfoCacheFs);
            // The saved file is removed right after loading, so a later construction finds no
            // saved cache unless SaveFileInfoCache has written one again.
            fileInfoCacheFs.DeleteFile(new FileProperties { path = serializer.GetSerializedCachePath(Constants.CvdStagingAreaFileSystemId), type = FileType.PlainData });
        }

        private static LinkRateLimiter InitLinkRateLimiter()
        {
            IBandwidthSensor upLinkBandwidthSensor = new BandwidthSensor(new RealTimeService());
            IRateLimiter upLinkLimiter = new RateLimiter(new Scheduler(), upLinkBandwidthSensor, "Uplink");
            IBandwidthSensor donwLinkBandwidthSensor = new BandwidthSensor(new RealTimeService());
            // Uplink and downlink each get their own sensor, scheduler and label; note
            // LinkRateLimiter takes the downlink limiter first.
            IRateLimiter downLinkLimiter = new RateLimiter(new Scheduler(), donwLinkBandwidthSensor, "Downlink");
            return new LinkRateLimiter(downLinkLimiter, upLinkLimiter);
        }

        private static IPartialDiffCreator InitPartialDiffCreator(IChunkHashEnumeratorCache hashEnumerator, IFileSystem workFileSystem)
        {
            // The "enablePartialDiffCache" key defaults to false, in which case an
            // EmptyPartialDiffCreator is used and no partial_diff_cache directory is mounted.
            if (ConfigEnvironment.GetConfigBool("enablePartialDiffCache", false))
            {
                IPartialDiffCache partialDiffCache = new PartialDiffCache(new MountedFileSystem(workFileSystem, PartialDiffCacheDir));
                return new AgentPartialDiffCreator(hashEnumerator, partialDiffCache);
            }

            return new EmptyPartialDiffCreator();
        }
    }
}
