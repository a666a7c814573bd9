using System;
using System.Net.Sockets;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Delegate called when a socket is connected.
    /// </summary>
    /// <param name="status">Error code</param>
    public delegate void SocketCallback(ISocket socket, SocketError status);

    /// <summary>
    /// Callback delegate that is called when a socket transmit operation is completed.
    /// </summary>
    /// <param name="success">Was the transmission successful</param>
    /// <param name="cookie">An object that is passed by the caller when enqueing a transmission
    /// operation</param>
    /// <param name="size">The size of the data that is transmitted</param>
    public delegate void SocketTransmissionCallback(ISocket socket, SocketError success, object cookie, int size);
}
