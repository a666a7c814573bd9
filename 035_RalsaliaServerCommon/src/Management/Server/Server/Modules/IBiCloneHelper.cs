/*
 * Contract for cloning a base image when needed, either for one identifier on a volume or for
 * several CVDs.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IBiCloneHelper
    {
        bool CloneBiIfNeeded(ImageIdentifier biIdentifier, Volume volume);
        IList<Pvd> CloneBiIfNeeded(IEnumerable<Pvd> cvds, BaseImage baseImage);
    }
}
