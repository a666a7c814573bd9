/*
 * WolClient sends a datagram through BroadcastClient, a UdpClient subclass that can turn on the
 * socket's broadcast option.
 */
using System.Net;
using System.Net.Sockets;

namespace Ralsalia.Common.WakeOnLan
{
    public class WolClient : IWolClient
    {
        private readonly BroadcastClient client;

        public WolClient()
        {
            client = new BroadcastClient();
        }

        /// <summary>
        /// Connect must come first: it sets Active, without which the broadcast option is not
        /// applied, and it fixes the destination used by the two-argument Send. The same client is
        /// reconnected on every call.
        /// </summary>
        public int Send(byte[] dgram, int bytes, IPEndPoint endPoint)
        {
            client.Connect(endPoint);
            client.SetClientToBrodcastMode();
            return client.Send(dgram, bytes);
        }
    }

    public class BroadcastClient : UdpClient
    {
        public BroadcastClient()
            : base()
        {
        }

        public void SetClientToBrodcastMode()
        {
            // Does nothing when the client is not connected.
            if (this.Active)
                this.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
        }
    }
}
