/*
 * Exposes the underlying System.Net.Sockets.Socket that ISocket extends.
 */
using System.Net.Sockets;

namespace Ralsalia.Net.Transport
{
    public interface IRawSocket
    {
        Socket Socket { get; }
    }
}
