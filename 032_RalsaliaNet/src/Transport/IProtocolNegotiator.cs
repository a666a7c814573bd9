using Ralsalia.Common;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Delegate that is called when the protocol is negotiated between two peers.
    /// </summary>
    /// <param name="socket">The socket that successfully negotiated.</param>
    /// <param name="status">The server error</param>
    /// <param name="connectionToken">A token that represents the connection</param>
    public delegate void OnProtocolNegotiated(ISocket socket, ServerError status, ConnectionToken connectionToken);

    /// <summary>
    /// Interface for protocol negotiation process. The interfaces lets a node to initiate or
    /// accept a specific protocol negotiation process with another peer.
    /// </summary>
    public interface IProtocolNegotiator
    {
        /// <summary>
        /// This method starts a protocol negotiation process using the given socket and begins
        /// requesting to use the given protocol factory. If the protocol is accepted
        /// by the other peer, then the given callback will be called when the protocol is successful.
        /// </summary>
        /// <param name="socket">The socket to negotiate on.</param>
        /// <param name="onProtocolNegotiated">Callback to be called when the negotiation is successful</param>
        /// <param name="connectionToken">A connection token described the connection</param>
        void InitiateProtocolNegotiation(ISocket socket, OnProtocolNegotiated onProtocolNegotiated, ConnectionToken connectionToken);

        /// <summary>
        /// Syncronic method for accepting protocol negotiation. The method waits until all of the required
        /// messages to handle the protocol negotiation process are received, and then returns the callback.
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="onProtocolNegotiated"></param>
        void AcceptProtocolNegotiation(ISocket socket, OnProtocolNegotiated onProtocolNegotiated);
    }
}
