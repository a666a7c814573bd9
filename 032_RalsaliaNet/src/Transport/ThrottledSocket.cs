using System.Net;
using System.Net.Sockets;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Passes every send through the link's outgoing limiter before it reaches the wrapped socket,
    /// and every completed receive through the incoming limiter before its callback runs.
    /// </summary>
    public class ThrottledSocket : ISocket
    {
        private readonly ISocket socket;
        private readonly ILinkRateLimiter rateLimiter;

        public ThrottledSocket(ISocket socket, ILinkRateLimiter rateLimiter)
        {
            this.socket = socket;
            this.rateLimiter = rateLimiter;
        }

        public Socket Socket
        {
            get { return socket.Socket; }
        }

        public bool Connected
        {
            get { return socket.Connected; }
        }

        public void ConnectAsync(IPEndPoint endPoint, SocketCallback callback)
        {
            socket.ConnectAsync(endPoint, (s, status) => callback(this, status));
        }

        public void Shutdown()
        {
            socket.Shutdown();
        }

        public void BindAndListen(IPEndPoint endpoint, int backlog)
        {
            socket.BindAndListen(endpoint, backlog);
        }

        public void AcceptAsync(AcceptReadyCallback acceptReadyCallback)
        {
            socket.AcceptAsync(acceptReadyCallback);
        }

        public ISocket InitNewSocket(IRawSocket rawSocket)
        {
            ISocket accepted = socket.InitNewSocket(rawSocket);
            return accepted == null ? null : new ThrottledSocket(accepted, rateLimiter);
        }

        public void ReceiveAsync(byte[] buffer, object cookie, SocketTransmissionCallback callback)
        {
            ReceiveAsync(buffer, 0, buffer.Length, cookie, callback);
        }

        public void ReceiveAsync(byte[] buffer, int offset, int size, object cookie, SocketTransmissionCallback callback)
        {
            socket.ReceiveAsync(buffer, offset, size, cookie, (s, status, c, received) =>
            {
                if (status != SocketError.Success)
                {
                    callback(this, status, c, received);
                    return;
                }
                Pace(rateLimiter.In, received, () => callback(this, status, c, received));
            });
        }

        public void SendAsync(byte[] buffer, object cookie, SocketTransmissionCallback callback)
        {
            SendAsync(buffer, 0, buffer.Length, cookie, callback);
        }

        public void SendAsync(byte[] buffer, int offset, int size, object cookie, SocketTransmissionCallback callback)
        {
            Pace(rateLimiter.Out, size,
                () => socket.SendAsync(buffer, offset, size, cookie, (s, status, c, sent) => callback(this, status, c, sent)));
        }

        public void Close()
        {
            socket.Close();
        }

        public void Dispose()
        {
            socket.Dispose();
        }

        public override string ToString()
        {
            return socket.ToString();
        }

        /// <summary>
        /// Runs the action at once when the limiter lets the bytes through, or from the limiter's
        /// callback once the pacing delay is over.
        /// </summary>
        private static void Pace(IRateLimiter limiter, long bytes, System.Action action)
        {
            if (limiter.Pace(bytes, action) == AsyncPaceStatus.Completed)
            {
                action();
            }
        }
    }
}
