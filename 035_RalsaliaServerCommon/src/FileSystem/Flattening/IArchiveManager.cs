using Ralsalia.Common.SerializedObjects;
using System.Collections.Generic;
namespace Ralsalia.Server.Common.FileSystem.Flattening {
	/// <summary>
	/// Decides when a new archive is cut and how many archives and layers are kept. GetMaxArchives
	/// and GetMaxLayersExcludingArchives return uint, so zero is the smallest limit and no negative
	/// limit can be expressed.
	/// </summary>
	public interface IArchiveManager {
		/// <summary>
		/// Determines whether we should create a new archive, based on the last archive
		/// </summary>
		/// <param name="archives"></param>
		/// <param name="archiveConfig"></param>
		/// <returns></returns>
		bool ShouldCreateNewArchive(ArchiveLocationInfo archiveLocationInfo, IList<ArchiveLocationInfo> archives, ArchiveFrequencyConfig archiveConfig);
		/// <summary>
		/// Process the archive collection, creates a new archive base on its needs
		/// </summary>
		/// <param name="archives"></param>
		/// <param name="archiveConfig"></param>
		/// <returns></returns>
		ArchiveListProcessingResult ProcessArchiveList(IList<ArchiveLocationInfo> archives, ArchiveFrequencyConfig archiveConfig);
		/// <summary>
		/// Gets the maximum amount of archives to save
		/// </summary>
		/// <returns></returns>
		uint GetMaxArchives();
		/// <summary>
		/// Gets the frequency configuration for the archiving
		/// </summary>
		/// <returns></returns>
		ArchiveFrequencyConfig GetArchiveFrequencyConfig();
		/// <summary>
		/// Gets the maximum amount of layers excluding archives
		/// </summary>
		/// <returns></returns>
		uint GetMaxLayersExcludingArchives();
	}
}
