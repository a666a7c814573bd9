using System;
using System.Collections.Generic;
using Ralsalia.Net.Transport;

namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// This interface  is used by the NetShaper component to create probe messages and parse probe result messages.
    /// </summary>
    public interface IProbeHandler : IDisposable
    {
        /// <summary>
        /// Creates request messages that can be sent when doing a probe. The list must contain at least
        /// a single item.
        /// </summary>
        /// <param name="options">The options to create the probe with.</param>
        /// <param name="callback">Callback to be called when the probe is completed.</param>
        /// <returns>
        /// A list of messages to be sent on sampling an endpoint. The list must contain at least
        /// a single item.
        /// </returns>
        IList<IMessage> CreateProbeRequests(ProbeOptions options, OnProbeComplete callback);

        /// <summary>
        /// Creates a response for the respective probe request message.
        /// </summary>
        /// <param name="request">The request message to create a response for</param>
        /// <returns>The created probe response message</returns>
        IMessage CreateProbeResponse(IMessage request);

        /// <summary>
        /// Handles a failure during a probe request.
        /// </summary>
        /// <param name="request">The request that caused the failure</param>
        void HandleProbeRequestFailure(IMessage request);

        /// <summary>
        /// Handles the response for a probe and allows to consume the sampled data.
        /// </summary>
        /// <param name="response">The response to handle.</param>
        void HandleProbeResponse(IMessage response);
    }
}
