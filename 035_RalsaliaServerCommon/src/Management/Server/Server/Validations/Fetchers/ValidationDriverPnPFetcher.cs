using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Drivers;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    /// <summary>
    /// Like the profile fetcher, but loads the drivers of the profiles' folders too, so the device
    /// drivers that the driver store supplies can be matched against the device's hardware.
    /// </summary>
    public class ValidationDriverPnPFetcher : MappedDataFetcher
    {
        private readonly NHibernate.ISession session;
        private readonly IProfileStore profileStore;
        private readonly IOsManipulationMapUtil manipulationMapUtil;

        public ValidationDriverPnPFetcher(NHibernate.ISession session)
        {
            this.session = session;
            profileStore = ManagementEnvironment.GetProfileStore();
            manipulationMapUtil = ManagementEnvironment.CreateServerEnvironment().GetOsManipulationMapUtil();
        }

        protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
        {
            if (!extractedData.DriverStoreExists)
            {
                return;
            }

            var maps = new Dictionary<ContainerId, IDictionary<OSVersion, OSVersion>>();
            foreach (var info in extractedData.Info)
            {
                var device = info.Device ?? (info.Cvd == null ? null : info.Cvd.Container);
                if (device != null && !maps.ContainsKey(device.ContainerId))
                {
                    var desiredBase = info.AssignmentData == null ? null : info.AssignmentData.DesiredBaseImage;
                    maps.Add(device.ContainerId, manipulationMapUtil.GetUniversalOsManipulationMap(info.Device, info.Cvd, desiredBase));
                }
            }

            IDictionary<ContainerId, IList<Profile>> profiles = profileStore.CalculateContainerProfiles(session, maps, true);

            foreach (var info in extractedData.Info)
            {
                var device = info.Device ?? (info.Cvd == null ? null : info.Cvd.Container);
                IList<Profile> deviceProfiles;
                if (device != null && profiles.TryGetValue(device.ContainerId, out deviceProfiles))
                {
                    info.Profiles = deviceProfiles;
                }
            }
        }
    }
}
