/*
 * Manages a driver library: importing drivers into folders, building and renaming the folder tree,
 * moving drivers between folders, and profiles that combine a filter expression with folders. It
 * also enables or disables drivers and attaches driver info to containers through an OS version
 * mapping.
 */
using System.Collections.Generic;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Stores
{
    public interface IDriverStore
    {
        /// <summary>
        /// The structure flag is passed with the import path and target folder.
        /// </summary>
        Task ImportDrivers(string path, FolderId folderId, bool structure);

        /// <summary>
        /// Separate from AddFolder, so a name can be checked before a folder is created.
        /// </summary>
        void ValidateFolderName(string name, FolderId parentId);
        FolderId AddFolder(string name, FolderId parentId);

        /// <summary>
        /// Returns a bool, while RenameFolder returns nothing.
        /// </summary>
        bool RemoveFolder(FolderId id);
        void RenameFolder(FolderId id, string name);

        void AddDriversToFolder(FolderId folderId, IList<DriverId> driverIds);
        void RemoveDriversFromFolder(FolderId folderId, IList<DriverId> driverIds);

        void DeleteDrivers(IList<DriverId> driverIds);

        /// <summary>
        /// A new profile gets its name, description, filter and folders in one call, and each can
        /// later be changed on its own.
        /// </summary>
        ProfileId AddProfile(string name, string description, FilterExpression filterExpression, IList<FolderId> folderIds);
        void UpdateProfileInfo(ProfileId profileId, string name, string description);
        void UpdateProfileFolders(ProfileId profileId, IList<FolderId> folderIds);
        void UpdateProfileFilter(ProfileId profileId, FilterExpression filterExpression);
        void RemoveProfiles(IList<ProfileId> profileIds);

        void RemoveProfileByName(string porfileName);

        Task MoveServiceFiles(int volumeId, IUsmtStore usmtStore);

        void SetDriverEnabled(IList<DriverId> driverIds, bool enabled);
        /// <summary>
        /// The map pairs one OSVersion with another, and the same kind of map is passed to
        /// IProfileStore.
        /// </summary>
        void SetDriversInfo(IList<Container> containers, IDictionary<OSVersion, OSVersion> osManipulationMap);
        bool HasDrivers();
    }
}
