using System;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Handlers;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent.Handlers
{
    /// <summary>
    /// Called with the path of each item that finished, so the caller can keep progress until the
    /// whole image succeeds.
    /// </summary>
    public delegate void DownloadControllerItemCompletion(string path);
    /// <summary>
    /// Handles image/file downloads events.
    /// </summary>
    public interface IDownloadController : IResponseHandler
    {
        /// <summary>
        /// Downloads the files of a recently modified image.
        /// </summary>
        /// <param name="requestId">The download request id.</param>
        /// <param name="onDemandsRequestId">The associated on demand file request id.</param>
        /// <param name="downloadParams">The download parameters package.</param>
        /// <param name="progressToken">The progress token that keeps track of the progress.</param>
        /// <param name="itemCallback">The callback to be called when an item was dedup-copied. Will allow the caller to store this progress until the image was success and finished to download</param>
        /// <param name="completionCallback">To be invoked when the download procedure is complete.</param>
        void Download(long requestId, long onDemandsRequestId, DownloadParametersPackage downloadParams, IPrivateProgressToken progressToken, DownloadControllerItemCompletion itemCallback, Action<ServerError> completionCallback);

        /// <summary>
        /// Downloads a file.
        /// </summary>
        /// <param name="node">The requested file.</param>
        /// <param name="callback">The callback to be called when the download is complete (or failed).</param>
        /// <returns>A progress token object on behalf of the downloaded file.</returns>
        IProgressToken DownloadFile(FileEntry node, DownloadFileCompletion callback);

        /// <summary>
        /// indicator for the actual amount of on demand download new files
        /// </summary>
        int ConcurrentOnDemandDownloadCounter { get; }
    }
}
