/*
 * Feeds a transfer with the cached files named in requestedFiles, one stream at a time, in array
 * order. GetCurrentStream opens the next file when none is active, skipping and recording
 * signatures the cache cannot open. It passes null once the list is exhausted or an unexpected
 * error occurs. UpdateStreamProgress closes the stream and advances when the last chunk is
 * reported, and OnComplete records the final status, closes any open stream and invokes the
 * completion callback only once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Agent.BranchCasting
{
    /// <summary>
    /// Implementation of a stream supplier for multiple files sourcing from a branch reflector cache. 
    /// </summary>
    /// <remarks>
    /// Makes no assumptions on the underlying cache implementation. If a file is not found in cache, skips it and tries the next one. An error
    /// is reported and further processing terminated only for unexpected exceptions.
    /// </remarks>
    internal class BranchReflectorStreamSupplier : IStreamSupplier
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (BranchReflectorStreamSupplier));

        public delegate void OnCacheDataSupplied(IBranchReflectorConnector context, ServerError status);

        private readonly IBranchReflectorConnector context;
        private readonly IBranchReflectorCache cache;
        private readonly Signature[] requestedFiles;
        private readonly OnCacheDataSupplied completionCallback;
        private readonly IList<Signature> skipped;

        /// <summary>
        /// Index into requestedFiles of the file being sent or to be opened next; it only moves
        /// forward.
        /// </summary>
        private int currentStreamIndex;
        private ITransferStream activeStream;

        /// <summary>
        /// Counts OnComplete calls; only the first does any work, and WasCompleted is true once any
        /// call has arrived.
        /// </summary>
        private int onCompleteCount;

        public BranchReflectorStreamSupplier(IBranchReflectorConnector context, IBranchReflectorCache cache, Signature[] requestedFiles,
                                             OnCacheDataSupplied completionCallback)
        {
            this.context = context;
            this.cache = cache;
            this.requestedFiles = requestedFiles;
            this.completionCallback = completionCallback;

            Status = ServerError.Success;
            currentStreamIndex = 0;
            activeStream = null;
            onCompleteCount = 0;
            skipped = new List<Signature>();
        }

        public void GetCurrentStream(Action<ITransferStream> callback)
        {
            if (activeStream != null)
            {
                callback(activeStream);
            }
            else
            {
                MoveToNextStream();
                // activeStream may still be null here, which tells the caller there is nothing
                // more to send.
                callback(activeStream);
            }
        }

        public void UpdateStreamProgress(ITransferStream transferStream, long bytesSent, bool isLast)
        {
            if (isLast)
            {
                CloseActiveStream();
                // Advancing only after the last chunk means the next GetCurrentStream opens the
                // following file.
                currentStreamIndex++;
            }
        }

        public void OnComplete(ServerError status)
        {
            // Interlocked keeps the once-only check correct even when completion is reported from
            // several threads.
            if (Interlocked.Increment(ref onCompleteCount) > 1)
            {
                logger.Debug("Ignoring, since on complete was called before");
                return;
            }


            logger.DebugFormat("Transfer completed for context: {0} with status: {1}", context, status);
            // The final status replaces any FileNotFound or InternalError set while opening files.
            Status = status;
            CloseActiveStream();
            if (completionCallback != null)
                completionCallback(context, status);
        }

        public IList<Signature> Skipped
        {
            get { return skipped; }
        }

        public bool WasCompleted
        {
            get { return onCompleteCount > 0; }
        }

        public ServerError Status { get; private set; }

        private void MoveToNextStream()
        {
            IFileStream fileStream = null;
            try
            {
                do
                {
                    // Reaching the end clears activeStream, so GetCurrentStream passes null to its
                    // caller.
                    if (currentStreamIndex == requestedFiles.Length)
                    {
                        activeStream = null;
                        return;
                    }
                    fileStream = cache.OpenFileRead(requestedFiles[currentStreamIndex]);
                    if (fileStream == null)
                    {
                        skipped.Add(requestedFiles[currentStreamIndex]);
                        currentStreamIndex++;
                        // A miss does not stop the transfer, but it leaves Status as FileNotFound
                        // even if later files are found; the missing signature is listed in
                        // Skipped.
                        Status = ServerError.FileNotFound;
                    }
                } while (fileStream == null);
                logger.VerboseFormat("[{0}] File {1} is found in cache, starting transfer...",
                                     context, requestedFiles[currentStreamIndex]);
                activeStream = CreateTransferStream(fileStream, requestedFiles[currentStreamIndex]);
            }
            catch (Exception ex)
            {
                // activeStream stays unset, so the caller gets null and no further file is opened;
                // a file already opened is closed here.
                logger.Warn("Unhandled error during cache read", ex);
                Status = ServerError.InternalError;
                if (fileStream != null)
                    fileStream.Close();
            }
        }

        private static ITransferStream CreateTransferStream(IFileStream cachedStream, Signature signature)
        {
            // The signature serves as both the stream's name and its identity, and the length is
            // taken from the cached file.
            TransferStreamInfo transferStreamInfo = new TransferStreamInfo(StreamType.FileData,
                                                                           signature.ToString(),
                                                                           cachedStream.Length,
                                                                           signature);
            return new FileStreamAdapter(cachedStream, transferStreamInfo);
        }

        private void CloseActiveStream()
        {
            if (activeStream != null)
            {
                // Active stream is closed here as the cache is supposed to be safely reusable from 
                // multiple transfers simultaneously
                activeStream.Close(false);
                activeStream = null;
            }
        }
    }
}
