using System;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Net.Transport
{
    public interface IChannel : IDisposable
	{
        /// <summary>
        /// Gets a token for a message; the token may be sent and returned in peer messages you want to correlate
        /// events.
        /// </summary>
        /// <param name="message"></param>
        /// <returns>A token that corresponds to the message.</returns>
        Token GetToken(IMessage message);

		/// <summary>
		/// Sends a message to the peer.
		/// </summary>
		void Send(IMessage message, Token token);

        /// <summary>
        /// Receiving happens one message at a time; call this again to get the next one.
        /// </summary>
        void ReceiveNextMessage();

        /// <summary>
        /// The callback fires once the channel has fully stopped.
        /// </summary>
        void Close(AbortCompletedCallback callback);

        void SetStatContext(long context);

        /// <summary>
        /// Limiter used to throttle traffic on this channel.
        /// </summary>
        ILinkRateLimiter RateLimiter
        {
            get;
        }

        /// <summary>
        /// Performs a transport probe between the client and the server. The options parameter
        /// contains the necessary configurations to perform the probe, and the callback delegate
        /// will be called after the probe is done.
        /// </summary>
        /// <param name="options">The options to use when probing.</param>
        /// <param name="callback">The callback that will be called after the probe is done.</param>
        void Probe(ProbeOptions options, OnProbeComplete callback);
    }
}
