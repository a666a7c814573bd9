using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Common.ConfigEnvironments;

namespace Ralsalia.Server.Common.FileSystem.Flattening {
	/// <summary>
	/// Represents a temporal story teller file systemer, which can be committed into history.
	/// </summary>
	public interface IFlatteningFileSystem : IFlatteningFileSystemArchiveStriper, IDeleteMarkerSupplier {
		/// <summary>
		/// Commits the machine state without creating an archive.
		/// If a gateway was destroyed by intension, we shouldn't keep the archive.
		/// </summary>
		/// <param name="machineVersion"></param>
		void CommitWithoutArchiving(ImageVersion machineVersion);

		/// <summary>
		/// Commits the machine state, and logically separates it from the OS layer.
		/// If the file system is flattened, the OS version is identified by the machineVersion.
		/// </summary>
		/// <param name="machineVersion"></param>
		void Commit(ImageVersion machineVersion, IConfigEnvironment configEnvironment, bool canArchive);

		/// <summary>
		/// Flattens the file system.
		/// </summary>
		/// <param name="queueStatus"></param>
		/// <param name="taskBound"></param>
		void Flatten(IQueueStatus queueStatus, ITaskBound taskBound);
        
		/// <summary>
		/// Flattens the file system, but generates delete markers, so unused files can be deleted outside of a flattening transaction.
		/// </summary>
		/// <returns></returns>
		bool Flatten(IQueueStatus queueStatus);

		/// <summary>
		/// Indicates whether the flatten job has completed.
		/// </summary>
		/// <returns></returns>
		bool IsFlattenCompleted();

        /// <summary>
        /// Gets the base layer
        /// </summary>
        /// <returns></returns>
        string GetHead();

		/// <summary>
		/// Gets the archived (committed) versions of this file system.
		/// </summary>
		/// <returns></returns>
		IList<ArchiveInfo> GetArchivedVersions();

		/// <summary>
		/// Determines whether flattening is needed (there are redundant layers to flatten).
		/// This method is really calculaive, as doesn't delete any files.
		/// </summary>
		/// <returns></returns>
		bool IsFlatteningNeeded(IConfigEnvironment configEnvironment);

		/// <summary>
		/// Removes all files in the /archive and /temp directories
		/// </summary>
		void FullClearTemp();

		/// <summary>
		/// Marks the archive as "is archive" for prevention of accidental deletion
		/// </summary>
		/// <param name="archiveInfo"></param>
		/// <param name="configEnvironment"></param>
		/// <returns></returns>
		bool MarkAsArchive(ArchiveInfo archiveInfo, IConfigEnvironment configEnvironment);

		/// <summary>
		/// Specifies the layer information.
		/// </summary>
		/// <param name="layersInfo"></param>
		void SetLayersInfo(LayersInfo layersInfo);

		/// <summary>
		/// Gets the layer information.
		/// </summary>
		/// <returns></returns>
		LayersInfo GetLayersInfo(ArchiveInfo archiveInfo);

		/// <summary>
		/// Lists all laysers (ids) used, and verifies they exist.
		/// </summary>
		/// <returns></returns>
		HashSet<ImageIdentifier> ListUsedLayers();

		/// <summary>
		/// Gets a file system that points on the current layered file system (The union).
		/// </summary>
		IFileOpener GetLayeredFileOpener();

        /// <summary>
        /// Gets a file opener that points on the current layered file system (The union) along with the dedup index.
        /// </summary>
	    /// <returns></returns>
	    ICombinedFileOpener GetCombinedFileOpener();

		/// <summary>
		/// Returnsa a file system that points on an archive.
		/// </summary>
		/// <param name="archiveInfo"></param>
		/// <returns></returns>
		IFileOpener GetArchiveOpener(ArchiveInfo archiveInfo);

        /// <summary>
        /// Returns a file opener that associated with an archive along with its dedup index.
        /// </summary>
        /// <param name="archiveInfo"></param>
        /// <returns></returns>
	    ICombinedFileOpener GetCombinedArchiveOpener(ArchiveInfo archiveInfo);

		/// <summary>
		/// Gets the file system staging area, that will serve as a scratch area
		/// in which changes could be made, without affecting the original file system.
		/// </summary>
		/// <returns></returns>
		IStagingArea GetStagingArea();

		/// <summary>
		/// Gets the file system staging area, that will serve as a scratch area
		/// in which changes could be made, without affecting the original file system.
        /// The warmed dedup index will be used instead of the original one.
		/// </summary>
		IStagingArea GetStagingArea(IDedupIndex warmedDedupIndex);

		/// <summary>
		/// Gets a staging area of the given archived version.
		/// </summary>
		/// <param name="archiveInfo"></param>
		/// <returns></returns>
		IStagingArea GetArchivedStagingArea(ArchiveInfo archiveInfo);

        /// <summary>
        /// Gets the dedup index service of the current layered file system.
        /// </summary>
        IDedupIndex GetDedupIndex();

        /// <summary>
        /// Gets a temporal file system that could be attached to this file system and used.
        /// </summary>
        /// <returns></returns>
	    IFileSystem GetTempFileSystem();

        /// <summary>
        /// Gets a list of CVD objects by a unique identifier of the layer
        /// </summary>
        /// <param name="archiveInfo"></param>
        /// <returns></returns>
        IList<string> GetCvdObjectListByLayerId(ArchiveInfo archiveInfo);
	}
}
