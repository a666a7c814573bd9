/*
 * Completion signature for an accept: a socket error status plus the accepted raw socket.
 */
using System.Net.Sockets;

namespace Ralsalia.Net.Transport
{
    public delegate void AcceptReadyCallback(SocketError status, IRawSocket rawSocket);
}
