using System;
using System.IO;
using System.Net;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Gateway
{
    /// <summary>
    /// Requests to a gateway's REST interface, "https://&lt;gateway&gt;:&lt;config port&gt;/&lt;entry&gt;": a
    /// request with data posts it (JSON), one without gets. The activation code goes with each
    /// request as its "Activation-Code" header.
    /// </summary>
    public class GatewayHttpsChannel : IGatewayHttpsChannel
    {
        private const int DefaultTimeout = 30000;

        private readonly GatewayServerNode gateway;
        private string activationCode;

        public GatewayHttpsChannel(GatewayServerNode gateway)
        {
            this.gateway = gateway;
            Timeout = DefaultTimeout;
        }

        /// <summary>
        /// In milliseconds.
        /// </summary>
        public int Timeout { get; set; }

        public GatewayServerNode Gateway
        {
            get { return gateway; }
        }

        public string ActivationCode
        {
            set { activationCode = value; }
        }

        public static string EntryPath(GatewayRestProtocol.GatewayRestEntry entry)
        {
            switch (entry)
            {
                case GatewayRestProtocol.GatewayRestEntry.Configuration:
                    return "configuration";
                case GatewayRestProtocol.GatewayRestEntry.Status:
                    return "status";
                default:
                    return "logon_message";
            }
        }

        public void SendRequestAsync(GatewayRestProtocol.GatewayRestEntry entry, string data, HandleResponse handler)
        {
            ThreadUtils.QueueWorkItem(() => Send(entry, data, handler));
        }

        private void Send(GatewayRestProtocol.GatewayRestEntry entry, string data, HandleResponse handler)
        {
            var request = (HttpWebRequest)WebRequest.Create(string.Format("https://{0}:{1}/{2}", gateway.Server, gateway.ConfigPort, EntryPath(entry)));
            request.Timeout = Timeout;
            if (activationCode != null)
            {
                request.Headers["Activation-Code"] = activationCode;
            }
            try
            {
                if (data != null)
                {
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    byte[] body = Encoding.UTF8.GetBytes(data);
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    handler(WebExceptionStatus.Success, (int)response.StatusCode, ReadBody(response));
                }
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                handler(e.Status, response == null ? 0 : (int)response.StatusCode, response == null ? null : ReadBody(response));
            }
        }

        private static string ReadBody(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
