namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// Names, for a fault, the requested elements that an operation did not get done: devices and
    /// layers by their ids, CVDs by their names.
    /// </summary>
    public static class ObjectSelector
    {
        public static IList<string> SelectFailedContainers(IList<ContainerId> requested, IList<Container> done)
        {
            return requested.Where(id => done.All(c => !id.Equals(c.ContainerId))).Select(id => id.ToString()).ToList();
        }

        public static IList<string> SelectFailedCvds(IList<Pvd> requested, IList<Pvd> done)
        {
            return requested.Where(p => done.All(d => !p.PvdId.Equals(d.PvdId))).Select(p => p.Name).ToList();
        }

        public static IList<string> SelectFailedBis(IList<ImageIdentifier> requested, IList<BaseImage> done)
        {
            return requested.Where(id => done.All(b => !id.Equals(b.GetImageIdentifier()))).Select(id => id.ToString()).ToList();
        }
    }
}
