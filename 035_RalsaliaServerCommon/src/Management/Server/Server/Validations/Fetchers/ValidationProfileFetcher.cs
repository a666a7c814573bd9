/*
 * Computes the profiles for each validation entry's container. It builds an OS manipulation map
 * per container, sends all maps to the profile store in one call, and copies each returned profile
 * list back onto its entry. Nothing happens when no driver store exists, and Profiles is then left
 * unset. A container is taken from the entry's device when there is one, and otherwise from its
 * Cvd's container. Entries with neither get no profiles.
 */
using System.Collections.Generic;
using Ralsalia.Server.Common.Drivers;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
	public class ValidationProfileFetcher : MappedDataFetcher
	{
		private readonly NHibernate.ISession session;
		private readonly IProfileStore profileStore;
		private readonly IOsManipulationMapUtil manipulationMapUtil;

		public ValidationProfileFetcher(NHibernate.ISession session)
		{
			this.session = session;
			this.profileStore = ManagementEnvironment.GetProfileStore();
			this.manipulationMapUtil = ManagementEnvironment.CreateServerEnvironment().GetOsManipulationMapUtil();
		}

		protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
		{
			if (!extractedData.DriverStoreExists)
			{
				return;
			}

			IDictionary<ContainerId, IDictionary<OSVersion, OSVersion>> containerProfiles = new Dictionary<ContainerId, IDictionary<OSVersion, OSVersion>>();

			for (var i = 0; i < extractedData.Info.Count; i++)
			{
				var info = extractedData.Info[i];
				if (info.Device != null)
				{
					// With RestoreUserData set, the map is built from the device alone, ignoring
					// the Cvd and the desired base image. The flag is read from the request, since
					// the plain copy onto the entries runs only after the database fetchers.
					if (CustomValidationUtils.IsFlagSet(dataToFetch.Info[i].CustomValidationFlags, CustomValidationFlags.RestoreUserData))
					{
						// Dictionary.Add throws if two entries resolve to the same container id.
						containerProfiles.Add(info.Device.ContainerId, manipulationMapUtil.GetUniversalOsManipulationMap(info.Device, null, null));
					}
					else
					{
						// AssignmentData is read without a null check, so it must already be set
						// on the entry.
						containerProfiles.Add(info.Device.ContainerId, manipulationMapUtil.GetUniversalOsManipulationMap(info.Device, info.Cvd, info.AssignmentData.DesiredBaseImage));
					}
				}
				else if (info.Cvd != null && info.Cvd.Container != null)
				{
					containerProfiles.Add(info.Cvd.Container.ContainerId, manipulationMapUtil.GetUniversalOsManipulationMap(info.Device, info.Cvd, info.AssignmentData.DesiredBaseImage));
				}
			}

			IDictionary<ContainerId, IList<Profile>> profiles = profileStore.CalculateContainerProfiles(session, containerProfiles);

			foreach (var info in extractedData.Info)
			{
				if (info.Device != null)
				{
					// The device-then-Cvd choice mirrors the first loop so the keys match. The
					// indexer throws if the store's result lacks a container that was sent to it.
					info.Profiles = profiles[info.Device.ContainerId];
				}
				else if (info.Cvd != null && info.Cvd.Container != null)
				{
					info.Profiles = profiles[info.Cvd.Container.ContainerId];
				}
			}
		}
	}
}
