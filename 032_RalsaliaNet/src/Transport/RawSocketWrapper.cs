using System.Net.Sockets;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Simple wrapper for a .Net raw socket.
    /// </summary>
    /// <remarks>
    /// This wrappper is used when a new accept is requested, the result item when calling EndAccept 
    /// is a new socket rather than a network stream so we have a place to store it before it is passed
    /// through the interface.
    /// </remarks>
    public class RawSocketWrapper : IRawSocket
    {
        /// <summary>
        /// Get the underlying raw socket
        /// </summary>
        public Socket Socket 
        { 
            // Set only by the constructor.
            get; 
            private set;
        }

        /// <summary>
        /// initialize a new instance with a given socket passed by an API call.
        /// </summary>
        /// <param name="socket">Socket to wrap with this instance, no validation is taken on the socket.</param>
        public RawSocketWrapper(Socket socket)
        {
            this.Socket = socket;
        }
    }
}
