using System.Net;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent
{
    /// <summary>
    /// The pair of sockets a channel to the server is built on, both for the same end point: one
    /// for control messages and one for data.
    /// </summary>
    public class RawConnections
    {
        public RawConnections(IPEndPoint endPoint, ISocket controlSocket, ISocket dataSocket)
        {
            EndPoint = endPoint;
            ControlSocket = controlSocket;
            DataSocket = dataSocket;
        }

        public IPEndPoint EndPoint { get; private set; }

        public ISocket ControlSocket { get; private set; }

        public ISocket DataSocket { get; private set; }
    }
}
