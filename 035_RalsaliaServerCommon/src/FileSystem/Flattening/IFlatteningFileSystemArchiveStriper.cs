using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.FileSystem.Flattening {
	/// <summary>
	/// A simple wrapper interface, that interacts seamlessly with the archive manager
	/// </summary>
	public interface IFlatteningFileSystemArchiveStriper {
		/// <summary>
		/// Gets the archived (committed) versions of this file system with its location.
		/// </summary>
		/// <remarks>
		/// Use this overload only when olds location is not important to you.
		/// </remarks>
		/// <returns></returns>
		IList<ArchiveLocationInfo> GetArchivedVersionsWithLocation();

		/// <summary>
		/// Remove an archive
		/// </summary>
		/// <returns></returns>
		bool RemoveArchive(IList<ArchiveLocationInfo> archivesToRemove);
	}
}
