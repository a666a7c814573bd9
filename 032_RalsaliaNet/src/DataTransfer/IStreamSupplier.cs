/*
 * Hands out the current ITransferStream through a callback rather than returning it, and exposes
 * WasCompleted and Status alongside OnComplete.
 */
using System;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Common;

namespace Ralsalia.Net.DataTransfer
{
    public interface IStreamSupplier
    {
        void GetCurrentStream(Action<ITransferStream> callback);

        void UpdateStreamProgress(ITransferStream transferStream, long bytesSent, bool isLast);

        void OnComplete(ServerError status);

        bool WasCompleted { get; }

        ServerError Status { get; }
    }
}
