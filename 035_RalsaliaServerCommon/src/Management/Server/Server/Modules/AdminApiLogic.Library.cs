namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Entities;
    using Folder = Ralsalia.Server.Common.Entities.Folder;
    using Profile = Ralsalia.Server.Common.Entities.Profile;

    /// <summary>
    /// The admin API's driver library (folders, drivers and the profiles that hand folders to
    /// devices), volume and server settings, CVD comments, tasks and reports: checked by the simple
    /// validations, then written in one update.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        public void ValidateFolderName(string name, FolderId parentId) {
            validate.FolderNameOk(name, ServerEventMajorCode.ADD_FOLDER_FAILED);
            validate.FolderNameIsNotAll(name, parentId, ServerEventMajorCode.ADD_FOLDER_FAILED);
            if (storage.RunQuery(s => managementStorageOperations.GetFolderSiblingByName(s, name, parentId)) != null) {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.ADD_FOLDER_FAILED, ServerEventMinorCode.FOLDER_ALREADY_EXISTS, name));
            }
        }

        public FolderId AddFolder(string name, FolderId parentId) {
            ValidateFolderName(name, parentId);
            return storage.RunUpdate(s => commonStorageOperations.AddFolder(s, name, parentId).FolderId);
        }

        public bool RemoveFolder(FolderId id) {
            return storage.RunUpdate(s => managementStorageOperations.RemoveFolder(s, Folder(s, id, ServerEventMajorCode.REMOVE_FOLDER_FAILED)));
        }

        public void RenameFolder(FolderId id, string name) {
            validate.FolderNameOk(name, ServerEventMajorCode.RENAME_FOLDER_FAILED);
            storage.RunUpdate(s => managementStorageOperations.RenameFolder(Folder(s, id, ServerEventMajorCode.RENAME_FOLDER_FAILED), name));
        }

        public void AddDriversToFolder(FolderId id, IList<DriverId> drivers) {
            storage.RunUpdate(s => managementStorageOperations.AddDriversToFolder(s, Folder(s, id, ServerEventMajorCode.ADD_TO_FOLDER_FAILED), managementStorageOperations.GetDrivers(s, drivers)));
        }

        public void RemoveDriversFromFolder(FolderId id, IList<DriverId> drivers) {
            storage.RunUpdate(s => managementStorageOperations.RemoveDriversFromFolder(s, Folder(s, id, ServerEventMajorCode.REMOVE_FROM_FOLDER_FAILED), managementStorageOperations.GetDrivers(s, drivers)));
        }

        public void DeleteDrivers(IList<DriverId> ids) {
            storage.RunUpdate(s => managementStorageOperations.DeleteDrivers(s, managementStorageOperations.GetDrivers(s, ids)));
        }

        public void SetDriverEnabled(IList<DriverId> list, bool enabled) {
            storage.RunUpdate(s => {
                foreach (var driver in managementStorageOperations.GetDrivers(s, list)) {
                    managementStorageOperations.SetDriverEnabled(driver, enabled);
                }
            });
        }

        public ProfileId AddProfile(string name, string description, FilterExpression filterExpression, IList<FolderId> folderIds) {
            validate.ProfileNameAndDescriptionLengthOk(name, description, ServerEventMajorCode.ADD_PROFILE_FAILED);
            validate.ProfileDoesntExist(name, ServerEventMajorCode.ADD_PROFILE_FAILED);
            return storage.RunUpdate(s => {
                var profile = new Profile { Name = name, Description = description, Filter = FilterExpressionSerializer.Serialize(filterExpression) };
                SetFolders(s, profile, folderIds, ServerEventMajorCode.ADD_PROFILE_FAILED);
                return managementStorageOperations.AddProfile(s, profile);
            });
        }

        public void UpdateProfileInfo(ProfileId profileId, string name, string description) {
            validate.ProfileNameAndDescriptionLengthOk(name, description, ServerEventMajorCode.UPDATE_PROFILE_FAILED);
            storage.RunUpdate(s => {
                var profile = managementStorageOperations.GetProfile(s, profileId);
                profile.Name = name;
                profile.Description = description;
            });
        }

        public void UpdateProfileFolders(ProfileId profileId, IList<FolderId> folderIds) {
            storage.RunUpdate(s => SetFolders(s, managementStorageOperations.GetProfile(s, profileId), folderIds, ServerEventMajorCode.UPDATE_PROFILE_FAILED));
        }

        public void UpdateProfileFilter(ProfileId profileId, FilterExpression filterExpression) {
            storage.RunUpdate(s => managementStorageOperations.GetProfile(s, profileId).Filter = FilterExpressionSerializer.Serialize(filterExpression));
        }

        public void RemoveProfiles(IList<ProfileId> profileIds) {
            storage.RunUpdate(s => managementStorageOperations.RemoveProfiles(s, profileIds));
        }

        public void RemoveProfileByName(string porfileName) {
            storage.RunUpdate(s => managementStorageOperations.RemoveProfileByName(s, porfileName));
        }

        public void SetMaxConnections(int id, int connections) {
            storage.RunUpdate(s => managementStorageOperations.SetMaxConnections(s, id, connections));
        }

        public void UpdateVolumeInfo(int id, string name, string path, string description) {
            validate.VolumeNameAndDescriptionLengthOk(name, description, ServerEventMajorCode.EDIT_VOLUME_FAILED);
            validate.ValidateVolumeExists(id, ServerEventMajorCode.EDIT_VOLUME_FAILED);
            validate.VolumeNameAvailable(name, id, ServerEventMajorCode.EDIT_VOLUME_FAILED);
            storage.RunUpdate(s => managementStorageOperations.UpdateVolumeInfo(s, id, name, path, description));
        }

        public void SetVolumeUserState(IList<int> volumeIds, VolumeUserState newState) {
            storage.RunUpdate(s => {
                foreach (int id in volumeIds) {
                    commonStorageOperations.SetVolumeUserState(s, id, newState);
                }
            });
        }

        public void UpdateCvdComment(PvdId cvdId, string comment) {
            storage.RunUpdate(s => managementStorageOperations.SetCvdComment(s, cvdId, comment, GetUserName()));
        }

        public BaseImage GetBaseImage(string name, ImageVersion version) {
            return storage.RunQuery(s => managementStorageOperations.GetBi(s, name, version));
        }

        public void DeleteReports(IList<ReportId> reportsId) {
            storage.RunUpdate(s => managementStorageOperations.DeleteReports(s, reportsId));
        }

        public void CancelTasks(IList<TaskId> taskIds) {
            taskMonitor.CancelTasks(taskIds);
        }

        private Folder Folder(NHibernate.ISession s, FolderId id, ServerEventMajorCode majorCode) {
            var folder = managementStorageOperations.GetFolder(s, id);
            validate.FolderExists(id, folder, majorCode);
            return folder;
        }

        private void SetFolders(NHibernate.ISession s, Profile profile, IList<FolderId> folderIds, ServerEventMajorCode majorCode) {
            var folders = commonStorageOperations.GetFolders(s, folderIds);
            validate.ValidateFoldersExists(folderIds, folders, majorCode);
            profile.Folders = new HashSet<Folder>(folders);
        }
    }
}
