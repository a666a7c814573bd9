/*
 * Upgrade-channel messages are sent as RPC. Each supported method pairs an Upgrade opcode with its
 * arguments and uses the send helpers inherited from RpcBasicProxy. Opening a stream and sending
 * blocks go through the async send with the caller's onSentCallback, and their overloads without a
 * callback always throw InvalidOperationException. Completion and event reports carry a requestId
 * and an UpgradeError status.
 */
using System;

using Ralsalia.Net.Client.Upgrade;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Transport;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// RPC proxy used for sending messages to upgrade agents.
    /// </summary>
    public class UpgradeAgentTransportProxy : RpcBasicProxy, IUpgradeAgentChannel
    {
        /// <inheritdoc/>
        public void OpenStream(long requestId, int streamId, UpgradeTransferStreamInfo info, RpcSendEventCallback onSentCallback)
        {
            // The callback goes right after the opcode, ahead of requestId, streamId and info.
            this.SendRpcAsyncCommand(MessageOpcode.UpgradeClientOpenStream, onSentCallback, requestId, streamId, info);
        }

        /// <inheritdoc/>
        public void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast, RpcSendEventCallback onSentCallback)
        {
            this.SendRpcAsyncCommand(MessageOpcode.UpgradeClientXmitStreamBlock, onSentCallback, requestId, streamId, block, isLast);
        }

        /// <inheritdoc/>
        public void XmitComplete(long requestId, UpgradeError status)
        {
            // This is a plain send, with no callback, of the requestId followed by the status.
            this.SendRpcCommand(MessageOpcode.UpgradeClientXmitComplete, requestId, status);
        }

        /// <inheritdoc/>
        public void OnEventReported(long requestId, UpgradeError status)
        {
            this.SendRpcCommand(MessageOpcode.UpgradeClientOnEventReported, requestId, status);
        }

        /// <inheritdoc/>
        public void OpenStream(long requestId, int streamId, UpgradeTransferStreamInfo info)
        {
            // This synchronous overload always throws. Only the overload that takes a callback
            // sends anything.
            throw new InvalidOperationException("Sync calls are not allowed for OpenStream");
        }

        /// <inheritdoc/>
        public void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast)
        {
            throw new InvalidOperationException("Sync calls are not allowed for XmitStreamBlock");
        }
    }
}
