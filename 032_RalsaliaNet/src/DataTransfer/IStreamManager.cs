/*
 * Tracks transfer streams by int id. CreateStream registers a stream with its IXmitTarget and
 * returns a ServerError, GetStream and UpdateStreamProgress look a stream up by the same id, and
 * CloseStream, OnComplete, CleanUp and Flush end streams or flush them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Common.Signatures;
using Ralsalia.Common;
using Ralsalia.Net.Client;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.DataTransfer
{
    /// <summary>
    /// A close completion carries the IoStatus, an updateFc flag and an Action named
    /// closeStreamAction.
    /// </summary>
    public delegate void OnStreamCloseCompleteCallback(IoStatus status, bool updateFc, Action closeStreamAction);

    /// <summary>
    /// Manages the currently active streams
    /// </summary>
    /// <remarks>
    /// Can only be accessed from the streams thread
    /// </remarks>
    public interface IStreamManager
    {
        ServerError CreateStream(int streamId, TransferStreamInfo streamInfo, IXmitTarget responseCallback);

        ITransferStream GetStream(int streamId);

        void UpdateStreamProgress(int streamId, long bytesWritten, bool isLast);

        /// <summary>
        /// In this overload the callback receives the close IoStatus plus two continuations, one
        /// taking an IoStatus and one taking a ServerError.
        /// </summary>
        void UpdateStreamProgress(int streamId, long bytesWritten, bool isLast, Action<IoStatus, Action<IoStatus>, Action<ServerError>> closeCompletionCallback);

        void CloseStream(int streamId);

        void OnComplete(ServerError status);

        void CleanUp();

        IList<string> RemoveSignatureMismatchList(Signature signature, SignatureMismatchType signatureMismatchType);

        void Flush();
    }
}
