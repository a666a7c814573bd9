/*
 * Server-side endpoint for one connected peer of the branch reflector. Incoming image requests go
 * to the shared IBranchReflector, with this connector passed along as their context. The reflector
 * calls SetActiveRequest when a transfer starts and CleanActiveRequest when it ends, and
 * OnDisconnect completes any supplier still registered with NetworkError. RemotePeer must be
 * assigned before any request or echo arrives, because replies are sent through it. Messages that
 * carry stream data belong to the receiving side and throw here.
 */
using System;
using System.Net.Sockets;

using Ralsalia.Net;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Transport;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Agent.BranchCasting
{
    public class BranchReflectorConnector : IBranchReflectorConnector, IRemotePeer, IRpcDispatchable
    {
        private static readonly Ralsalia.Common.Logger.ILogger logger = Ralsalia.Common.Logger.LogFactory.GetLogger(typeof(BranchReflectorConnector));

        private readonly IBranchReflector branchReflector;

        /// <summary>
        /// Guards activeRequest, which is written both by the transfer path and by the transport's
        /// disconnect event.
        /// </summary>
        private readonly object padlock;
        private IRemotePeerChannel remotePeer;
        private long deviceId;

        private IStreamSupplier activeRequest;

        public virtual IRemotePeerChannel RemotePeer
        {
            get { return remotePeer; }
            set { remotePeer = value; }
        }

        public long DeviceId
        {
            get { return deviceId; }
            set { deviceId = value; }
        }

        public BranchReflectorConnector(IBranchReflector branchReflector)
        {
            this.branchReflector = branchReflector;
            this.padlock = new object();
        }

        public void RequestImage(long deviceId, ImageInfo imageInfo, Signature[] signatures, bool initiateRetries)
        {
            // Recorded before forwarding so the reflector can read DeviceId for its connection
            // count and for the completion handler.
            this.deviceId = deviceId;
            branchReflector.RequestImage(this, imageInfo, signatures, initiateRetries);
        }

        public void OpenStream(int streamId, Signature signature)
        {
            // This side only sends streams, so receiving any stream message is treated as an
            // invalid state.
            throw new InvalidOperationException();
        }

        public void XmitStreamBlock(int streamId, byte[] block, bool isLast)
        {
            throw new InvalidOperationException();
        }

        public void XmitComplete(Ralsalia.Common.ServerError status)
        {
            throw new InvalidOperationException();
        }

        public void Echo(bool request)
        {
            // Only a request (true) is answered, with a response (false), and incoming responses
            // are ignored, so echoes never loop between the two ends.
            if (request)
            {
                remotePeer.Echo(false);
            }
        }

        // Transport events - ChannelEventHandler
        public void OnConnect()
        {
            logger.DebugFormat("Connected client: {0}", RemotePeer);
        }

        public void OnConnectFailure(SocketError status)
        {
            logger.DebugFormat("Conect failed, client: {0}", RemotePeer);
        }

        public void OnDisconnect(AbortCompletedCallback abortCallback)
        {
            logger.DebugFormat("Disconnected client: {0}", RemotePeer);
            TerminateActiveRequest();
        }

        // RpcDispatchable
        public bool MethodPerformsReceiveNextManually(MessageOpcode opcode)
        {
            // Every message is followed by the dispatcher's own automatic receive of the next one.
            return false;
        }

        public void SetActiveRequest(IStreamSupplier activeSupplier)
        {
            lock (padlock)
            {
                activeRequest = activeSupplier;
            }
        }

        public void CleanActiveRequest()
        {
            lock (padlock)
            {
                activeRequest = null;
            }
        }

        private void TerminateActiveRequest()
        {
            lock (padlock)
            {
                // The field is null when no transfer is running or it already completed; it is
                // cleared after OnComplete, so a repeated disconnect reports nothing.
                if (activeRequest != null)
                {
                    logger.DebugFormat("Terminating 1 active request with NetworkError");
                    activeRequest.OnComplete(Common.ServerError.NetworkError);
                    activeRequest = null;
                }
            }
        }

        public override string ToString()
        {
            return string.Format("{0}", remotePeer);
        }
    }
}
