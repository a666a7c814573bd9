/*
 * Handles the agent's side of the upgrade channel: downloading the installer into a caller's
 * stream and reporting events to the upgrade server. UpgradeAgent keeps at most one installer
 * download and one event report in flight, tracked by fields guarded by lock(this) and tagged with
 * request ids from a shared counter. A busy slot or an unset UpgradeServer makes a new request
 * fail at once through its callback. UpgradeAgentWrapper receives the channel's calls and forwards
 * transfer and report replies to the IUpgradeAgent. It also turns connect and disconnect notices
 * into the callback and event handler it was built with. Incoming installer blocks are written one
 * at a time, because the channel reads the next message only when XmitStreamBlock asks for it.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net;
using Ralsalia.Net.Client.Upgrade;
using Ralsalia.Common.Events;
using Ralsalia.Net.Transport;
using Ralsalia.Common.Exceptions;
using Ralsalia.Net.DataTransfer;
using Microsoft.Win32;
using Convert = Ralsalia.Net.Client.Upgrade.Convert;

namespace Ralsalia.Agent
{
    /// <summary>
    /// Each request kind has its own fields: stream and downloadInstallerCompletion for the
    /// installer, reportEventCompletion for events. A non-null value marks that slot busy until the
    /// completion is taken back under the lock.
    /// </summary>
    public class UpgradeAgent : IUpgradeAgent
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UpgradeAgent));
        private readonly ContainerCharacteristics characteristics;
        /// <summary>
        /// Shared by both request kinds, so download and report ids never repeat between them. It
        /// starts at 0 and NextRunningId pre-increments, so the first id is 1.
        /// </summary>
        private long runningId;
        private long currDownloadInstallerRequestId;
        private long currReportEventRequestId;
        private IFileStream stream;
        private Action<ServerError> downloadInstallerCompletion;
        private Action<ServerError> reportEventCompletion;
        private IUpgradeServerChannel upgradeServer;

        public UpgradeAgent(ContainerCharacteristics characteristics)
        {
            this.characteristics = characteristics;
        }

        /// <summary>
        /// While null, DownloadInstaller and ReportEvent fail at once with NetworkError. Disconnect
        /// sets it back to null.
        /// </summary>
        public IUpgradeServerChannel UpgradeServer
        {
            get
            {
                return this.upgradeServer;
            }

            set
            {
                this.upgradeServer = value;
            }
        }

        /// <summary>
        /// Ends whatever download is open, converting the UpgradeError to a ServerError.
        /// EndDownload's take-once callback keeps a late duplicate from reaching the caller twice.
        /// </summary>
        public void XmitComplete(long requestId, UpgradeError status)
        {
            this.EndDownload(Convert.ToServerError(status));
        }

        /// <summary>
        /// Blocks reach here one by one because the wrapper marks UpgradeClientXmitStreamBlock as
        /// receiving the next message manually, so every path must end in ReadNextMessage. A block
        /// with a stale request id, or one arriving after the download ended, is dropped.
        /// </summary>
        public void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast)
        {
            if (requestId != this.currDownloadInstallerRequestId || this.stream == null)
            {
                this.upgradeServer.ReadNextMessage();
                return;
            }

            // The write is asynchronous, and the next message is read only inside its completion,
            // so the next block is not requested until this write finishes.
            FileStreamHelper.BeginWrite(
                this.stream,
                block,
                delegate(IFileStream file, IoStatus status, byte[] buffer, int transferred, object callbackContext)
                {
                    // A short write, for example 3000 of 4096 bytes, fails the download with
                    // InternalError. Reading still continues so the channel is not left waiting,
                    // and later blocks are dropped because stream is now null.
                    if (buffer != null && transferred < buffer.Length)
                    {
                        UpgradeAgent.logger.Error(string.Format("Write of installer block failed with status {0}.", status), null);
                        this.EndDownload(ServerError.InternalError);
                    }

                    this.upgradeServer.ReadNextMessage();
                },
                null);
        }

        public void OpenStream(long requestId, int streamId, UpgradeTransferStreamInfo info)
        {
        }

        /// <summary>
        /// Takes the callback and clears it under the lock, freeing the slot for the next
        /// ReportEvent before the callback runs outside the lock.
        /// </summary>
        public void OnEventReported(long requestId, UpgradeError status)
        {
            Action<ServerError> cb = null;
            lock (this)
            {
                cb = this.reportEventCompletion;
                this.reportEventCompletion = null;
            }

            cb(Convert.ToServerError(status));
        }

        /// <summary>
        /// Refuses a second download with InvalidAgentState while stream is set, and reports
        /// NetworkError when there is no channel. Both failures call back on the caller's thread
        /// before returning.
        /// </summary>
        public void DownloadInstaller(IFileStream outStream, Action<ServerError> completionCallback)
        {
            IUpgradeServerChannel server;
            lock (this)
            {
                if (this.stream != null)
                {
                    completionCallback(ServerError.InvalidAgentState);
                    return;
                }

                if (this.upgradeServer == null)
                {
                    completionCallback(ServerError.NetworkError);
                    return;
                }

                this.stream = outStream;
                this.downloadInstallerCompletion = completionCallback;
                this.currDownloadInstallerRequestId = this.NextRunningId();
                // The channel reference is copied under the lock so the call below still has it if
                // Disconnect clears the field meanwhile.
                server = this.upgradeServer;
            }

            try
            {
                server.DownloadInstaller(this.currDownloadInstallerRequestId, this.CreateLocalConfig());
            }
            catch (Exception ex)
            {
                // On failure the stream and stored callback are reset by EndDownload, so later
                // downloads do not see the agent as busy.
                UpgradeAgent.logger.Error("Unhandled exception during DownloadInstaller", ex);
                this.EndDownload(ServerError.InternalError);
            }
        }

        public void ReportEvent(
            EventType eventType,
            EventSeverity eventSeverity,
            TimeSpan timeOffset,
            long shortDescription,
            long longDescription,
            string exceptionDescription,
            Action<ServerError> callback)
        {
            IUpgradeServerChannel server;
            lock (this)
            {
                // Only one event report may be outstanding. A second call fails with
                // InvalidAgentState until OnEventReported or the error path below clears the
                // callback.
                if (this.reportEventCompletion != null)
                {
                    callback(ServerError.InvalidAgentState);
                    return;
                }

                if (this.upgradeServer == null)
                {
                    callback(ServerError.NetworkError);
                    return;
                }

                this.reportEventCompletion = callback;
                this.currReportEventRequestId = this.NextRunningId();
                server = this.upgradeServer;
            }

            try
            {
                // The time sent is UtcNow plus timeOffset, so an offset of minus five minutes
                // stamps the event five minutes in the past.
                server.ReportEvent(
                    this.currReportEventRequestId,
                    Convert.ToUpgradeServerEventType(eventType),
                    Convert.ToUpgradeServerEventSeverity(eventSeverity),
                    DateTime.UtcNow + timeOffset,
                    shortDescription,
                    longDescription,
                    exceptionDescription);
            }
            catch (Exception ex)
            {
                UpgradeAgent.logger.Error(string.Format("Error processing ReportEvent request {0}.", this.currReportEventRequestId), ex);
                // The callback is taken under the lock and may already be null if OnEventReported
                // took it first, hence the check before calling.
                Action<ServerError> cb = null;
                lock (this)
                {
                    cb = this.reportEventCompletion;
                    this.reportEventCompletion = null;
                }

                if (cb != null)
                {
                    cb(ServerError.InternalError);
                }
            }
        }

        /// <summary>
        /// Clears stream so a new download can start, and takes the callback only once. If a write
        /// failure and XmitComplete both end the same download, only the first reaches the caller.
        /// </summary>
        private void EndDownload(ServerError status)
        {
            Action<ServerError> cb = null;
            lock (this)
            {
                this.stream = null;
                cb = this.downloadInstallerCompletion;
                this.downloadInstallerCompletion = null;
            }

            if (cb != null)
            {
                cb(status);
            }
        }

        public void OnComplete(ServerError error)
        {
            this.EndDownload(error);
        }

        /// <summary>
        /// The channel is disconnected before the field is cleared, so if Disconnect throws, the
        /// reference stays set. Errors that ExceptionUtils.IsExceptionFatal does not class as fatal
        /// are only logged as warnings.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                logger.TraceFormat("UpgradeAgent: Disconnecting remote server");
                lock (this)
                {
                    this.upgradeServer.Disconnect();
                    this.upgradeServer = null;
                }
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }

                logger.WarnFormat("UpgradeAgent: Error disconnecting client: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Called only with lock(this) held, which keeps the pre-increment from racing between
        /// DownloadInstaller and ReportEvent.
        /// </summary>
        private long NextRunningId()
        {
            return ++this.runningId;
        }

        /// <summary>
        /// Sent with each installer request. A null ContainerId becomes a null Value rather than an
        /// error, and the hardware id and BIOS values come from the container characteristics.
        /// </summary>
        private NamedValue[] CreateLocalConfig()
        {
            // Build local configuration
            var containerId = this.characteristics.ContainerId;
            string hardwareId = ContainerCharacteristicsUtils.GetHardwareIdFrom(this.characteristics);
            string bios = ContainerCharacteristicsUtils.GetBiosFrom(this.characteristics);

            NamedValue[] localConfig = new[]
                {
                    new NamedValue { Name = "ContainerId", Value = containerId == null ? null : containerId.ToString() },
                    new NamedValue { Name = "HardwareId", Value = hardwareId },
                    new NamedValue { Name = "BIOS", Value = bios }
                };
            return localConfig;
        }
    }

    /// <summary>
    /// Sits between the channel and the IUpgradeAgent. Reply and transfer calls are forwarded, the
    /// connect outcome goes to the constructor's callback as Success or NetworkError, and a
    /// disconnect raises connectionEventHandler.
    /// </summary>
    public class UpgradeAgentWrapper : IUpgradeAgentDispatcher
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UpgradeAgentWrapper));
        private readonly IUpgradeAgent upgradeAgent;
        private readonly Action<ServerError> callback;
        private readonly EventHandler connectionEventHandler;

        public UpgradeAgentWrapper(IUpgradeAgent upgradeAgent, Action<ServerError> callback, EventHandler connectionEventHandler)
        {
            this.upgradeAgent = upgradeAgent;
            this.callback = callback;
            this.connectionEventHandler = connectionEventHandler;
        }

        public void OpenStream(
            long requestId,
            int streamId,
            UpgradeTransferStreamInfo info,
            RpcSendEventCallback onSentCallback)
        {
            // Not supported and not needed
        }

        public void XmitStreamBlock(
            long requestId,
            int streamId,
            byte[] block,
            bool isLast,
            RpcSendEventCallback onSentCallback)
        {
            // Not supported and not needed
        }

        public void OpenStream(
            long requestId,
            int streamId,
            UpgradeTransferStreamInfo info)
        {
            this.upgradeAgent.OpenStream(requestId, streamId, info);
        }

        public void XmitStreamBlock(
            long requestId,
            int streamId,
            byte[] block,
            bool isLast)
        {
            this.upgradeAgent.XmitStreamBlock(requestId, streamId, block, isLast);
        }

        public void XmitComplete(long requestId, UpgradeError status)
        {
            this.upgradeAgent.XmitComplete(requestId, status);
        }

        public void OnEventReported(long requestId, UpgradeError status)
        {
            this.upgradeAgent.OnEventReported(requestId, status);
        }

        public void OnConnect()
        {
            logger.DebugFormat("Connection succeeded");
            this.callback(ServerError.Success);
        }

        public void OnConnectFailure(SocketError status)
        {
            logger.DebugFormat("Connection failed with status {0}", status);
            this.callback(ServerError.NetworkError);
        }

        /// <summary>
        /// abortCallback runs in finally, so the channel's abort completes even if the event
        /// handler throws. The handler gets this wrapper as sender and null EventArgs.
        /// </summary>
        public void OnDisconnect(AbortCompletedCallback abortCallback)
        {
            try
            {
                logger.DebugFormat("Channel disconnected");
                if (this.connectionEventHandler != null)
                {
                    this.connectionEventHandler(this, null);
                }
            }
            finally
            {
                abortCallback();
            }
        }

        /// <summary>
        /// Only UpgradeClientXmitStreamBlock returns true; for every other opcode the channel reads
        /// the next message itself.
        /// </summary>
        public bool MethodPerformsReceiveNextManually(MessageOpcode opcode)
        {
            switch (opcode)
            {
                //XmitStreamBlock at the client does readnext after the write completes
                case MessageOpcode.UpgradeClientXmitStreamBlock:
                    return true;
                default:
                    return false;
            }
        }
    }
}
