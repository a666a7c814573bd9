/*
 * Works out which profiles apply to containers inside a caller's NHibernate session. It also lists
 * driver logical ids for a device and checks whether a driver store exists.
 */
using System.Collections.Generic;
using NHibernate;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Stores
{
    public interface IProfileStore
    {
        IList<Entities.Profile> CalculateContainerProfiles(ISession session, ContainerId containerId);
        /// <summary>
        /// The batch overloads map each ContainerId to its profile list. This one uses one OS
        /// version map for all containers, and fetchFolders controls what is loaded.
        /// </summary>
        IDictionary<ContainerId, IList<Entities.Profile>> CalculateContainerProfiles(ISession session, IEnumerable<ContainerId> containerIds, IDictionary<OSVersion, OSVersion> osManipulationMap, bool fetchFolders);
        /// <summary>
        /// Here each container has its own OS version map.
        /// </summary>
        IDictionary<ContainerId, IList<Entities.Profile>> CalculateContainerProfiles(ISession session, IDictionary<ContainerId, IDictionary<OSVersion, OSVersion>> osManipulationMaps);
        IDictionary<ContainerId, IList<Entities.Profile>> CalculateContainerProfiles(ISession session, IDictionary<ContainerId, IDictionary<OSVersion, OSVersion>> osManipulationMaps, bool fetchDrivers);
        IList<Signature> GetDriverLogicalIdsByDevice(ISession session, ContainerId containerId);
        bool DriverStoreExists(ISession session);
    }
}
