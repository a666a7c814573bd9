/*
 * Declares the peer-to-peer message set, with each method tagged by a transport opcode. It covers
 * a base image request, opening a stream for a signature, sending stream blocks with a last-block
 * flag, a completion status, and an echo request or reply.
 */
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent.BranchCasting
{
    public interface IRemotePeer
    {
        [TransportOpcode(MessageOpcode.PeerRequestBaseImage)]
        void RequestImage(long deviceId, ImageInfo imageInfo, Signature[] signatures, bool initiateRetries);

        [TransportOpcode(MessageOpcode.PeerOpenStream)]
        void OpenStream(int streamId, Signature signature);

        [TransportOpcode(MessageOpcode.PeerXmitStreamBlock)]
        void XmitStreamBlock(int streamId, byte[] block, bool isLast);

        [TransportOpcode(MessageOpcode.PeerXmitComplete)]
        void XmitComplete(ServerError status);

        [TransportOpcode(MessageOpcode.PeerEcho)]
        void Echo(bool request);
    }
}
