/*
 * Runs a list of downloads one after another through a supplied download method, with one progress
 * token covering the whole batch. The download method receives this manager and must report back
 * through OnSingleDownloadComplete. That call runs the request's own callback, then either starts
 * the next request or finishes the batch. The batch ends after the last request or at the first
 * failure, and the completion callback gets that status.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Net.Handlers;

namespace Ralsalia.Agent
{
    public class BatchDownloadManager : IResponseHandler
    {
        public delegate void DownloadMethod(BatchDownloadManager mgr, DownloadParametersPackage package, IPrivateProgressToken progressToken, ILocalStore localStore);

        private readonly IList<DownloadParametersPackage> downloadRequestsList;
        private readonly ILocalStore localStore;
        private readonly System.Action<ServerError> completionCallback;
        private readonly DownloadMethod downloadMethod;
        private readonly IPrivateProgressToken progressToken;

        private int currentDownloadIndex;

        public BatchDownloadManager(IList<DownloadParametersPackage> downloadRequestsList, DownloadMethod downloadMethod, ILocalStore localStore, System.Action<ServerError> completionCallback)
        {
            this.completionCallback = completionCallback;
            this.downloadMethod = downloadMethod;
            this.downloadRequestsList = downloadRequestsList;
            this.localStore = localStore;
            progressToken = InitProgressToken();
        }

        /// <summary>
        /// Totals are summed over every manifest up front; for example, manifests of 3 and 5 data
        /// items give a token for 8.
        /// </summary>
        private IPrivateProgressToken InitProgressToken()
        {
            ulong totalSignaturesCount = 0, totalSize = 0;
            foreach (var request in downloadRequestsList)
            {
                totalSignaturesCount += request.Manifest.TotalDataCount;
                totalSize += request.Manifest.TotalFileSize;
            }

            return new PrivateProgressToken(totalSignaturesCount, totalSize);
        }

        /// <summary>
        /// Starts at index 0, so the list must hold at least one request; the returned token wraps
        /// the shared progress token.
        /// </summary>
        public IProgressToken ProcessDownloadRequests()
        {
            ProcessNextDownloadRequest();
            return new ProgressToken(progressToken);
        }

        public void OnSingleDownloadComplete(ServerError status) 
        {
            SignatureMismatchError.LogMismatches(status);

            var currentDownload = downloadRequestsList[currentDownloadIndex];
            if (currentDownload.DownloadCompletionCallback != null)
            {
                downloadRequestsList[currentDownloadIndex].DownloadCompletionCallback(status);
            }
            // Advanced before the check, so comparing with Count detects that the last request has
            // finished.
            currentDownloadIndex++;

            // Example with three requests where the second fails: its callback runs, the index
            // moves to 2, and the batch completes with the error, so the third never starts.
            if (currentDownloadIndex == downloadRequestsList.Count || status != ServerError.Success)
            {
                OnComplete(status);
            }
            else
            {
                ProcessNextDownloadRequest();
            }
        }

        private void ProcessNextDownloadRequest()
        {
            downloadMethod(this, downloadRequestsList[currentDownloadIndex], progressToken, localStore);
        }

        public void OnComplete(ServerError status) 
        {
            completionCallback(status);
        }
    }
}
