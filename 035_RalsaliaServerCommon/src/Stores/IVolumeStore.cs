namespace Ralsalia.Server.Common.Stores
{
    using System.Collections.Generic;

    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// Volumes are addressed by integer id. Removing and unmounting take a caller-supplied
    /// IVolumeMounter and a list of ids, and removal may throw BusinessException.
    /// GetAnotherActiveVolumeWithMaxFreeSpace looks past the given volume and may return null, so
    /// callers must check. SpreadOnVolumes maps each chosen volume to the number of devices placed
    /// on it.
    /// </summary>
    public interface IVolumeStore
	{
		/// <summary>
		/// Finds the next volume with another that is active.
		/// </summary>
		/// <param name="volumeId">The volume id.</param>
		/// <returns>next volume, can be null</returns>
		Volume GetAnotherActiveVolumeWithMaxFreeSpace(int volumeId);

		/// <summary>
		/// Removes the volumes.
		/// </summary>
		/// <param name="volumeMounter">The device mounter.</param>
		/// <param name="volumesIds">The volumes ids.</param>
		/// <exception cref="Ralsalia.Common.BusinessException"></exception>
		void RemoveVolumes(IVolumeMounter volumeMounter, IList<int> volumesIds);

		/// <summary>
		/// Unmounts the volumes.
		/// </summary>
		/// <param name="volumeMounter">The device mounter.</param>
		/// <param name="volumesIds">The volumes ids.</param>
		void UnmountVolumes(IVolumeMounter volumeMounter, IList<int> volumesIds);

		/// <summary>
		/// Writes identification Guid to the volume file.
		/// </summary>
		/// <param name="volumeMounter">The device mounter.</param>
		/// <param name="volume">The volume.</param>
		void WriteStorageGuidToVolume(IVolumeMounter volumeMounter, Volume volume);

		/// <summary>
		/// Create new volume instance and stores it.
		/// </summary>
		/// <param name="volumeId">The volume id.</param>
		/// <param name="majorCode">The major code.</param>
		/// <returns></returns>
        Volume AllocateSingleVolume(int volumeId, ServerEventMajorCode majorCode);

        /// <summary>
		/// Spreads the devices on all volumes.
		/// </summary>
		/// <param name="devicesCount">The devices count.</param>
		/// <param name="majorCode">The major code.</param>
		/// <returns></returns>
        Dictionary<Volume, int> SpreadOnVolumes(int devicesCount, ServerEventMajorCode majorCode);
    }
}
