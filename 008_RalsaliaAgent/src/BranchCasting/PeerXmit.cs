/*
 * Forwards the data transferer's stream openings, blocks and final status to a peer channel as RPC
 * calls. Opening and completing report done at once. A block's callback fires only when its
 * asynchronous send finishes, which paces the next block.
 */
using Ralsalia.Common;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent.BranchCasting
{
    internal class PeerXmit : IXmitTarget
    {
        private readonly IRemotePeerChannel remotePeer;

        public PeerXmit(IRemotePeerChannel remotePeer)
        {
            this.remotePeer = remotePeer;
        }

        public void OpenStream(int streamId, TransferStreamInfo info, OnXmitBlockSent callback)
        {
            remotePeer.OpenStream(streamId, info.Signature);
            callback();
        }

        public void XmitStreamBlock(int streamId, byte[] block, bool isLast, OnXmitBlockSent callback)
        {
            remotePeer.XmitStreamBlock(streamId, block, isLast, new RpcSendEventCallback(callback));
        }

        /// <summary>
        /// Virtual so ImagePeerXmit can rewrite the status before it is sent.
        /// </summary>
        public virtual void XmitComplete(ServerError status, OnXmitBlockSent callback)
        {
            remotePeer.XmitComplete(status);
            callback();
        }
    }
}
