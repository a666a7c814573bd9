namespace Ralsalia.Server.Common.Stores
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using NHibernate;
    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Entities;
    using Ralsalia.Server.Common.Environments;
    using Ralsalia.Server.Common.Management.Server.Server;

    /// <summary>
    /// The driver library in the database: folders of drivers, and profiles that give the devices a
    /// filter matches the drivers of their folders. Importing drivers and moving the service files
    /// (where the drivers' files lie) run as tasks. A folder, driver or profile that does not exist,
    /// or a name already taken, fails the operation through the simple validations.
    /// </summary>
    public class DriverStore : IDriverStore
    {
        private readonly IServerCommonEnvironment environment;
        private readonly IManagementEnvironment management;

        public DriverStore(IServerCommonEnvironment environment, IManagementEnvironment management)
        {
            this.environment = environment;
            this.management = management;
        }

        private IStorage Storage
        {
            get { return environment.Storage; }
        }

        private IManagementStorageOperations Operations
        {
            get { return environment.ManagementStorageOperations; }
        }

        private ICommonStorageOperations CommonOperations
        {
            get { return environment.CommonStorageOperations; }
        }

        private Management.Server.Server.Modules.ISimpleValidations Validate
        {
            get { return management.CreateSimpleValidations(); }
        }

        private static FaultException<ManagementServerFaultCode> Fault(ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] parameters)
        {
            return new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(majorCode, minorCode, parameters));
        }

        private Folder GetFolder(ISession session, FolderId folderId, ServerEventMajorCode majorCode)
        {
            Folder folder = Operations.GetFolder(session, folderId);
            Validate.FolderExists(folderId, folder, majorCode);
            return folder;
        }

        private IList<Driver> GetDrivers(ISession session, IList<DriverId> driverIds, ServerEventMajorCode majorCode)
        {
            IList<Driver> drivers = Operations.GetDrivers(session, driverIds);
            Validate.ValidateDriversExist(driverIds, drivers, majorCode);
            return drivers;
        }

        private Profile GetProfile(ISession session, ProfileId profileId)
        {
            Profile profile = Operations.GetProfile(session, profileId);
            if (profile == null)
            {
                throw Fault(ServerEventMajorCode.UPDATE_PROFILE_FAILED, ServerEventMinorCode.NO_PROFILE, profileId.ToString());
            }
            return profile;
        }

        public Task ImportDrivers(string path, FolderId folderId, bool structure)
        {
            Storage.RunQuery(s => GetFolder(s, folderId, ServerEventMajorCode.IMPORT_DRIVER_FAILED));
            Task task = management.GetTaskMonitor().CreateTask(path, TaskName.ImportDrivers);
            management.CreateTaskCreator().ImportDrivers(task, path, folderId, structure);
            return task;
        }

        /// <summary>
        /// A folder name must be a valid one, and no other folder of the same parent has it.
        /// </summary>
        public void ValidateFolderName(string name, FolderId parentId)
        {
            ValidateFolderName(name, parentId, ServerEventMajorCode.ADD_FOLDER_FAILED);
        }

        private void ValidateFolderName(string name, FolderId parentId, ServerEventMajorCode majorCode)
        {
            Validate.FolderNameOk(name, majorCode);
            Validate.FolderNameIsNotAll(name, parentId, majorCode);
            if (Storage.RunQuery(s => Operations.GetFolderSiblingByName(s, name, parentId)) != null)
            {
                throw Fault(majorCode, ServerEventMinorCode.FOLDER_ALREADY_EXISTS, name);
            }
        }

        public FolderId AddFolder(string name, FolderId parentId)
        {
            ValidateFolderName(name, parentId, ServerEventMajorCode.ADD_FOLDER_FAILED);
            return Storage.RunUpdate(s =>
                {
                    if (parentId != null)
                    {
                        GetFolder(s, parentId, ServerEventMajorCode.ADD_FOLDER_FAILED);
                    }
                    return CommonOperations.AddFolder(s, name, parentId).FolderId;
                });
        }

        public bool RemoveFolder(FolderId id)
        {
            return Storage.RunUpdate(s => Operations.RemoveFolder(s, GetFolder(s, id, ServerEventMajorCode.REMOVE_FOLDER_FAILED)));
        }

        public void RenameFolder(FolderId id, string name)
        {
            Folder folder = Storage.RunQuery(s => GetFolder(s, id, ServerEventMajorCode.RENAME_FOLDER_FAILED));
            ValidateFolderName(name, folder.Parent, ServerEventMajorCode.RENAME_FOLDER_FAILED);
            Storage.RunUpdate(s => Operations.RenameFolder(GetFolder(s, id, ServerEventMajorCode.RENAME_FOLDER_FAILED), name));
        }

        public void AddDriversToFolder(FolderId folderId, IList<DriverId> driverIds)
        {
            Storage.RunUpdate(s => Operations.AddDriversToFolder(s, GetFolder(s, folderId, ServerEventMajorCode.ADD_TO_FOLDER_FAILED),
                                                                GetDrivers(s, driverIds, ServerEventMajorCode.ADD_TO_FOLDER_FAILED)));
        }

        public void RemoveDriversFromFolder(FolderId folderId, IList<DriverId> driverIds)
        {
            Storage.RunUpdate(s => Operations.RemoveDriversFromFolder(s, GetFolder(s, folderId, ServerEventMajorCode.REMOVE_FROM_FOLDER_FAILED),
                                                                     GetDrivers(s, driverIds, ServerEventMajorCode.REMOVE_FROM_FOLDER_FAILED)));
        }

        public void DeleteDrivers(IList<DriverId> driverIds)
        {
            Storage.RunUpdate(s => Operations.DeleteDrivers(s, GetDrivers(s, driverIds, ServerEventMajorCode.DELETE_DRIVER_FAILED)));
        }

        public ProfileId AddProfile(string name, string description, FilterExpression filterExpression, IList<FolderId> folderIds)
        {
            Validate.ProfileNameAndDescriptionLengthOk(name, description, ServerEventMajorCode.ADD_PROFILE_FAILED);
            Validate.ProfileDoesntExist(name, ServerEventMajorCode.ADD_PROFILE_FAILED);
            return Storage.RunUpdate(s =>
                {
                    return Operations.AddProfile(s, new Profile
                        {
                            Name = name,
                            Description = description,
                            Filter = FilterExpressionSerializer.Serialize(filterExpression),
                            Folders = new HashSet<Folder>(Folders(s, folderIds, ServerEventMajorCode.ADD_PROFILE_FAILED))
                        });
                });
        }

        private IList<Folder> Folders(ISession session, IList<FolderId> folderIds, ServerEventMajorCode majorCode)
        {
            return (folderIds ?? new List<FolderId>()).Select(id => GetFolder(session, id, majorCode)).ToList();
        }

        public void UpdateProfileInfo(ProfileId profileId, string name, string description)
        {
            Validate.ProfileNameAndDescriptionLengthOk(name, description, ServerEventMajorCode.UPDATE_PROFILE_FAILED);
            Storage.RunUpdate(s =>
                {
                    Profile profile = GetProfile(s, profileId);
                    Profile named = Operations.GetProfileByName(s, name);
                    if (named != null && named.ProfileId.Id != profileId.Id)
                    {
                        throw Fault(ServerEventMajorCode.UPDATE_PROFILE_FAILED, ServerEventMinorCode.PROFILE_ALREADY_EXISTS, name);
                    }
                    profile.Name = name;
                    profile.Description = description;
                    s.Update(profile);
                });
        }

        public void UpdateProfileFolders(ProfileId profileId, IList<FolderId> folderIds)
        {
            Storage.RunUpdate(s =>
                {
                    Profile profile = GetProfile(s, profileId);
                    profile.Folders.Clear();
                    foreach (Folder folder in Folders(s, folderIds, ServerEventMajorCode.UPDATE_PROFILE_FAILED))
                    {
                        profile.Folders.Add(folder);
                    }
                    s.Update(profile);
                });
        }

        public void UpdateProfileFilter(ProfileId profileId, FilterExpression filterExpression)
        {
            Storage.RunUpdate(s =>
                {
                    Profile profile = GetProfile(s, profileId);
                    profile.Filter = FilterExpressionSerializer.Serialize(filterExpression);
                    s.Update(profile);
                });
        }

        public void RemoveProfiles(IList<ProfileId> profileIds)
        {
            Storage.RunUpdate(s => Operations.RemoveProfiles(s, profileIds));
        }

        public void RemoveProfileByName(string porfileName)
        {
            Storage.RunUpdate(s =>
                {
                    if (Operations.GetProfileByName(s, porfileName) == null)
                    {
                        throw Fault(ServerEventMajorCode.REMOVE_PROFILE_FAILED, ServerEventMinorCode.PROFILE_NOT_FOUND, porfileName);
                    }
                    Operations.RemoveProfileByName(s, porfileName);
                });
        }

        /// <summary>
        /// Refused while USMT files are being imported into the service files, while another move
        /// is queued, or when they already lie on the volume; volume id -1 lets the server pick the
        /// mounted volume with the most free space.
        /// </summary>
        public Task MoveServiceFiles(int volumeId, IUsmtStore usmtStore)
        {
            Validate.NotCurrentlyImportingUsmt(usmtStore, ServerEventMajorCode.MOVE_SERVICE_FILES_FAILED);
            Validate.MoveServiceFilesTaskDoesNotExist(Storage.RunQuery(s => Operations.GetWorkQueueEntities(s, WorkTasks.MoveServiceFilesTask)),
                                                      ServerEventMajorCode.MOVE_SERVICE_FILES_FAILED);
            Volume volume = Storage.RunQuery(s => volumeId == -1
                ? CommonOperations.GetMountedVolumeList(s, false, false).OrderByDescending(v => v.FreeSpace).FirstOrDefault()
                : CommonOperations.GetVolume(s, volumeId));
            Validate.ValidateVolumeNotNull(volume, ServerEventMajorCode.MOVE_SERVICE_FILES_FAILED);
            Validate.ValidateVolumeNotSameAsCurrent(environment.ServiceFilesVolume, volume, ServerEventMajorCode.MOVE_SERVICE_FILES_FAILED);
            Task task = management.GetTaskMonitor().CreateTask(volume.Name, TaskName.MoveServiceFiles);
            management.CreateTaskCreator().MoveServiceFiles(volume, task);
            return task;
        }

        public void SetDriverEnabled(IList<DriverId> driverIds, bool enabled)
        {
            Storage.RunUpdate(s =>
                {
                    foreach (Driver driver in GetDrivers(s, driverIds, ServerEventMajorCode.UPDATE_PROFILE_FAILED))
                    {
                        Operations.SetDriverEnabled(driver, enabled);
                        s.Update(driver);
                    }
                });
        }

        /// <summary>
        /// Records on each device the profiles whose filter it matches and the folders (by path)
        /// they give it, as the devices' OS versions read after the given OS changes.
        /// </summary>
        public void SetDriversInfo(IList<Container> containers, IDictionary<OSVersion, OSVersion> osManipulationMap)
        {
            Storage.RunUpdate(s =>
                {
                    var ids = containers.Select(c => c.ContainerId).ToList();
                    var infos = ids.ToDictionary(id => id.Id, id => new ContainerDriverInfo { ProfilesFolders = new List<ProfileFolder>(), LastUpdated = DateTime.UtcNow });
                    foreach (Profile profile in CommonOperations.GetProfiles(s, true))
                    {
                        IList<ContainerId> matching = CommonOperations.FilterContainersMatchingProfile(s, ids, profile, osManipulationMap);
                        IDictionary<Folder, string> paths = CommonOperations.GetFoldersPaths(s, profile.Folders);
                        foreach (ContainerId id in matching)
                        {
                            infos[id.Id].ProfilesFolders.AddRange(paths.Values.Select(path => new ProfileFolder(profile.Name, path)));
                        }
                    }
                    foreach (Container container in CommonOperations.GetContainersWithObjects(s, ids))
                    {
                        container.ContainerObjects.DriversInfo = XmlUtils.XmlSerializeObjectToString(infos[container.ContainerId.Id]);
                        s.Update(container);
                    }
                });
        }

        public bool HasDrivers()
        {
            return Storage.RunQuery(s => CommonOperations.HasDrivers(s));
        }
    }
}
