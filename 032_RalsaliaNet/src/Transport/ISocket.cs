/*
 * Wraps a socket with callback-based connect, listen, accept, send and receive. Completions come
 * back through SocketCallback, AcceptReadyCallback or SocketTransmissionCallback; the last returns
 * the caller's cookie and the number of bytes transferred. Each send and receive has two
 * overloads, one taking a whole buffer and one taking an offset and size. InitNewSocket turns an
 * accepted IRawSocket into an ISocket.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Ralsalia.Net.Transport
{
    public interface ISocket : IRawSocket, IDisposable
    {
        void ConnectAsync(IPEndPoint endPoint, 
            SocketCallback callback);

        void Shutdown();

        bool Connected { get; }

        void BindAndListen(IPEndPoint endpoint, int backlog);

        void AcceptAsync(AcceptReadyCallback acceptReadyCallback);

        ISocket InitNewSocket(IRawSocket rawSocket);

        void ReceiveAsync(byte[] buffer, object cookie, SocketTransmissionCallback callback);

        void ReceiveAsync(byte[] buffer, int offset, int size, object cookie, SocketTransmissionCallback callback);

        void SendAsync(byte[] buffer, object cookie, SocketTransmissionCallback callback);

        void SendAsync(byte[] buffer, int offset, int size, object cookie, SocketTransmissionCallback callback);
        void Close();
    }
}
