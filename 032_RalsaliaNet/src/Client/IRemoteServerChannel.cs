/*
 * Server-side counterpart of IRemoteAgentChannel: it adds the stream overloads that take a
 * callback, plus Disconnect and ReadNextMessage, which IRemoteAgentChannel does not declare.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Transport;

namespace Ralsalia.Net.Client
{
    public interface IRemoteServerChannel : IRemoteServer, IRemoteChannel
    {
        void OpenStream(long requestId, int streamId, TransferStreamInfo info, RpcSendEventCallback onSentCallback);

        void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast, RpcSendEventCallback onSentCallback);
        
        void Disconnect();
        
        void ReadNextMessage();
    }
}
