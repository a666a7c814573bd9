using System;
using Ralsalia.Common;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// Stops preparing a request with the status the client is to be answered with.
    /// </summary>
    public class ServerStatusException : Exception
    {
        public ServerStatusException(ServerError serverStatus)
            : base(serverStatus.ToString())
        {
            ServerStatus = serverStatus;
        }

        public ServerError ServerStatus { get; private set; }
    }
}
