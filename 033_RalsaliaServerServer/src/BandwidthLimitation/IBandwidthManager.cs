/*
 * Declares applying a list of subnet limit rules, and applying limits to one newly connected
 * device by its container id.
 */
using System.Collections.Generic;

using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Server.BandwidthLimitation
{
    public interface IBandwidthManager
    {
        void ApplyLimitations(IList<SubnetBandwidthLimit> rules);
    
        void ApplyLimitationsOnNewlyConnectedClient(ContainerId deviceId);
    }
}
