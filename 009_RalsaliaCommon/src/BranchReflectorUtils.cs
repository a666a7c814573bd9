using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common
{
    /// <summary>
    /// Utility class for branch reflector.
    /// </summary>
    public static class BranchReflectorUtils
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorUtils));

        /// <summary>
        /// Gets the reflector addr that is in the same subnet as the given network interface addr.
        /// If none of the reflector addresses is in a direct connection to the given source address,
        /// tries to match by site.
        /// </summary>
        /// <param name="local">The local network interface unicast information.</param>
        /// <param name="localSite">(may be null) The local Active Directory site.</param>
        /// <param name="reflector">The reflector information.</param>
        /// <returns></returns>
        public static string GetCloseEnoughAddress(UnicastIPAddressInformation local, string localSite, AgentInformation reflector)
        {
            if (local == null)
            {
                return null;
            }

            // Return the first listening address that is in the same subnet as the local address
            foreach (AddressItem addr in reflector.LocalAddresses)
            {
                logger.TraceFormat("Checking address: {0} (accepts connections: {1})", addr.Address, addr.AcceptsConnections);
                // Parse throws on a malformed Address or Subnet string, and the exception reaches
                // the caller.
                if (addr.AcceptsConnections && NetUtils.IsInSameSubnet(local.Address, local.IPv4Mask, IPAddress.Parse(addr.Address), IPAddress.Parse(addr.Subnet)))
                {
                    return addr.Address;
                }
            }

            if (IsSameSite(localSite, reflector.Site))
            {
                logger.TraceFormat("Checking AD site: local: {0}, remote: {1}", localSite, reflector.Site);
                // Any listening address is returned on a site match, even one in another subnet.
                return FindListeningAddress(reflector);
            }

            return null;
        }

        /// <summary>
        /// Checks whether both sites are not null and equals (ignoring casing)
        /// </summary>
        public static bool IsSameSite(string local, string remote)
        {
            if (string.IsNullOrEmpty(local))
            {
                return false;
            }

            if (string.IsNullOrEmpty(local))
            {
                return false;
            }

            // Equals with a null remote returns false, so a missing remote site never matches.
            return local.Equals(remote, StringComparison.OrdinalIgnoreCase);
        }

        private static string FindListeningAddress(AgentInformation reflector)
        {
            foreach (AddressItem addressItem in reflector.LocalAddresses)
            {
                if (addressItem.AcceptsConnections)
                {
                    return addressItem.Address;
                }
            }
            return null;
        }

        public static IList<string> ToAddressList(AgentInformation agentInfo)
        {
            IList<string> destIps = new List<string>();

            foreach (var destAddr in agentInfo.LocalAddresses)
            {
                destIps.Add(AddrToString(agentInfo, destAddr));
            }

            return destIps;
        }

        public static string AddrToString(AgentInformation agentInfo, AddressItem addressItem)
        {
            return addressItem.Address + ":" + agentInfo.ListeningPort;
        }

    }
}
