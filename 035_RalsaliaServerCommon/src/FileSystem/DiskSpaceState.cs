/*
 * Flag values describing disk space health, where MongoDiskSpace is combined with a base state to
 * mark the same level for the Mongo store.
 */
using System;

namespace Ralsalia.Server.Common.FileSystem {
	/// <summary>
	/// State of the disk space of a volume.
	/// </summary>
	[FlagsAttribute]
	[Serializable]
	public enum DiskSpaceState {
		EnoughDiskspace = 0x1,
		ExceedDiskSpaceWarningThreshold = 0x2,
		ExceedDiskSpaceCriticalThreshold = 0x4,

		/// <summary>
		/// For example, ExceedMongoDiskSpaceWarningThreshold is 0x2 | 0x8 = 0xA, so clearing 0x8
		/// leaves the plain warning level.
		/// </summary>
		MongoDiskSpace = 0x8,
		EnoughMongoDiskspace = EnoughDiskspace | MongoDiskSpace,
		ExceedMongoDiskSpaceWarningThreshold = ExceedDiskSpaceWarningThreshold | MongoDiskSpace,
		ExceedMongoDiskSpaceCriticalThreshold = ExceedDiskSpaceCriticalThreshold | MongoDiskSpace,
	}
}
