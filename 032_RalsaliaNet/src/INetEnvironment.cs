using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Randomness;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Time;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Signatures;
using Ralsalia.Net.Throttling;
using Ralsalia.Net.Transport;

namespace Ralsalia.Net
{
    /// <summary>
    /// The services and factories the network layer takes from its host: the members that
    /// DefaultNetEnvironment and its agent and server subclasses provide.
    /// </summary>
    public interface INetEnvironment
    {
        IFileInfoCache FileInfoCache { get; }

        IChunkHashEnumeratorCache ChunkHashEnumeratorCache { get; }

        IBlockHashEnumeratorCache BlockHashEnumeratorCache { get; }

        IChunkSplitter CreateChunkSplitter();

        IBlockSplitter CreateBlockSplitter();

        IStatefulChunkSplitter CreateStatefulChunkSplitter();

        IStatefulBlockSplitter CreateStatefulBlockSplitter();

        IAuthenTokenStore AuthenTokenStore { get; }

        IGatewayCache GatewayCache { get; }

        INegativeTable CreateNegativeTable();

        LruGroups CreateLruGroups(int groupBits, long cacheSize);

        IChunkStoreCacheResourcePool<ChunkStoreCacheContainer> CreateChunkStoreCacheStreamPool(int groupBits);

        ILockTable CreateLockTable(int groupBits);

        IProtocolNegotiator CreateProtocolNegotiator();

        IGatewayAuthenticationClientHandler CreateGatewayAuthenticator();

        IFileStream CreateSignedFileStream(IFileStream stream);

        bool ShouldCreateDiffFile(TransferStreamInfo info, bool hasPreviousVersion);

        bool UseHashCache { get; }

        ProtocolVersion CurrentProtocolVersion { get; }

        IMemoryCounter MemoryCounter { get; }

        IPartialDiffCreator PartialDiffCreator { get; }

        ILinkRateLimiter LinkRateLimiter { get; }

        IScheduler Scheduler { get; }

        IRandomGenerator RandomGenerator { get; }

        IUploadPartialSuccessLogic PartialSuccessLogic { get; }

        void SaveFileInfoCache();
    }
}
