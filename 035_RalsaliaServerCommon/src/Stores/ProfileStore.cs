using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Stores
{
    /// <summary>
    /// The driver profiles of devices: a profile belongs to each device its filter selects, its OS
    /// conditions taken through the device's OS map (a device about to get another OS gets the
    /// profiles of that OS). A device matching no profile has an empty list.
    /// </summary>
    public class ProfileStore : IProfileStore
    {
        private readonly ICommonStorageOperations operations;

        public ProfileStore(ICommonStorageOperations operations)
        {
            this.operations = operations;
        }

        public IList<Profile> CalculateContainerProfiles(ISession session, ContainerId containerId)
        {
            return CalculateContainerProfiles(session, new[] { containerId }, new Dictionary<OSVersion, OSVersion>(), true)[containerId];
        }

        public IDictionary<ContainerId, IList<Profile>> CalculateContainerProfiles(ISession session, IEnumerable<ContainerId> containerIds,
                                                                                  IDictionary<OSVersion, OSVersion> osManipulationMap, bool fetchFolders)
        {
            return Calculate(session, containerIds.ToList(), osManipulationMap, operations.GetProfiles(session, fetchFolders));
        }

        public IDictionary<ContainerId, IList<Profile>> CalculateContainerProfiles(ISession session, IDictionary<ContainerId, IDictionary<OSVersion, OSVersion>> osManipulationMaps)
        {
            return CalculateContainerProfiles(session, osManipulationMaps, false);
        }

        public IDictionary<ContainerId, IList<Profile>> CalculateContainerProfiles(ISession session, IDictionary<ContainerId, IDictionary<OSVersion, OSVersion>> osManipulationMaps,
                                                                                  bool fetchDrivers)
        {
            IList<Profile> profiles = fetchDrivers ? operations.GetProfilesWithDrivers(session) : operations.GetProfiles(session, true);
            var result = new Dictionary<ContainerId, IList<Profile>>();
            foreach (KeyValuePair<ContainerId, IDictionary<OSVersion, OSVersion>> map in osManipulationMaps)
            {
                result[map.Key] = Calculate(session, new List<ContainerId> { map.Key }, map.Value, profiles)[map.Key];
            }
            return result;
        }

        private IDictionary<ContainerId, IList<Profile>> Calculate(ISession session, IList<ContainerId> containerIds,
                                                                  IDictionary<OSVersion, OSVersion> osManipulationMap, IList<Profile> profiles)
        {
            var result = new Dictionary<ContainerId, IList<Profile>>();
            foreach (ContainerId containerId in containerIds)
            {
                result[containerId] = new List<Profile>();
            }
            if (containerIds.Count == 0)
            {
                return result;
            }
            foreach (Profile profile in profiles)
            {
                foreach (ContainerId containerId in operations.FilterContainersMatchingProfile(session, containerIds, profile, osManipulationMap))
                {
                    result[containerId].Add(profile);
                }
            }
            return result;
        }

        /// <summary>
        /// The logical ids of the enabled drivers in the folders of the device's profiles.
        /// </summary>
        public IList<Signature> GetDriverLogicalIdsByDevice(ISession session, ContainerId containerId)
        {
            var maps = new Dictionary<ContainerId, IDictionary<OSVersion, OSVersion>> { { containerId, new Dictionary<OSVersion, OSVersion>() } };
            return CalculateContainerProfiles(session, maps, true)[containerId]
                .SelectMany(p => p.Folders).SelectMany(f => f.Drivers)
                .Where(d => d.Enabled).Select(d => d.LogicalId).Distinct().ToList();
        }

        public bool DriverStoreExists(ISession session)
        {
            return operations.CountProfiles(session) > 0;
        }
    }
}
