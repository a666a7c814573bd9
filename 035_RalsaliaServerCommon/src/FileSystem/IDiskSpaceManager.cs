using Ralsalia.Common.SerializedObjects;
using System;

namespace Ralsalia.Server.Common.FileSystem {
	/// <summary>
	/// Represents an object which manages disk space (as per volume).
	/// An updated disk space health status of a volume is published periodically.
	/// </summary>
	public interface IDiskSpaceManager {
		/// <summary>
		/// Is invoked whenever a disk space state has changed
		/// </summary>
        event Action<Volume, DiskSpaceState, ulong> DiskSpaceEvent;

		/// <summary>
		/// Checks whether a given file system has enough room to store the given size
		/// </summary>
		/// <param name="volume"></param>
		/// <param name="requiredSize"></param>
		/// <returns></returns>
		bool HaveEnoughDiskspace(Volume volume, long requiredSize);

		/// <summary>
		/// Gets the current volume disk space state.
		/// </summary>
		/// <param name="volume"></param>
		/// <returns></returns>
		DiskSpaceState GetCurrentDiskSpaceState(Volume volume);
	}
}
