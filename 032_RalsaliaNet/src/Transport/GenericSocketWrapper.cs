/*
 * Wraps a System.Net.Sockets.Socket for asynchronous connect, accept, receive and send, reporting
 * results as SocketError codes through callbacks. Connect and accept run on the raw socket, while
 * receive and send go through the IAsyncStream supplied by InitNetworkStream, which therefore must
 * be called before either of them. Each operation creates a handler object whose OnComplete is the
 * async callback. OnComplete calls the matching End method, maps exceptions to SocketError values
 * and invokes the caller's callback exactly once unless the wrapper has been disposed. Dispose
 * sets the flag that every handler checks, closes the socket and balances the socket counter
 * raised by the constructor.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Stat;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    ///     This is an implementation of the ISocket using a direct Socket.
    /// </summary>
    public abstract class GenericSocketWrapper : ISocket, IRawSocket, IDisposable
    {
        #region Members

        /// <summary>
        ///     Logger instance for this class.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(GenericSocketWrapper));

        /// <summary>
        /// Network host
        /// </summary>
        protected const string Localhost = "localhost";

        /// <summary>
        ///     The remote end point of the socket.
        /// </summary>
        private readonly EndPoint remoteEndPoint;

        /// <summary>
        /// Shared with subclasses and handlers; Dispose also locks on it.
        /// </summary>
        protected readonly System.Net.Sockets.Socket socket;

        private readonly string host;

        /// <summary>
        /// Is a server-side socket
        /// </summary>
        private readonly bool isServerSocket;

        /// <summary>
        /// Set by InitNetworkStream; ReceiveAsync, SendAsync and the transmission handlers read and
        /// write only through it.
        /// </summary>
        private IAsyncStream netStream;

        /// <summary>
        /// Identifies the connection in exception data and in ToString. It is the remote end point
        /// text when one exists, otherwise it is filled from the stream, and it stays null if
        /// neither is available.
        /// </summary>
        private string idString;

        #endregion

        #region Constructor

        protected GenericSocketWrapper(System.Net.Sockets.Socket socket, string host, bool isServerSocket)
        {
            this.socket = socket;
            this.host = host;
            this.isServerSocket = isServerSocket;
            this.isGateway = false;

            // Set socket for better responsiveness
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 64 * 1024);
            // Both buffers are set to 64 KB, and KeepAlive lets the OS probe idle connections.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 64 * 1024);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

            remoteEndPoint = socket.RemoteEndPoint;
            idString = remoteEndPoint != null ? remoteEndPoint.ToString() : null;

            // Only non-server sockets are counted; Dispose decrements under the same condition, so
            // the counter tracks live non-server wrappers.
            if (!isServerSocket)
            {
                StatManager<CounterNames>.Instance.Increment(CounterNames.TotalNumberOfSockets);
            }
        }

        #endregion       

        /// <summary>
        /// Holds information regarding the nature of the socket - is it a gateway?
        /// </summary>
        private bool isGateway;
        public bool IsGateway
        {
            get { return this.isGateway; }
            set { this.isGateway = value; }
        }
        
        public void InitNetworkStream(IAsyncStream stream)
        {
            netStream = stream;
            // Only fills the id when the constructor found no remote end point, such as for a
            // socket that was not yet connected.
            if (this.idString == null)
            {
                this.idString = netStream.ToString();
            }
        }

        #region ISocket Members

        /// <summary>
        /// Drops everything from the first colon on; for example, "host:443" gives "host". The host
        /// must not be null, because ExtractHostName calls Contains on it.
        /// </summary>
        protected string Hostname
        {
            get { return ExtractHostName(host); }
        }

        /// <summary>
        /// Implemented by subclasses to turn a raw socket, such as the one an accept delivers in a
        /// RawSocketWrapper, into a full ISocket.
        /// </summary>
        public abstract ISocket InitNewSocket(IRawSocket rawSocket);

        /// <summary>
        ///     Connect to end point.
        /// </summary>
        /// <param name="endPoint"> Remote end point. </param>
        /// <param name="callback"> 
        /// A method with the prototype of <see cref="SocketCallback"/> to be called when
        /// the connection has been established.
        /// </param>
        public void ConnectAsync(IPEndPoint endPoint, SocketCallback callback)
        {
            // The subclass supplies the handler, so its CallEnd decides how the connect is
            // completed; the handler invokes the callback with this wrapper and the resulting
            // SocketError.
            var handler = CreateConnectHandler(callback);
            socket.BeginConnect(endPoint, handler.OnComplete, null);
        }

        /// <summary>
        /// Shutdown the socket connection
        /// </summary>
        public void Shutdown()
        {
            // Unlike Dispose, this does not check Connected and does not catch SocketException.
            socket.Shutdown(SocketShutdown.Both);
        }

        public bool Connected
        {
            get { return socket.Connected; }
        }

        /// <summary>
        ///     Bind socket to endpoint and listen for incoming connections.
        /// </summary>
        /// <param name="endpoint"> Socket end point to bind to. </param>
        /// <param name="backlog"> Listen queue size. </param>
        public void BindAndListen(IPEndPoint endpoint, int backlog)
        {
            // The end point and backlog are attached to the exception's Data before it is rethrown
            // with its original stack, so the log shows which bind failed.
            try
            {
                socket.Bind(endpoint);
                socket.Listen(backlog);
            }
            catch (Exception e)
            {
                e.Data["endpoint.Address"] = endpoint.Address;
                e.Data["endpoint.Port"] = endpoint.Port;
                e.Data["backlog"] = backlog;
                throw;
            }
        }

        /// <summary>
        ///     Accept connection.
        /// </summary>
        /// <param name="acceptReadyCallback"> Handler for incoming requests. </param>
        public void AcceptAsync(AcceptReadyCallback acceptReadyCallback)
        {
            var handler = new AcceptHandler(acceptReadyCallback, this);
            // The handler receives the accepted socket from EndAccept and passes it on as a
            // RawSocketWrapper; only one connection is accepted per call.
            this.socket.BeginAccept(handler.OnComplete, null);
        }

        /// <summary>
        ///     Receive data asynchronously.
        /// </summary>
        /// <param name="buffer"> Buffer to receive into. </param>
        /// <param name="cookie"> A cookie to pass to the callback. </param>
        /// <param name="callback"> 
        /// A method with the prototype of <see cref="SocketTransmissionCallback"/> to be 
        /// called when the receive operation has finished. 
        /// </param>
        public void ReceiveAsync(byte[] buffer, object cookie, SocketTransmissionCallback callback)
        {
            // Requests the whole buffer, so the callback fires only once buffer.Length bytes have
            // arrived or an error occurs.
            ReceiveAsync(buffer, 0, buffer.Length, cookie, callback);
        }

        /// <summary>
        ///     Receive data asynchronously.
        /// </summary>
        /// <param name="buffer"> Buffer to receive into. </param>
        /// <param name="offset"> The zero-based position in the buffer at which to begin storing the message. </param>
        /// <param name="size"> The amount of data to receive. </param>
        /// <param name="cookie"> A cookie to pass to the callback. </param>
        /// <param name="callback"> 
        /// A method with the prototype of <see cref="SocketTransmissionCallback"/> to be 
        /// called when the receive operation has finished. 
        /// </param>
        public void ReceiveAsync(byte[] buffer, int offset, int size, object cookie, SocketTransmissionCallback callback)
        {
            try
            {
                var handler = new ReceiveHandler(callback, this, cookie);
                // The receive state travels as the IAsyncResult's AsyncState, which is how
                // ReceiveHandler finds the buffer position on each partial read.
                var state = new ReceiveHandler.ReceiveState(buffer, offset, size);
                netStream.BeginRead(buffer, offset, size, handler.OnComplete, state);
            }
            catch (Exception e)
            {
                // Only exceptions thrown while starting the read reach here; failures during
                // completion are reported through the callback instead.
                e.Data["socket.RemoteEndPoint"] = idString;
                throw;
            }
        }

        /// <summary>
        ///     Send data asynchronously.
        /// </summary>
        /// <param name="buffer"> Buffer to send. </param>
        /// <param name="cookie"> A cookie to pass to the callback. </param>
        /// <param name="callback"> 
        /// A method with the prototype of <see cref="SocketTransmissionCallback"/> to be 
        /// called when the send operation has finished. 
        /// </param>
        public void SendAsync(byte[] buffer, object cookie, SocketTransmissionCallback callback)
        {
            SendAsync(buffer, 0, buffer.Length, cookie, callback);
        }

        /// <summary>
        ///     Send data asynchronously.
        /// </summary>
        /// <param name="buffer"> Buffer to send. </param>
        /// <param name="offset"> The zero-based position in the buffer at which to begin sending data. </param>
        /// <param name="length"> The number of bytes to send. </param>
        /// <param name="cookie"> A cookie to pass to the callback. </param>
        /// <param name="callback"> 
        /// A method with the prototype of <see cref="SocketTransmissionCallback"/> to be 
        /// called when the send operation has finished. 
        /// </param>
        public void SendAsync(byte[] buffer, int offset, int length, object cookie, SocketTransmissionCallback callback)
        {
            try
            {
                var handler = new SendHandler(callback, this, buffer, offset, length, cookie);
                // The cookie is passed as AsyncState, but SendHandler reports the cookie it stored
                // itself.
                netStream.BeginWrite(buffer, offset, length, handler.OnComplete, cookie);
            }
            catch (Exception e)
            {
                e.Data["socket.RemoteEndPoint"] = idString;
                throw;
            }
        }

        private bool disposed;

        /// <summary>
        /// Checked by every handler before completing, so operations that finish after Dispose
        /// never reach their callbacks.
        /// </summary>
        private bool Closed
        {
            get { return disposed; }
        }

        public void Close()
        {
            Dispose();
        }

        /// <summary>
        ///     Shutdown and close the socket.
        /// </summary>
        /// <remarks>
        ///     This method must not block, especially if the underlying socket was shut 
        ///     down due to connectivity failure.
        /// </remarks>
        public virtual void Dispose()
        {
            // A call that finds disposed already set returns without touching the counter or the
            // socket again.
            if (disposed)
            {
                return;
            }

            lock (socket)
            {
                disposed = true;
                if (!isServerSocket)
                {
                    StatManager<CounterNames>.Instance.Decrement(CounterNames.TotalNumberOfSockets);
                }

                // Shutdown is attempted only on a connected socket, and its failure is ignored so
                // that Close always runs.
                if (socket.Connected)
                {
                    try
                    {
                        socket.Shutdown(SocketShutdown.Both);
                    }
                    catch (SocketException)
                    {
                        // The peer may already have reset the connection; Close still runs.
                    }
                }

                socket.Close();
            }
        }

        /// <summary>
        ///     Basic class for handling asynchronous operations. Implement this calss in order to handler a specific 
        ///     asynchronous operation process. Derivatives must implement the <c>OnComplete</c> method.
        /// </summary>
        /// <remarks>
        ///     Since all the handlers and callback are executed within threads that are handled by the .Net framework,
        ///     these thread must never propagate exceptions back into the framework, doing so will cause the thread to 
        ///     unwind into the framework.
        /// </remarks>
        protected abstract class CallbackHandler
        {
            private readonly SocketCallback callback;
            protected readonly GenericSocketWrapper socket;

            protected CallbackHandler(SocketCallback callback, GenericSocketWrapper socket)
            {
                this.callback = callback;
                this.socket = socket;
            }

            protected GenericSocketWrapper Socket
            {
                get { return socket; }
            }

            /// <summary>
            /// Runs on a framework thread. The completion is ignored entirely if the wrapper was
            /// closed, so in that case the caller's callback is not invoked at all.
            /// </summary>
            public void OnComplete(IAsyncResult result)
            {
                if (socket.Closed)
                {
                    return;
                }

                try
                {
                    // Exceptions from CallEnd are turned into error codes: socket and I/O errors
                    // through ExtractSocketError, certificate and SSL stream failures into Fault
                    // with a log entry, and any other exception that ReThrowExceptionIfFatal lets
                    // through into Fault.
                    CallEnd(result);
                }
                catch (SocketException se)
                {
                    SafeErrorCallback(se.ExtractSocketError());
                    return;
                }
                catch (IOException ioe)
                {
                    SafeErrorCallback(ioe.ExtractSocketError());
                    return;
                }
                catch (InvalidRemoteCertificateException invalidRemoteCertificateException)
                {
                    logger.ErrorFormat("Exception caught during socket creation: " + invalidRemoteCertificateException.Message);
                    logger.Trace("Exception details:", invalidRemoteCertificateException);
                    SafeErrorCallback(SocketError.Fault);
                    return;
                }
                catch (RemotePartyClosedSslStreamException remotePartyClosedSslStreamException)
                {
                    logger.WarnFormat("Exception caught during socket creation: " + remotePartyClosedSslStreamException.Message);
                    logger.Trace("Exception details:", remotePartyClosedSslStreamException);
                    SafeErrorCallback(SocketError.Fault);
                    return;
                }
                catch (Exception e)
                {
                    // ReThrowExceptionIfFatal runs before logging, so exceptions it rethrows leave
                    // this method instead of producing an error callback.
                    e.ReThrowExceptionIfFatal();
                    logger.Error("Exception caught during socket creation: " + e.Message, e);
                    SafeErrorCallback(SocketError.Fault);
                    return;
                }
                

                // The success callback has its own try, so an exception thrown by the caller's
                // code is only logged and never triggers a second error callback.
                try
                {
                    callback(socket, SocketError.Success);
                }
                catch (Exception ex)
                {
                    ex.ReThrowExceptionIfFatal();
                    logger.Error("Exception caught in TcpSocketWrapper on callback invocation: " + ex.Message, ex);
                }
            }

            protected abstract void CallEnd(IAsyncResult result);

            /// <summary>
            /// Wraps the error notification the same way, so a throwing callback cannot escape onto
            /// the framework thread.
            /// </summary>
            private void SafeErrorCallback(SocketError errorCode)
            {
                try
                {
                    this.callback(socket, errorCode);
                }
                catch (Exception callbackException)
                {
                    callbackException.ReThrowExceptionIfFatal();
                    logger.ErrorFormat(
                        "Exception caught in TcpSocketWrapper on callback invocation after a Socket Exception {0}",
                        callbackException);
                }
            }
        }

        /// <summary>
        /// Subclasses choose the connect handler, so a subclass can end the connect and set up its
        /// own stream before the callback runs.
        /// </summary>
        protected abstract CallbackHandler CreateConnectHandler(SocketCallback callback);

        private class DisconnectHandler : CallbackHandler
        {
            public DisconnectHandler(SocketCallback callback, GenericSocketWrapper parentSocket) : base(callback, parentSocket)
            {
            }

            protected override void CallEnd(IAsyncResult result)
            {
                // Completes a BeginDisconnect on the inner System.Net.Sockets.Socket.
                this.socket.socket.EndDisconnect(result);
            }
        }

        /// <summary>
        /// Kept apart from CallbackHandler because the accept callback takes an error code and an
        /// IRawSocket rather than an ISocket.
        /// </summary>
        private class AcceptHandler
        {
            private readonly AcceptReadyCallback acceptReadyCallback;
            private readonly GenericSocketWrapper serverSocket;

            public AcceptHandler(AcceptReadyCallback acceptReadyCallback, GenericSocketWrapper serverSocket)
            {
                this.acceptReadyCallback = acceptReadyCallback;
                this.serverSocket = serverSocket;
            }

            public void OnComplete(IAsyncResult result)
            {
                if (serverSocket.Closed)
                {
                    return;
                }

                System.Net.Sockets.Socket newSocket;
                try
                {
                    // EndAccept returns a new socket for the accepted connection; the listening
                    // socket stays bound.
                    newSocket = serverSocket.socket.EndAccept(result);
                }
                catch (ObjectDisposedException)
                {
                    // EndAccept throws ObjectDisposedException when the listening socket was
                    // closed while the accept was pending; this is reported as Fault without a log
                    // entry.
                    SafeErrorCallback(SocketError.Fault);
                    return;
                }
                catch (SocketException se)
                {
                    logger.WarnFormat("Socket exception on accept: {0}", se.Message);
                    SafeErrorCallback(se.ExtractSocketError());
                    return;
                }
                catch (IOException ioe)
                {
                    logger.WarnFormat("IO exception on accept: {0}", ioe.Message);
                    SafeErrorCallback(ioe.ExtractSocketError());
                    return;
                }
                catch (Exception e)
                {
                    e.ReThrowExceptionIfFatal();
                    logger.Error("Exception caught on socket initialization.", e);
                    SafeErrorCallback(SocketError.Fault);
                    return;
                }


                try
                {
                    // The accepted socket is handed over raw, and on success the callback owns it.
                    this.acceptReadyCallback(SocketError.Success, new RawSocketWrapper(newSocket));
                }
                catch (Exception e)
                {
                    e.ReThrowExceptionIfFatal();
                    logger.Error("Exception caught on callback invocation.", e);
                }
            }

            private void SafeErrorCallback(SocketError errorCode)
            {
                try
                {
                    // The raw socket argument is null on every error path.
                    this.acceptReadyCallback(errorCode, null);
                }
                catch (Exception callbackException)
                {
                    callbackException.ReThrowExceptionIfFatal();
                    logger.ErrorFormat(
                        "Exception caught in TcpSocketWrapper on callback invocation after a Socket Exception {0}",
                        callbackException);
                }
            }
        }

        private abstract class SocketTransmissionHandler
        {
            protected readonly SocketTransmissionCallback callback;
            protected readonly GenericSocketWrapper socket;
            protected readonly object cookie;
            /// <summary>
            /// Logger context captured on the thread that starts the operation; completions restore
            /// it so their log lines carry the originator's context.
            /// </summary>
            protected readonly object logContext;

            protected SocketTransmissionHandler(SocketTransmissionCallback callback, GenericSocketWrapper socket, object cookie)
            {
                this.callback = callback;
                this.socket = socket;
                this.cookie = cookie;
                this.logContext = Logger.GetContext();
            }

            protected GenericSocketWrapper Socket
            {
                get { return socket; }
            }

            public virtual void OnComplete(IAsyncResult result)
            {
                object oldContext = Logger.GetContext();
                Logger.SetContext(this.logContext);

                try
                {
                    if (socket.Closed)
                    {
                        logger.VerboseFormat("Socket is closed, skipping onComplete notification");
                        return;
                    }

                    CompleteTransmitOperation(result);
                }
                finally
                {
                    // Restores whatever context the completion thread had, even when the
                    // completion throws.
                    Logger.SetContext(oldContext);
                }
            }

            /// <summary>
            /// Mirrors CallbackHandler.OnComplete, except that SocketException has no separate
            /// mapping and falls into Fault.
            /// </summary>
            private void CompleteTransmitOperation(IAsyncResult result)
            {
                int size;
                try
                {
                    size = CallEnd(result);
                }
                catch (IOException ioe)
                {
                    SafeErrorCallback(ioe.ExtractSocketError());
                    return;
                }
                catch(Exception ex)
                {
                    ex.ReThrowExceptionIfFatal();
                    logger.ErrorFormat("Exception caught in CallEnd {0}", ex);
                    SafeErrorCallback(SocketError.Fault);
                    return;
                }

                try
                {
                    callback(socket, SocketError.Success, cookie, size);
                }
                catch (Exception ex)
                {
                    // Fatal exceptions are rethrown with their stack; the rest are only logged, so
                    // a throwing callback does not turn a successful send into a reported error.
                    if (ex.IsExceptionFatal())
                    {
                        throw;
                    }
                    logger.ErrorFormat("Exception caught in TcpSocketWrapper on callback invocation {0}", ex);
                }
            }

            protected abstract int CallEnd(IAsyncResult result);

            protected void SafeErrorCallback(SocketError error)
            {
                try
                {
                    this.callback(socket, error, cookie, 0);
                }
                catch (Exception callbackException)
                {
                    callbackException.ReThrowExceptionIfFatal();
                    logger.ErrorFormat(
                        "Exception caught in TcpSocketWrapper on callback invocation after a Socket Exception {0}",
                        callbackException);
                }
            }
        }

        private class ReceiveHandler : SocketTransmissionHandler
        {
            public ReceiveHandler(SocketTransmissionCallback callback, GenericSocketWrapper socket, object cookie)
                : base(callback, socket, cookie)
            {
            }

            /// <summary>
            /// Overridden so that partial reads go through CompleteReceiveOperation and its retry
            /// logic instead of reporting after the first chunk.
            /// </summary>
            public override void OnComplete(IAsyncResult result)
            {
                object oldContext = Logger.GetContext();
                Logger.SetContext(this.logContext);

                try
                {
                    if (Socket.Closed)
                    {
                        logger.VerboseFormat("Socket is closed, skipping onComplete notification");
                        return;
                    }

                    CompleteReceiveOperation(result);
                }
                finally
                {
                    Logger.SetContext(oldContext);
                }
            }

            private void CompleteReceiveOperation(IAsyncResult result)
            {
                int bytesRead;
                try
                {
                    bytesRead = CallEnd(result);
                }
                catch (IOException ioe)
                {
                    SafeErrorCallback(ioe.ExtractSocketError());
                    return;
                }
                catch (Exception ex)
                {
                    ex.ReThrowExceptionIfFatal();
                    logger.ErrorFormat("Exception caught in CallEnd {0}", ex);
                    SafeErrorCallback(SocketError.Fault);
                    return;
                }

                // A completed read of zero bytes means the peer closed its side, reported as
                // Shutdown.
                if (bytesRead == 0) // 0 meaning FIN, no more data
                {
                    logger.TraceFormat("Socket returned zero bytes, other peer closed the connection");
                    SafeErrorCallback(SocketError.Shutdown);
                    return;
                }

                // ReceiveState is a struct, so this is an unboxed copy; RequestMoreData updates
                // the copy and passes it to the next read.
                var state = (ReceiveState)result.AsyncState;
                // Example: TotalSize 100 and a first read of 40 move Offset forward by 40 and
                // leave SizeLeft at 60; a second read of 60 is not less than SizeLeft, so the
                // callback runs with 100.
                if (bytesRead < state.SizeLeft)
                {
                    logger.VerboseFormat("Socket returned less data than requsted, requested={0}, returned={1}", state.SizeLeft, bytesRead);
                    RequestMoreData(state, bytesRead);
                    return;
                }

                try
                {
                    // The callback receives the full requested size, not the size of the last
                    // chunk.
                    callback(socket, SocketError.Success, cookie, state.TotalSize);
                }
                catch (Exception ex)
                {
                    if (ex.IsExceptionFatal())
                    {
                        throw;
                    }
                    logger.ErrorFormat("Exception caught in TcpSocketWrapper on callback invocation {0}", ex);
                }
            }

            private void RequestMoreData(ReceiveState state, int size)
            {
                state.Offset += size;
                state.SizeLeft -= size;

                try
                {
                    // Reads again into the rest of the same buffer, with this handler's OnComplete
                    // as the callback, so the chain continues until the buffer is full or an error
                    // occurs.
                    Socket.netStream.BeginRead(state.Buffer, state.Offset, state.SizeLeft, OnComplete, state);
                }
                catch (IOException e)
                {
                    SafeErrorCallback(e.ExtractSocketError());
                }
            }

            /// <summary>
            /// Tracks progress through one receive: Buffer and TotalSize are fixed, while Offset
            /// advances and SizeLeft shrinks as chunks arrive.
            /// </summary>
            public struct ReceiveState
            {
                public ReceiveState(byte[] buffer, int offset, int size) : this()
                {
                    Buffer = buffer;
                    Offset = offset;
                    TotalSize = size;
                    SizeLeft = size;
                }

                public byte[] Buffer { get; private set; }

                public int Offset { get; set; }

                public int SizeLeft { get; set; }

                public int TotalSize { get; private set; }
            }

            protected override int CallEnd(IAsyncResult result)
            {
                return Socket.netStream.EndRead(result);
            }
        }

        private class SendHandler : SocketTransmissionHandler
        {
            private readonly byte[] buffer;
            private readonly int offset;
            private readonly int length;

            public SendHandler(SocketTransmissionCallback callback, GenericSocketWrapper socket, byte[] buffer, int offset, int length, object cookie)
                : base(callback, socket, cookie)
            {
                this.buffer = buffer;
                this.offset = offset;
                this.length = length;
            }

            protected override int CallEnd(IAsyncResult result)
            {
                Socket.netStream.EndWrite(result);
                // EndWrite returns nothing, so a write that completes without throwing is reported
                // as the full requested length.
                return this.length;
            }
        }

        #endregion

        #region Extract socket info from endpoints and streams

        private static string ExtractHostName(string host)
        {
            if (!host.Contains(":"))
            {
                return host;
            }

            string[] parts = host.Split(':');
            return parts[0];
        }
        #endregion

        /// <summary>
        /// Returns null when neither a remote end point nor a stream was available to set idString.
        /// </summary>
        public override string ToString()
        {
            return idString;
        }

        public bool ConnectingGateway()
        {
            return this.IsGateway;
        }

        public System.Net.Sockets.Socket Socket
        {
            get { return this.socket; }
        }

    }
}
