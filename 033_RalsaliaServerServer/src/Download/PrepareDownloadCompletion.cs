namespace Ralsalia.Server.Server.Download
{
    using Ralsalia.Common;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Manifest;
    using Ralsalia.Common.Signatures;
    using Ralsalia.Common.Stat;
    using Ralsalia.Net.Client;
    using Ralsalia.Server.Common.StatisticsInfrastructure;
    using Ralsalia.Server.Server.Database;
    using Ralsalia.Server.Server.RequestStates;

    /// <summary>
    /// Completion for the PrepareDownloadSubTransaction.
    /// </summary>
    public class PrepareDownloadCompletion
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PrepareDownloadCompletion));

        /// <summary>
        /// The statistics manager.
        /// </summary>
        private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;

        /// <summary>
        /// The env.
        /// </summary>
        private readonly IServerEnvironment env;

        /// <summary>
        /// The transaction.
        /// </summary>
        private readonly DownloadRequest downloadRequest;

        /// <summary>
        /// The manifest id.
        /// </summary>
        private readonly Signature manifestId;

        /// <summary>
        /// The file system.
        /// </summary>
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// Initializes a new instance of the PrepareDownloadCompletion class.
        /// </summary>
        /// <param name="env">
        /// The env.
        /// </param>
        /// <param name="downloadRequest">
        /// The transaction.
        /// </param>
        /// <param name="manifestId">
        /// The manifest id.
        /// </param>
        /// <param name="fileSystem">
        /// The file system.
        /// </param>
        public PrepareDownloadCompletion(IServerEnvironment env, DownloadRequest downloadRequest, Signature manifestId, IFileSystem fileSystem)
        {
            this.env = env;
            this.downloadRequest = downloadRequest;
            this.manifestId = manifestId;
            this.fileSystem = fileSystem;
        }

        /// <summary>
        /// Completion callback invoked by the subtransaction.
        /// </summary>
        /// <param name="status">The status of the transaction.</param>
        public void OnComplete(ServerError status)
        {
            try
            {
                logger.TraceFormat("Prepare download transfer completed with status {0}", status);
                if (!status.IsSuccess)
                {
                    // On failure the client gets the failing status right away and nothing below
                    // runs. manifestExists is sent as true on both paths.
                    this.downloadRequest.Context.Callback.OnPrepareResponse(this.downloadRequest.RequestId, status, true);
                    return;
                }

                // The manifest must be loaded before the subtransaction update, which reads its
                // TotalDataCount and TotalFileSize.
                this.downloadRequest.TransferManifest = this.GetTransferManifest();

                // The active-download counter is incremented only after the manifest loads, so a
                // failed prepare does not count as active.
                statMgr.Increment(CounterNames.NumActiveDownloads);
                // Publishes the counter value read after the increment, so the sparse metric
                // tracks the counter.
                CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(Ralsalia.Common.StatisticsInfrastructure.MetricStore.MetricType.ServerActiveDownloads, statMgr.Get(CounterNames.NumActiveDownloads));

                this.downloadRequest.TransactionInfo.TransferStartTime = System.DateTime.UtcNow;
                // TotalFileSize is cast to long for the storage call.
                this.env.ServerStorageAdapter.UpdateSubTransactionInfo(this.downloadRequest.TransactionInfo.Id, this.downloadRequest.TransferManifest.TotalDataCount, (long)this.downloadRequest.TransferManifest.TotalFileSize);

                // Success is reported to the client only after the transfer start time and
                // subtransaction info are recorded.
                this.downloadRequest.Context.Callback.OnPrepareResponse(this.downloadRequest.RequestId, ServerError.Success, true);
            }
            catch (RemoteStorageException e)
            {
                // This catch has to stay before the general Exception catch, or remote storage
                // failures would be reported as InternalError.
                this.HandlePrepareDownloadCompletionException(e, ServerError.RemoteStorageNotAvailable);
            }
            catch (System.Exception e)
            {
                this.HandlePrepareDownloadCompletionException(e, ServerError.InternalError);
            }
        }

        /// <summary>
        /// Handle PrepareDownloadCompletion exceptions
        /// </summary>
        ///
        /// <param name="e">
        /// The PrepareDownloadCompletion exception
        /// </param>
        ///
        /// <param name="status">
        /// The mapped exception status
        /// </param>
        private void HandlePrepareDownloadCompletionException(System.Exception e, ServerError status)
        {
            logger.Error("Failed to prepare download for id " + this.downloadRequest.Context.DeviceId, e);
            this.downloadRequest.Context.Callback.OnPrepareResponse(this.downloadRequest.RequestId, status, true);
            // The client has already been told about the failure; rethrowing still lets the caller
            // of OnComplete see the exception.
            throw e;
        }

        /// <summary>
        /// Compose the manifest from the tree to be used in the download.
        /// </summary>
        /// <returns>
        /// The IStreamingManifest.
        /// </returns>
        private IStreamingManifest GetTransferManifest()
        {
            // The temp manifest path depends on the device context, the manifest id and whether
            // this is a file-level restore, so all three must match what the prepare step wrote.
            return BinaryStreamingManifest.GetBinaryStreamingManifest(this.fileSystem, ServerCoreUtils.GetDownloadTempManifestPath(this.downloadRequest.Context, this.manifestId, this.downloadRequest.IsFileLevelRestore()));
        }
    }
}
