/*
 * Sending side of the peer RPC protocol: each call becomes an RPC command with a fixed opcode and
 * its arguments in order, and messages go uncompressed. Stream blocks go only through the
 * asynchronous overload, whose callback reports when the send completes. The synchronous overload
 * throws. Disconnect closes the transport channel. ReadNextMessage asks the channel for the next
 * incoming message, which is needed where automatic receiving is turned off.
 */
using System;

using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent.BranchCasting
{
    public class RemotePeerProxy : RpcBasicProxy, IRemotePeerChannel, IRemotePeer
    {
        public RemotePeerProxy()
        {
            compressMessages = false;
        }

        // IProxyServer
        public void RequestImage(long deviceId, ImageInfo imageInfo, Signature[] signatures, bool initiateRetries)
        {
            SendRpcCommand(MessageOpcode.PeerRequestBaseImage, new object[] { deviceId, imageInfo, signatures, initiateRetries });
        }

        public void OpenStream(int streamId, Signature signature)
        {
            SendRpcCommand(MessageOpcode.PeerOpenStream, new object[] { streamId, signature });
        }

        public void XmitStreamBlock(int streamId, byte[] block, bool isLast)
        {
            throw new InvalidOperationException("Sync calls are not allowed for XmitStreamBlock");
        }

        public void XmitStreamBlock(int streamId, byte[] block, bool isLast, RpcSendEventCallback callback)
        {
            SendRpcAsyncCommand(MessageOpcode.PeerXmitStreamBlock, callback, new object[] { streamId, block, isLast });
        }

        public void XmitComplete(Ralsalia.Common.ServerError status)
        {
            SendRpcCommand(MessageOpcode.PeerXmitComplete, new object[] { status });
        }

        public void Echo(bool request)
        {
            SendRpcCommand(MessageOpcode.PeerEcho, new object[] { request });
        }

        public void Disconnect()
        {
            // The close completion is not awaited here.
            TransportChannel.Close(() => { });
        }

        public void ReadNextMessage()
        {
            TransportChannel.ReceiveNextMessage();
        }
    }
}
