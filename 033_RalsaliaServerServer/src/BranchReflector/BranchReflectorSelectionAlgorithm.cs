using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Net.BranchReflector
{
    /// <summary>
    /// Orders the active branch reflectors for a client, nearest first: the reflector it used last
    /// (which holds what it already cached for the client), then those in the client's subnet, then
    /// those in its AD site, then the rest, each group in the order given.
    /// </summary>
    public class BranchReflectorSelectionAlgorithm
    {
        private readonly AgentInformation clientInfo;
        private readonly AgentInformation previousProxy;

        public BranchReflectorSelectionAlgorithm(AgentInformation clientInfo, AgentInformation previousProxy)
        {
            this.clientInfo = clientInfo;
            this.previousProxy = previousProxy;
        }

        public IEnumerable<AgentInformation> SortBranchReflectors(IEnumerable<AgentInformation> reflectors)
        {
            return reflectors.OrderBy(Distance).ToList();
        }

        private int Distance(AgentInformation reflector)
        {
            if (previousProxy != null && previousProxy.CurrentAddress != null && previousProxy.CurrentAddress.Equals(reflector.CurrentAddress))
            {
                return 0;
            }
            if (clientInfo == null)
            {
                return 3;
            }
            if (clientInfo.CurrentAddress != null && reflector.CurrentAddress != null &&
                !string.IsNullOrEmpty(clientInfo.CurrentAddress.Subnet) && clientInfo.CurrentAddress.Subnet == reflector.CurrentAddress.Subnet)
            {
                return 1;
            }
            return !string.IsNullOrEmpty(clientInfo.Site) && clientInfo.Site == reflector.Site ? 2 : 3;
        }
    }
}
