/*
 * Combines the client message set with IRemoteChannel and adds OpenStream and XmitStreamBlock
 * overloads that take an RpcSendEventCallback named onSentCallback.
 */
using Ralsalia.Net.Transport;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net.Client
{
    public interface IRemoteAgentChannel : IRemoteAgent, IRemoteChannel
    {
        void OpenStream(long requestId, int streamId, TransferStreamInfo info, RpcSendEventCallback onSentCallback);

        void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast, RpcSendEventCallback onSentCallback);
    }
}
