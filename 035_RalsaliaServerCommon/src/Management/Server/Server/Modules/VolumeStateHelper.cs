namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// Takes the CVDs whose volume is not mounted out of an assignment before it is validated:
    /// they leave the requested ids and the CVD list and join the blocked list, so they get a
    /// blocked assignment as the CVDs the caller blocked do.
    /// </summary>
    public static class VolumeStateHelper
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VolumeStateHelper));

        public static void BlockCvdsWithNonAccessibleVolume(IList<PvdId> cvdIds, IList<Pvd> blocked, IList<Pvd> cvds)
        {
            BlockCvdsWithNonAccessibleVolume(cvdIds, blocked, cvds, null);
        }

        public static void BlockCvdsWithNonAccessibleVolume(IList<PvdId> cvdIds, IList<Pvd> blocked, IList<Pvd> cvds, ImageIdentifier biIdentifier)
        {
            foreach (Pvd cvd in cvds.Where(c => c.Volume == null || c.Volume.State != VolumeState.Mounted).ToList())
            {
                logger.InfoFormat("CVD {0} is blocked from the assignment of {1}: its volume is not mounted", cvd.PvdId, biIdentifier);
                cvds.Remove(cvd);
                cvdIds.Remove(cvd.PvdId);
                blocked.Add(cvd);
            }
        }
    }
}
