/*
 * Creates a WCF client for IAdminApi whose binding comes from the AdminClientEndpoint
 * configuration, while its address is built from a host and port.
 */
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.PresentationShell
{
    internal class AdminApiProxy : ClientBase<IAdminApi>
    {
        private const string CONF_NAME = "AdminClientEndpoint";

        public AdminApiProxy(string address)
            : base(CONF_NAME, new EndpointAddress(address))
        {
        }

        public IAdminApi AdminApiChannel
        {
            get { return Channel; }
        }

        public static string ConstructAddress(string host, int port)
        {
            // Passes host and port as one "host:port" string.
            return NetUtils.ConstructMgmtAddress(host + ":" + port);
        }
    }
}
