using log4net.Core;
using Ralsalia.Common.SerializedObjects;
using System.Threading;

namespace Ralsalia.Server.Common.Gateway {
    /// <summary>
    /// Requests are asynchronous and report back only through the HandleResponse callback.
    /// ActivationCode is write-only and cannot be read back, so set it before sending for requests
    /// to carry it. No unit is stated for Timeout.
    /// </summary>
    public interface IGatewayHttpsChannel {
        /// <summary>
        /// Sends the request and gets a response from the corresponding gateway in asynchronous mode.
        /// Please note that this function won't update the server with gateway's session state, this should be done by the caller
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="data"></param>
        void SendRequestAsync(GatewayRestProtocol.GatewayRestEntry entry, string data, HandleResponse handler);

        /// <summary>
        /// Gets or sets the request timeout
        /// </summary>
        int Timeout { get; set;  }

        /// <summary>
        /// Gets the gateway node
        /// </summary>
        /// <returns></returns>
        GatewayServerNode Gateway { get; }

        /// <summary>
        /// Sets the activation code to be sent to the gateway with each request
        /// </summary>
        /// <param name="activationCode"></param>
        string ActivationCode { set; }
    }
}
