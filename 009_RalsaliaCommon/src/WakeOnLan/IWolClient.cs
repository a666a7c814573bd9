using System.Net;
using System.Net.Sockets;

namespace Ralsalia.Common.WakeOnLan
{
    // Extracted from the BCL to allow for proper unit testing
    public interface IWolClient
    {
        /// <summary>
        /// Same shape as UdpClient.Send: the datagram, the number of bytes to send and the target
        /// endpoint.
        /// </summary>
        int Send(byte[] dgram, int bytes, IPEndPoint endPoint);
    }
}
