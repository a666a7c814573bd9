using System.Net.Sockets;
using Ralsalia.Agent.Streaming;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Handlers;
using Ralsalia.Net.Transport;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Agent.BranchCasting;

namespace Ralsalia.Agent
{
    /// <summary>
    /// This interface is a providing the request handlers with the means for sending requests through the rpc channel
    /// </summary>
    public interface IRequestHandlerEnvironment
    {
        /// <summary>
        /// Registers a response handler for a request with a given id.
        /// </summary>
        /// <param name="id">The id of the request.</param>
        /// <param name="handler">The handler to register.</param>
        bool RegisterResponseHandler(long id, IResponseHandler handler);

        /// <summary>
        /// Unregisters the response handler.
        /// </summary>
        /// <param name="id">The request id of the handler to remove.</param>
        /// <param name="status">The Server status of handling the request</param>
        void UnregisterResponseHandler(long id, ServerError status);

        /// <summary>
        /// Clears any stored upload progress for the given manifest, so a later upload of it starts
        /// over.
        /// </summary>
        void ResetUploadState(Signature manifestId);

        /// <summary>
        /// Records that the download of the given image type has finished.
        /// </summary>
        void MarkDownloadComplete(ImageType imageType);

        /// <summary>
        /// Gets the xmit block size.
        /// </summary>
        int XmitBlockSize { get; }

        /// <summary>
        /// Settable, so a handler can turn off resuming, for example after a failure that makes
        /// stored upload progress unusable.
        /// </summary>
        bool UploadCanResume { get; set; }

        /// <summary>
        /// Set when the agent runs in external mode; handlers can check it to choose their
        /// behaviour.
        /// </summary>
        bool External { get; }

        /// <summary>
        /// Signature of the most recently handled manifest; upload state is kept against this id.
        /// </summary>
        Signature LastManifestId { get; }

        /// <summary>
        /// Handlers should check this before starting new work, since the environment may be
        /// shutting down.
        /// </summary>
        bool IsShutdown { get; }

        /// <summary>
        /// Gets the server.
        /// </summary>
        IRemoteServerChannel Server { get; }

        /// <summary>
        /// Gets the agent file system.
        /// </summary>
        IFileSystem AgentFileSystem { get; }

        /// <summary>
        /// Gets the chunk cache.
        /// </summary>
        IChunkStoreCache ChunkCache { get; }

        /// <summary>
        /// Gets the file info cache.
        /// </summary>
        IFileInfoCache FileInfoCache { get; }

        /// <summary>
        /// Gets the thread services.
        /// </summary>
        IThreadSevices ThreadServices { get; }

        /// <summary>
        /// Gets the active device id.
        /// </summary>
        long ActiveDeviceId { get; }

        /// <summary>
        /// Creates the execution controller.
        /// </summary>
        IExecutionController CreateExecutionController();

        /// <summary>
        /// Creates the data handler.
        /// </summary>
        /// <param name="streamManager">The stream manager.</param>
        IDataHandler CreateDataHandler(IStreamManager streamManager);

        /// <summary>
        /// Creates the file constructor.
        /// </summary>
        /// <param name="writeableFileSystem">The destination file system.</param>
        /// <param name="fileConstructionCompleted">The completion callback.</param>
        /// <param name="internalDedupDictionary">The internal dedup dictionary.</param>
        IFileConstructor CreateFileConstructor(IFileCreator writeableFileSystem, FileConstructionCompleted fileConstructionCompleted, IInternalDedupDictionary internalDedupDictionary);

        /// <summary>
        /// Creates the on demand file constructor.
        /// </summary>
        /// <param name="writeableFileSystem">The destination file system.</param>
        /// <param name="fileConstructionCompleted">The completion callback.</param>
        IOnDemandFileConstructor CreateOnDemandFileConstructor(IFileCreator writeableFileSystem, FileConstructionCompleted fileConstructionCompleted);

        /// <summary>
        /// Gets the peercache agent manager.
        /// </summary>
        IPeerCacheAgentManager PeerCacheAgentManager { get; }

        /// <summary>
        /// Wraps the given creator for downloads; when allowCache is false the wrapper must not
        /// serve or store files through a local cache.
        /// </summary>
        IFileCreator GetDownloadFileCreator(IFileCreator fileCreator, bool allowCache);
    }
}
