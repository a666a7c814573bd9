/*
 * Receiving side of a transfer: OpenStream and StreamBlockArrived each take an
 * RpcSendEventCallback named getNextMessage, and OpenStream also takes an IXmitTarget for
 * responses. XmitComplete carries a ServerError, and OnComplete is inherited.
 */
using Ralsalia.Common;
using Ralsalia.Net.Transport;
using Ralsalia.Net.Client;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Net.Handlers;

namespace Ralsalia.Net.DataTransfer
{
    public interface IDataResponseHandler : IResponseHandler
    {
        void OpenStream(int streamId, Ralsalia.Net.DataTransfer.TransferStreams.TransferStreamInfo info, RpcSendEventCallback getNextMessage, IXmitTarget responseCallback);

        void StreamBlockArrived(int streamId, byte[] block, bool isLast, RpcSendEventCallback getNextMessage);

        void XmitComplete(ServerError status);
    }
}
