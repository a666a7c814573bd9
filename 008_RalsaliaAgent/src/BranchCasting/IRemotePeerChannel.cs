/*
 * Extends the peer messages with a block send that reports through an RPC send callback, and adds
 * disconnecting and reading the next message.
 */
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using System.Net.Sockets;
using Ralsalia.Net.Transport;
using Ralsalia.Net.Handlers;

namespace Ralsalia.Agent.BranchCasting
{
    public interface IRemotePeerChannel : IRemotePeer
    {
        void XmitStreamBlock(int streamId, byte[] block, bool isLast, RpcSendEventCallback callback);
        void Disconnect();
        void ReadNextMessage();
    }
}
