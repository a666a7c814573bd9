/*
 * Adapts three remote channels to IXmitTarget so stream-sending code can target the server, a
 * regular client or an upgrade client in the same way. Each adapter is built for one request and
 * prefixes every channel call with its stored requestId. Stream opens and blocks hand the callback
 * to the channel as its completion callback. XmitComplete sends the status and then runs the
 * callback itself at once.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Client.Upgrade;

namespace Ralsalia.Net.Client {
    /// <summary>
    /// Every call forwards to the server channel, tagged with the request ID given at construction.
    /// </summary>
    public class ClientToServerXmit : IXmitTarget {
        private readonly IRemoteServerChannel server;
        private readonly long requestId;

        public ClientToServerXmit(IRemoteServerChannel server, long requestId) {
            this.server = server;
            this.requestId = requestId;
        }

        public void OpenStream(int streamId, TransferStreamInfo info, OnXmitBlockSent callback) {
            // callback.Invoke converts the delegate into the channel's own callback type, and the
            // channel decides when it runs.
            server.OpenStream(requestId, streamId, info, callback.Invoke);
        }

        public void XmitStreamBlock(int streamId, byte[] block, bool isLast, OnXmitBlockSent callback) {
            server.XmitStreamBlock(requestId, streamId, block, isLast, callback.Invoke);
        }

        public void XmitComplete(ServerError status, OnXmitBlockSent callback) {
            // The channel call takes no callback, so completion is signalled as soon as it
            // returns.
            server.XmitComplete(requestId, status);
            callback();
        }
    }

    public class ServerToClientXmit : IXmitTarget {
        private readonly IRemoteAgentChannel client;
        private readonly long requestId;

        public ServerToClientXmit(IRemoteAgentChannel client, long requestId) {
            this.client = client;
            this.requestId = requestId;
        }

        public void OpenStream(int streamId, TransferStreamInfo info, OnXmitBlockSent callback) {
            client.OpenStream(requestId, streamId, info, callback.Invoke);
        }

        public void XmitStreamBlock(int streamId, byte[] block, bool isLast, OnXmitBlockSent callback) {
            client.XmitStreamBlock(requestId, streamId, block, isLast, callback.Invoke);
        }

        public void XmitComplete(ServerError status, OnXmitBlockSent callback) {
            client.XmitComplete(requestId, status);
            callback();
        }
    }

    /// <summary>
    /// Works like ServerToClientXmit, but converts the stream info and the final status into the
    /// upgrade channel's types.
    /// </summary>
    public class ServerToUpgradeClientXmit : IXmitTarget {
        private readonly IUpgradeAgentChannel client;
        private readonly long requestId;

        public ServerToUpgradeClientXmit(IUpgradeAgentChannel client, long requestId) {
            this.client = client;
            this.requestId = requestId;
        }

        public void OpenStream(int streamId, TransferStreamInfo info, OnXmitBlockSent callback) {
            client.OpenStream(requestId, streamId, Upgrade.Convert.ToUpgradeTransferStreamInfo(info), callback.Invoke);
        }

        public void XmitStreamBlock(int streamId, byte[] block, bool isLast, OnXmitBlockSent callback) {
            client.XmitStreamBlock(requestId, streamId, block, isLast, callback.Invoke);
        }

        public void XmitComplete(ServerError status, OnXmitBlockSent callback) {
            client.XmitComplete(requestId, ToUpgradeAgentErrorCode(status));
            callback();
        }

        /// <summary>
        /// Collapses any ServerError into two values: Success when IsSuccess is true and Failure
        /// otherwise, so the specific error kind never reaches the upgrade client.
        /// </summary>
        private static UpgradeError ToUpgradeAgentErrorCode(ServerError status) {
            if (status.IsSuccess) {
                return UpgradeError.Success;
            }
            return UpgradeError.Failure;
        }
    }
}
