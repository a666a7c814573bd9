/*
 * Runs a version handshake over a socket as a chain of asynchronous steps, where each step builds
 * a fresh callback-data object holding its buffer, the caller's final callback and the next step
 * to run. The initiating side sends magic, its version and a connection token in one buffer, then
 * reads back magic and version and judges them. The accepting side reads magic and version, judges
 * them, reads the token only for Success or NeedUpgrade, and then replies with its own version
 * unless the verdict rules that out. Each receive is bounded by a 60-second timer. A failed step
 * reports to the caller's callback and ends the chain.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Time;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Both roles share one instance: currentVersion is written into every outgoing buffer and
    /// compared with the peer's, and scheduler supplies the receive timers.
    /// </summary>
    public class ProtocolNegotiator : IProtocolNegotiator
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ProtocolNegotiator));

        /// <summary>
        /// Threshold used only by the accepting side for a peer older than the local version. A
        /// peer at or above it gets SoftwareVersionNeedUpgrade and has its token read; a peer below
        /// it gets SoftwareVersionIsTooOld and no token is read.
        /// </summary>
        private static readonly ProtocolVersion FirstVersionSupportingConnectionToken = new ProtocolVersion(3, 99, 0, 0);

        /// <summary>
        /// Expected first word of every handshake buffer; any other value ends the judgement before
        /// the version bytes are looked at.
        /// </summary>
        private const ushort MagicNumber = 0x4D54;
        /// <summary>
        /// A peer sending this word gets GatewayWrongFormat rather than
        /// SoftwareVersionIsIncompatible, so the accepting side still sends it a version reply.
        /// </summary>
        private const ushort GatewayMagicNumber = 0x4701;

        private const int MagicSize = 2;

        private const int MagicOffset = 0;
        /// <summary>
        /// Buffer layout: the magic word at byte 0, the version at byte 2, and, only in the
        /// initiator's first send, the token at 2 + ProtocolVersion.Size.
        /// </summary>
        protected const int VersionOffset = MagicOffset + MagicSize;
        private const int ConnectionTokenOffset = VersionOffset + ProtocolVersion.Size;

        /// <summary>
        /// Receive timeout in milliseconds, handed to the timer as 60 seconds.
        /// </summary>
        private const int ExpirationTimer = 60 * 1000;

        protected readonly ProtocolVersion currentVersion;

        private readonly IScheduler scheduler;

        public ProtocolNegotiator(ProtocolVersion currentVersion, IScheduler scheduler)
        {
            this.currentVersion = currentVersion;

            this.scheduler = scheduler;
        }

        /// <summary>
        /// Initiator entry point. The token is placed right after the version in the same send,
        /// which is where the accepting side's separate token read expects it. The initiator's
        /// callback receives BadVersionToken on every path, never this token.
        /// </summary>
        public void InitiateProtocolNegotiation(
            ISocket socket,
            OnProtocolNegotiated onProtocolNegotiated,
            ConnectionToken connectionToken)
        {
            logger.VerboseFormat("Starting protocol version negotiation");

            CallbackDataBase callbackData = new ClientCallbackData(
                currentVersion,
                onProtocolNegotiated,
                NegotiateAfterSend,
                CreateNegotiationBuffer(connectionToken),
                ConnectionToken.BadVersionToken,
                ServerError.Success);

            // No timer bounds this send; its completion goes through OnActionCompleted straight to
            // NegotiateAfterSend.
            SendVersion(socket, callbackData);
        }

        /// <summary>
        /// Second initiator step: after a successful send, allocates a buffer sized for magic plus
        /// version and waits for the peer's reply under the timeout.
        /// </summary>
        private void NegotiateAfterSend(CallbackDataBase state, ServerError status, ISocket socket)
        {
            if (!status.IsSuccess)
            {
                state.ProtocolNegotiatedCallback.Invoke(socket, status, ConnectionToken.BadVersionToken);
                return;
            }

            CallbackDataBase callbackData = new ClientCallbackData(
                currentVersion,
                state.ProtocolNegotiatedCallback,
                NegotiateAfterVersionReceive,
                new byte[VersionOffset + ProtocolVersion.Size],
                ConnectionToken.BadVersionToken,
                ServerError.Success);

            ReceiveVersionWithTimeout(socket, callbackData);
        }

        /// <summary>
        /// Last initiator step: judges the reply with the client rules and passes the stored
        /// verdict to the caller even when it is not Success, leaving the decision about an
        /// incompatible peer to the caller.
        /// </summary>
        private static void NegotiateAfterVersionReceive(
            CallbackDataBase state,
            ServerError status,
            ISocket socket)
        {
            if (!status.IsSuccess)
            {
                state.ProtocolNegotiatedCallback.Invoke(socket, status, ConnectionToken.BadVersionToken);
                return;
            }

            // The return value can be dropped because IsPeersCompatible also stores it in
            // VersionNegotiationStatus, which is what gets reported below.
            state.IsPeersCompatible();

            logger.VerboseFormat("Ended protocol version negotiation successfully");

            state.ProtocolNegotiatedCallback.Invoke(
                socket,
                state.VersionNegotiationStatus,
                ConnectionToken.BadVersionToken);
        }

        /// <summary>
        /// Accepting entry point. It reads only magic plus version here; the token is read in a
        /// later step, once the version has been judged.
        /// </summary>
        public void AcceptProtocolNegotiation(ISocket socket, OnProtocolNegotiated onProtocolNegotiated)
        {
            logger.VerboseFormat("Starting protocol version negotiation");

            CallbackDataBase callbackData = new ServerCallbackData(
                currentVersion,
                onProtocolNegotiated,
                CompleteVersionAfterReceive,
                new byte[VersionOffset + ProtocolVersion.Size],
                ConnectionToken.BadVersionToken,
                ServerError.Success);

            ReceiveVersionWithTimeout(socket, callbackData);
        }

        /// <summary>
        /// The third argument of each new callback data is the step that runs when its transfer
        /// finishes. This continues the chain in either CompleteConnectionTokenAfterReceive or
        /// CompleteVersionAfterSend.
        /// </summary>
        private void CompleteVersionAfterReceive(CallbackDataBase state, ServerError status, ISocket socket)
        {
            if (!status.IsSuccess)
            {
                state.ProtocolNegotiatedCallback.Invoke(socket, status, ConnectionToken.BadVersionToken);
                return;
            }

            ServerError versionNegotiationResult = state.IsPeersCompatible();

            bool shouldSendReceiveConnectionToken = ShouldSendReceiveConnectionToken(versionNegotiationResult);

            bool shouldSendVersion = ShouldSendVersion(versionNegotiationResult);

            // Success and NeedUpgrade read the token first and then reply. Other
            // outcomes never read a token. They either reply with the version only or end here,
            // which is the case for an incompatible magic or a network error.
            if (!shouldSendReceiveConnectionToken)
            {
                // Of the verdicts the server judgement returns, only SoftwareVersionIsIncompatible
                // lands here, and the peer gets no reply at all.
                if (!shouldSendVersion)
                {
                    state.ProtocolNegotiatedCallback.Invoke(
                        socket,
                        versionNegotiationResult,
                        ConnectionToken.BadVersionToken);

                    return;
                }

                // GatewayWrongFormat, SoftwareVersionIsTooOld and SoftwareVersionRejected take
                // this branch. The verdict is copied forward so CompleteVersionAfterSend can
                // report it once the version reply is sent.
                CallbackDataBase callbackData = new ServerCallbackData(
                    currentVersion,
                    state.ProtocolNegotiatedCallback,
                    CompleteVersionAfterSend,
                    CreateVersionBuffer(),
                    state.ConnectionToken,
                    state.VersionNegotiationStatus);

                SendVersion(socket, callbackData);
            }
            else
            {
                // The buffer is exactly ConnectionToken.Size bytes, so the receive fills only the
                // token and ObtainConnectionToken can parse the whole buffer.
                CallbackDataBase callbackData = new ServerCallbackData(
                    currentVersion,
                    state.ProtocolNegotiatedCallback,
                    CompleteConnectionTokenAfterReceive,
                    new byte[ConnectionToken.Size],
                    state.ConnectionToken,
                    state.VersionNegotiationStatus);

                ReceiveTokenWithTimeout(socket, callbackData);
            }
        }

        /// <summary>
        /// Parses the received token, then starts the version reply with a new data object that
        /// copies the token and verdict forward. Each step's data object is not reused by the next
        /// step.
        /// </summary>
        private void CompleteConnectionTokenAfterReceive(
            CallbackDataBase state,
            ServerError status,
            ISocket socket)
        {
            if (!status.IsSuccess)
            {
                state.ProtocolNegotiatedCallback.Invoke(socket, status, ConnectionToken.BadVersionToken);
                return;
            }

            state.ObtainConnectionToken();

            CallbackDataBase callbackData = new ServerCallbackData(
                currentVersion,
                state.ProtocolNegotiatedCallback,
                CompleteVersionAfterSend,
                CreateVersionBuffer(),
                state.ConnectionToken,
                state.VersionNegotiationStatus);

            SendVersion(socket, callbackData);
        }

        /// <summary>
        /// Final accepting step, reached after the version reply in both branches. The token goes
        /// to the caller only for Success or NeedUpgrade, the only verdicts for which one was read;
        /// otherwise the caller gets BadVersionToken.
        /// </summary>
        private static void CompleteVersionAfterSend(CallbackDataBase state, ServerError status, ISocket socket)
        {
            if (!status.IsSuccess)
            {
                state.ProtocolNegotiatedCallback.Invoke(socket, status, ConnectionToken.BadVersionToken);
                return;
            }

            logger.VerboseFormat("Ended protocol version negotiation successfully");

            bool shouldSendReceiveConnectionToken =
                ShouldSendReceiveConnectionToken(state.VersionNegotiationStatus);

            if (!shouldSendReceiveConnectionToken)
            {
                state.ProtocolNegotiatedCallback.Invoke(
                    socket,
                    state.VersionNegotiationStatus,
                    ConnectionToken.BadVersionToken);

                return;
            }

            state.ProtocolNegotiatedCallback.Invoke(socket,
                state.VersionNegotiationStatus,
                state.ConnectionToken);
        }

        /// <summary>
        /// Token exchange happens only for a matching or upgradable peer. For example,
        /// SoftwareVersionRejected returns false here, so no token is read and BadVersionToken is
        /// reported.
        /// </summary>
        private static bool ShouldSendReceiveConnectionToken(ServerError status)
        {
            switch (status.ErrorCode)
            {
                case ServerError.Code.Success:
                case ServerError.Code.SoftwareVersionNeedUpgrade:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for every status except an unknown magic or a network failure; for example,
        /// GatewayWrongFormat still gets a version reply.
        /// </summary>
        private static bool ShouldSendVersion(ServerError status)
        {
            return status != ServerError.SoftwareVersionIsIncompatible && status != ServerError.NetworkError;
        }

        // call back for send/receive operations.
        public delegate void OnDataTransfered(CallbackDataBase state, ServerError status, ISocket socket);

        /// <summary>
        /// Common shape of OnVersionReceived and OnConnectionTokenReceived, so the timer callback
        /// can finish either kind of receive with TimedOut.
        /// </summary>
        private delegate void OnSendReceive(
            CallbackDataBase callbackData,
            ITimer timer,
            ISocket socket,
            System.Net.Sockets.SocketError status,
            object cookie,
            int size);

        /// <summary>
        /// Per-step state: the buffer being sent or filled, the caller's final callback, the
        /// internal next step, and the token and verdict carried between steps. Subclasses differ
        /// only in how they judge the peer's version.
        /// </summary>
        public abstract class CallbackDataBase
        {
            private readonly OnProtocolNegotiated protocolNegotiatedCallback;
            private readonly OnDataTransfered onDataTransfered;

            private readonly byte[] dataBuffer;

            /// <summary>
            /// Holds 0 until this step's completion has been claimed and 1 afterwards. This lets a
            /// receive completion and a timeout race without both continuing the chain.
            /// </summary>
            private int completed;

            protected CallbackDataBase(
                ProtocolVersion version,
                OnProtocolNegotiated userCallback,
                OnDataTransfered onDataTransfered,
                byte[] transferData,
                ConnectionToken connectionToken,
                ServerError versionNegotiationStatus)
            {
                protocolNegotiatedCallback = userCallback;
                this.onDataTransfered = onDataTransfered;
                dataBuffer = transferData;

                CurrentVersion = version;

                ConnectionToken = connectionToken;
                VersionNegotiationStatus = versionNegotiationStatus;
            }

            public ConnectionToken ConnectionToken { get; private set; }

            protected ProtocolVersion CurrentVersion { get; private set; }

            public OnProtocolNegotiated ProtocolNegotiatedCallback
            {
                get { return protocolNegotiatedCallback; }
            }

            private OnDataTransfered OnDataTransferedCallback
            {
                get { return onDataTransfered; }
            }

            public byte[] DataBuffer
            {
                get { return dataBuffer; }
            }

            public ServerError VersionNegotiationStatus { get; private set; }

            /// <summary>
            /// Interlocked.Exchange returns the previous value, so exactly the first caller sees 0
            /// and gets true, and every later caller gets false.
            /// </summary>
            internal bool TryMarkCompleted()
            {
                return System.Threading.Interlocked.Exchange(ref completed, 1) == 0;
            }

            /// <summary>
            /// Adapts a socket completion to the internal step. SocketError.Success becomes
            /// ServerError.Success, and every other code, including TimedOut from the timer,
            /// becomes NetworkError.
            /// </summary>
            public void OnActionCompleted(
                ISocket socket,
                System.Net.Sockets.SocketError success,
                object cookie,
                int size)
            {
                ServerError status = success == System.Net.Sockets.SocketError.Success ?
                    ServerError.Success :
                    ServerError.NetworkError;

                OnDataTransferedCallback(this, status, socket);
            }

            public abstract ServerError IsPeersCompatible();

            /// <summary>
            /// Copies ProtocolVersion.Size bytes starting at VersionOffset, so the buffer must hold
            /// at least magic plus version.
            /// </summary>
            protected static ProtocolVersion ExtractProtocolVersionVersion(byte[] transferData)
            {
                byte[] buffer = ArrayUtils.SubArray(transferData, VersionOffset, ProtocolVersion.Size);

                return ProtocolVersion.FromBuffer(buffer);
            }

            /// <summary>
            /// Parses the whole DataBuffer as a token, so it only gives a meaningful result on data
            /// whose buffer was sized ConnectionToken.Size and filled by the token receive.
            /// </summary>
            public void ObtainConnectionToken()
            {
                ConnectionToken = ExtractConnectionToken(DataBuffer);
                
                logger.TraceFormat("Received connection token: [{0}]", ConnectionToken);
            }

            private static ConnectionToken ExtractConnectionToken(byte[] connectionData)
            {
                return ConnectionToken.FromBuffer(connectionData);
            }

            /// <summary>
            /// Saves the verdict for later steps and returns it, so IsPeersCompatible can store and
            /// return in one statement.
            /// </summary>
            protected ServerError StoreVersionNegotiationStatus(ServerError status)
            {
                VersionNegotiationStatus = status;
                
                return status;
            }
        }

        private sealed class ServerCallbackData : CallbackDataBase
        {
            public ServerCallbackData(
                ProtocolVersion version,
                OnProtocolNegotiated userCallback, 
                OnDataTransfered onDataTransfered, 
                byte[] transferData, 
                ConnectionToken connectionToken,
                ServerError versionNegotiationStatus)
                : base(version, userCallback, onDataTransfered, transferData, connectionToken, versionNegotiationStatus)
            {
            }

            public override ServerError IsPeersCompatible()
            {
                ushort magic = DataUtils.ReadWord(DataBuffer, MagicOffset);

                logger.TraceFormat("Received protocol header (magic): {0:X}", magic);

                if (magic != MagicNumber)
                {   
                    if (magic == GatewayMagicNumber)
                    {
                        logger.DebugFormat("Received gateway wrong format header, rejecting the connection");

                        return StoreVersionNegotiationStatus(ServerError.GatewayWrongFormat);
                    }

                    logger.InfoFormat(
                        "Received incompatible protocol header '{0:X}', rejecting the connection",
                        magic);

                    return StoreVersionNegotiationStatus(ServerError.SoftwareVersionIsIncompatible);
                }

                ProtocolVersion peerVersion = ExtractProtocolVersionVersion(DataBuffer);
                
                logger.TraceFormat(
                    "Received peer protocol version: {0}, local version: {1}",
                    peerVersion,
                    CurrentVersion);

                if (peerVersion < CurrentVersion)
                {
                    logger.DebugFormat(
                        "Received peer protocol version: {0}, upgrade is needed",
                        peerVersion);

                    if (peerVersion < FirstVersionSupportingConnectionToken)
                    {
                        return StoreVersionNegotiationStatus(ServerError.SoftwareVersionIsTooOld);
                    }

                    return StoreVersionNegotiationStatus(ServerError.SoftwareVersionNeedUpgrade);
                }
                else if (peerVersion > CurrentVersion)
                {
                    logger.DebugFormat("Received peer protocol version: {0}, rejecting", peerVersion);

                    return StoreVersionNegotiationStatus(ServerError.SoftwareVersionRejected);
                }

                return StoreVersionNegotiationStatus(ServerError.Success);
            }
        }

        private sealed class ClientCallbackData : CallbackDataBase
        {
            public ClientCallbackData(
                ProtocolVersion version,
                OnProtocolNegotiated userCallback, 
                OnDataTransfered internalCallback, 
                byte[] transferData, 
                ConnectionToken connectionToken,
                ServerError versionNegotiationStatus)
                : base(version, userCallback, internalCallback, transferData, connectionToken, versionNegotiationStatus)
            {
            }

            /// <summary>
            /// Uses the same magic checks as the server judgement but reverses the version outcome.
            /// A newer peer means this side needs an upgrade, an older peer is rejected, and there
            /// is no too-old threshold.
            /// </summary>
            public override ServerError IsPeersCompatible()
            {
                ushort magic = DataUtils.ReadWord(DataBuffer, MagicOffset);

                logger.TraceFormat("Received protocol header (magic): {0:X}", magic); 

                if (magic != MagicNumber)
                {
                    if (magic == GatewayMagicNumber)
                    {
                        logger.DebugFormat("Received gateway wrong format header, rejecting the connection");

                        return StoreVersionNegotiationStatus(ServerError.GatewayWrongFormat);
                    }

                    logger.InfoFormat(
                        "Received incompatible protocol header '{0:X}', rejecting the connection",
                        magic);

                    return StoreVersionNegotiationStatus(ServerError.SoftwareVersionIsIncompatible);
                }

                ProtocolVersion peerVersion = ExtractProtocolVersionVersion(DataBuffer);

                logger.TraceFormat(
                    "Received peer protocol version: {0}, local version: {1}",
                    peerVersion,
                    CurrentVersion);

                if (peerVersion > CurrentVersion)
                {
                    logger.DebugFormat(
                        "Received peer protocol version: {0}, upgrade is needed", peerVersion);

                    return StoreVersionNegotiationStatus(ServerError.SoftwareVersionNeedUpgrade);
                }
                else if (peerVersion < CurrentVersion)
                {
                    logger.DebugFormat("Received peer protocol version: {0}, rejecting", peerVersion);

                    return StoreVersionNegotiationStatus(ServerError.SoftwareVersionRejected);
                }

                return StoreVersionNegotiationStatus(ServerError.Success);
            }
        }

        /// <summary>
        /// The scheduled action passes the timer it is given on to OnTimerExpired, along with the
        /// logger context captured here. Reset arms the timer for 60000 ms.
        /// </summary>
        private ITimer CreateTimer(OnSendReceive callback, CallbackDataBase callbackData, ISocket socket)
        {
            ITimer timer = scheduler.Schedule(
                t => OnTimerExpired(callback, callbackData, t, socket),
                Ralsalia.Common.Logger.Logger.GetContext());

            timer.Reset(TimeSpan.FromMilliseconds(ExpirationTimer));

            return timer;
        }

        /// <summary>
        /// Sends whatever DataBuffer holds: the full negotiation buffer for the initiator, or magic
        /// plus version for the accepting side's reply. It logs only the version in both cases.
        /// </summary>
        private void SendVersion(ISocket socket, CallbackDataBase callbackData)
        {
            logger.VerboseFormat("Sending protocol version {0}", currentVersion);

            socket.SendAsync(
                callbackData.DataBuffer,
                "",
                callbackData.OnActionCompleted);
        }

        /// <summary>
        /// The timer is created before the receive starts so the completion lambda can capture it
        /// and stop it.
        /// </summary>
        private void ReceiveVersionWithTimeout(ISocket socket, CallbackDataBase callbackData)
        {
            logger.VerboseFormat("Receiving protocol version...");

            ITimer timer = CreateTimer(OnVersionReceived, callbackData, socket);

            try
            {
                socket.ReceiveAsync(
                    callbackData.DataBuffer,
                    "",
                    (sock, status, cookie, size) => OnVersionReceived(callbackData, timer, sock, status, cookie, size));
            }
            catch (Exception e)
            {
                // A synchronous failure from ReceiveAsync goes through the same completion guard
                // as an asynchronous one. The chain then reports NetworkError unless the timer has
                // already claimed the step.
                System.Net.Sockets.SocketError error = ExceptionUtils.ExtractSocketError(e);

                logger.DebugFormat("Receive version get error {0}", error);

                OnVersionReceived(callbackData, timer, socket, error, "", 0);
            }
        }

        /// <summary>
        /// Only the first of receive completion or timeout passes TryMarkCompleted; that caller
        /// stops and disposes the timer and moves the chain on, and the other returns without
        /// effect.
        /// </summary>
        protected virtual void OnVersionReceived(
            CallbackDataBase callbackData,
            ITimer timer,
            ISocket socket,
            System.Net.Sockets.SocketError status,
            object cookie,
            int size)
        {
            if (!callbackData.TryMarkCompleted())
            {
                return;
            }

            timer.Stop();
            timer.Dispose();

            callbackData.OnActionCompleted(socket, status, cookie, size);
        }

        private static void OnTimerExpired(
            OnSendReceive callback,
            CallbackDataBase callbackData,
            ITimer timer,
            ISocket socket)
        {
            logger.DebugFormat("Timeout expired for protocol negotiation");

            // Closing the socket is meant to make any pending receive end. The step is then
            // completed with TimedOut unless that receive has already completed it.
            socket.Close();

            // Passes null as cookie and 0 as size. OnActionCompleted maps TimedOut to
            // NetworkError, so the caller sees a network error on timeout.
            callback(callbackData, timer, socket, System.Net.Sockets.SocketError.TimedOut, null, 0);
        }

        /// <summary>
        /// Same timer pattern as ReceiveVersionWithTimeout, applied to the token-sized buffer.
        /// </summary>
        private void ReceiveTokenWithTimeout(ISocket socket, CallbackDataBase callbackData)
        {
            logger.VerboseFormat("Receiving connection token...");

            ITimer timer = CreateTimer(OnConnectionTokenReceived, callbackData, socket);

            socket.ReceiveAsync(
                callbackData.DataBuffer,
                "",
                (sock, status, cookie, size) => OnConnectionTokenReceived(
                    callbackData,
                    timer,
                    sock,
                    status,
                    cookie,
                    size));
        }

        /// <summary>
        /// Same completion guard as OnVersionReceived: only the first of completion or timeout
        /// proceeds.
        /// </summary>
        private static void OnConnectionTokenReceived(
            CallbackDataBase callbackData,
            ITimer timer,
            ISocket socket,
            System.Net.Sockets.SocketError status,
            object cookie,
            int size)
        {
            if (!callbackData.TryMarkCompleted())
            {
                return;
            }

            timer.Stop();
            timer.Dispose();

            callbackData.OnActionCompleted(socket, status, cookie, size);
        }

        private static byte[] CreateMagicBuffer()
        {
            byte[] buffer = new byte[MagicSize];

            DataUtils.WriteWord(MagicNumber, buffer, MagicOffset);

            return buffer;
        }

        /// <summary>
        /// Builds magic plus version, 2 + ProtocolVersion.Size bytes. It serves as the accepting
        /// side's whole reply and as the prefix of the initiator's buffer.
        /// </summary>
        private byte[] CreateVersionBuffer()
        {
            byte[] buffer = new byte[VersionOffset + ProtocolVersion.Size];

            Array.Copy(CreateMagicBuffer(), 0, buffer, MagicOffset, MagicSize);

            Array.Copy(currentVersion.ToBuffer(), 0, buffer, VersionOffset, ProtocolVersion.Size);

            return buffer;
        }

        /// <summary>
        /// Copies exactly ConnectionToken.Size bytes from the token's own buffer form.
        /// </summary>
        private static byte[] CreateConnectionTokenBuffer(ConnectionToken connectionToken)
        {
            var buffer = new byte[ConnectionToken.Size];

            Array.Copy(connectionToken.ToBuffer(), 0, buffer, 0, ConnectionToken.Size);

            return buffer;
        }

        /// <summary>
        /// Total length is VersionOffset + ProtocolVersion.Size + ConnectionToken.Size, with the
        /// token written at ConnectionTokenOffset right after the version.
        /// </summary>
        private byte[] CreateNegotiationBuffer(ConnectionToken connectionToken)
        {
            var buffer = new byte[VersionOffset + ProtocolVersion.Size + ConnectionToken.Size];

            Array.Copy(
                CreateVersionBuffer(),
                0,
                buffer,
                0,
                VersionOffset + ProtocolVersion.Size);

            Array.Copy(
                CreateConnectionTokenBuffer(connectionToken),
                0,
                buffer,
                ConnectionTokenOffset,
                ConnectionToken.Size);

            return buffer; 
        }
    }
}
