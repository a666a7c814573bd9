/*
 * Adds OpenStream and XmitStreamBlock overloads that take an RpcSendEventCallback; unlike
 * IRemoteAgentChannel, it does not extend IRemoteChannel.
 */
using Ralsalia.Net.Transport;

namespace Ralsalia.Net.Client.Upgrade
{
    public interface IUpgradeAgentChannel : IUpgradeAgent
    {
        void OpenStream(long requestId, int streamId, UpgradeTransferStreamInfo info, RpcSendEventCallback onSentCallback);

        void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast, RpcSendEventCallback onSentCallback);
    }
}
