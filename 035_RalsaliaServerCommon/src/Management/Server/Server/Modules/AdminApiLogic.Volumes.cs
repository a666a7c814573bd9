namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using NHibernate;
    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Entities;
    using Ralsalia.Server.Common.Volumes;

    /// <summary>
    /// Adding a volume, and moving a volume with its CVDs and layers from one system to another.
    /// The export writes what the database knows of each CVD (NonSis\ExportedCvds) and each layer
    /// (NonSis\ExportedLayers) onto the volume and moves their data aside (ExportedCvd,
    /// Exported_BI); the import adds the volume on the other system, makes a new CVD for each
    /// exported one whose device is there and free, adds each layer, and moves the data back in.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        private const string ExportedCvdsInfoPath = @"NonSis\ExportedCvds";
        private const string ExportedLayersInfoPath = @"NonSis\ExportedLayers";
        private const string ExportedCvdsDataPath = "ExportedCvd";
        private const string ExportedLayersDataPath = "Exported_BI";
        private const string CvdsDataPath = "CVD";
        private const string LayersDataPath = "BI";

        /// <summary>
        /// The volume is checked, recorded, marked with its id and configuration and the storage
        /// guid, and every volume's table is rewritten to list it. A new volume's folder must be
        /// empty; an imported one (validateEmptyPath false) must hold its data.
        /// </summary>
        public void AddVolume(string name, string path, string description, IVolumeMounter volumeMounter,
                              IVolumeTableSerializer volumeTableSerializer, IVolumeIdSerializer volumeIdSerializer, bool validateEmptyPath) {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.ADD_VOLUME_FAILED;
            validate.VolumeNameAndDescriptionLengthOk(name, description, majorCode);
            validate.VolumeNameIsFree(name, majorCode);
            validate.VolumePathIsUncOrSpecific(path, majorCode);
            validate.VolumeIsUncForNonSingleServer(path, majorCode);
            validate.VolumePathHasNoNonAsciiChars(path, majorCode);
            validate.VolumeIsNotPrefixOfOtherVolumes(path, majorCode);
            validate.ValidateVolumeAccess(path, majorCode);
            if (!validateEmptyPath) {
                validate.VolumePathExistsAndNotEmpty(path, majorCode);
            } else if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any()) {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(majorCode, ServerEventMinorCode.VOLUME_NOT_EMPTY, path));
            }
            validate.VolumeSupportsAlternateDataStreams(path, majorCode);
            validate.VolumeCompatibility(path, majorCode);

            var config = SisVolumeConfig.GenerateDefaultVolumeConfig();
            Volume volume = storage.RunUpdate(s => managementStorageOperations.AddVolume(s, name, path, description, config));
            volumeIdSerializer.Serialize(volumeMounter.MountRawFileSystem(volume), volume.Id, config);
            volumeStore.WriteStorageGuidToVolume(volumeMounter, volume);
            volumeTableSerializer.Serialize(volumeMounter, storage, commonStorageOperations);
            SendToAllServers(Ralsalia.Server.Common.MessageQueue.MessageType.MountVolumes, volume.Id.ToString());
        }

        /// <summary>
        /// What a forced removal of the volume would lose: its CVDs, and the drivers and USMT
        /// files when it holds the service files.
        /// </summary>
        public IList<ValidationProblem> ValidateForceRemoveVolume(int volumeId) {
            var volume = validate.ValidateVolumeExists(volumeId, ServerEventMajorCode.FORCE_REMOVE_VOLUME_FAILED);
            var problems = new List<ValidationProblem>();
            int cvdCount = storage.RunQuery(s => managementStorageOperations.CountCvdsResidingOnVolume(s, volume));
            if (cvdCount > 0) {
                problems.Add(ForceRemoveProblem("ForceRemoveVolumeHasCvds", cvdCount.ToString()));
            }
            var serviceFilesVolume = serverCommonEnvironment.ServiceFilesVolume;
            if (serviceFilesVolume != null && serviceFilesVolume.Id == volumeId) {
                problems.Add(ForceRemoveProblem("ForceRemoveVolumeHasDrivers", volume.Name));
                problems.Add(ForceRemoveProblem("ForceRemoveVolumeHasUsmt", volume.Name));
            }
            return problems;
        }

        private static ValidationProblem ForceRemoveProblem(string key, string argument) {
            return new ValidationProblem {
                Blocking = false,
                TitleKey = key + "Description",
                TitleArguments = new[] { argument },
                ErrorKey = key + "Resolution",
                ErrorArugments = new[] { argument }
            };
        }

        private void ExportVolume(int volumeId, ISession session) {
            Volume volume = commonStorageOperations.GetVolume(session, volumeId);
            validate.ValidateVolumeNotNull(volume, ServerEventMajorCode.EXPORT_VOLUME_FAILED);
            IList<Pvd> cvds = commonStorageOperations.GetCvdsResidingOnVolume(session, volume);
            IList<BaseImage> layers = commonStorageOperations.GetLayersOnVolume(session, volumeId)
                .Select(id => commonStorageOperations.GetBaseImageByBiIdentifier(session, id, false)).Where(l => l != null).ToList();
            validate.ValidateExportVolume(cvds, layers, ServerEventMajorCode.EXPORT_VOLUME_FAILED);

            IFileSystem fileSystem = ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(volume);
            CreateDirectory(fileSystem, ExportedCvdsInfoPath);
            foreach (var cvd in cvds) {
                XmlUtils.XmlSerializeObject(Translate.ToManagementCvdInfo(storage, cvd), fileSystem, ExportedCvdsInfoPath.ConcatPath(cvd.PvdId.Id + ".xml"));
            }
            CreateDirectory(fileSystem, ExportedLayersInfoPath);
            foreach (var layer in layers) {
                XmlUtils.XmlSerializeObject(ToExtendedBaseImageInfo(session, layer), fileSystem,
                                            ExportedLayersInfoPath.ConcatPath(layer.BIID + " " + layer.GetVersion() + ".xml"));
            }
            MoveDirIfExists(fileSystem, CvdsDataPath, ExportedCvdsDataPath);
            MoveDirIfExists(fileSystem, LayersDataPath, ExportedLayersDataPath);
        }

        private ExtendedBaseImageInfo ToExtendedBaseImageInfo(ISession session, BaseImage layer) {
            BiInfo biInfo = layer.ToBiInfo();
            return new ExtendedBaseImageInfo {
                Id = biInfo.Id,
                Name = biInfo.Name,
                Description = biInfo.Description,
                TotalFiles = biInfo.TotalFiles,
                TotalSize = biInfo.TotalSize,
                OsVersion = biInfo.OsVersion,
                Vendor = biInfo.Vendor,
                LicenseKeys = managementStorageOperations.GetBiLicenseKeys(session, layer.GetImageIdentifier()).ToArray(),
                LayerType = layer.LayerType,
                CaptureDate = layer.CaptureDate,
                MachineName = layer.MachineName,
                BiDriveLetters = layer.BiDriveLetters,
                OsLicenseType = layer.OSLicenseType,
                Laptop = layer.Laptop,
                SecurityProducts = layer.SecurityProducts,
                UpgradeCodes = managementStorageOperations.GetUpgradeCodes(session, layer).ToArray()
            };
        }

        private List<BaseImageWithCvdCount> GetAllLayers() {
            return storage.RunQuery(s => GetBaseImagesWithCvdCountByBiIdentifiers(s,
                commonStorageOperations.GetAllBaseImages(s).Select(l => l.GetImageIdentifier()).ToList()).ToList());
        }

        private static IEnumerable<FileEntryInfo> GetLayerFileListFromExportedVolume(IFileSystem fileSystem) {
            return ListExportedFiles(fileSystem, ExportedLayersInfoPath);
        }

        private static IEnumerable<FileEntryInfo> GetPvdFileListFromExportedVolume(IFileSystem fileSystem) {
            return ListExportedFiles(fileSystem, ExportedCvdsInfoPath);
        }

        private static IEnumerable<FileEntryInfo> ListExportedFiles(IFileSystem fileSystem, string path) {
            return fileSystem.IsDir(path) ? fileSystem.EnumerateDirectoryContents(path).Where(f => !f.IsDir).ToList() : new List<FileEntryInfo>();
        }

        private static ExtendedBaseImageInfo GetLayerInfo(IFileSystem fileSystem, FileEntryInfo file) {
            return fileSystem.XmlDeserializeObject<ExtendedBaseImageInfo>(ExportedLayersInfoPath.ConcatPath(file.Name));
        }

        private static ManagementCvdInfo GetCvdInfo(IFileSystem fileSystem, FileEntryInfo file) {
            return fileSystem.XmlDeserializeObject<ManagementCvdInfo>(ExportedCvdsInfoPath.ConcatPath(file.Name));
        }

        /// <summary>
        /// The layer as it is added here. A layer id that another layer (of another name) holds
        /// already is moved past the highest id in use, the same way for every version of it.
        /// </summary>
        private BaseImage GetImportedLayer(Volume sourceVolume, IDictionary<int, int> idToIdIncludingOffsetStoreMap, ExtendedBaseImageInfo appLayer) {
            int id;
            if (!idToIdIncludingOffsetStoreMap.TryGetValue(appLayer.Id.ID, out id)) {
                var layers = storage.RunQuery(s => commonStorageOperations.GetAllBaseImages(s));
                bool taken = layers.Any(l => l.BIID == appLayer.Id.ID && l.Name != appLayer.Name);
                id = taken ? appLayer.Id.ID + layers.Max(l => l.BIID) : appLayer.Id.ID;
                idToIdIncludingOffsetStoreMap[appLayer.Id.ID] = id;
            }
            var identifier = new ImageIdentifier(id, appLayer.Id.Version);
            return new BaseImage {
                BIID = id,
                MajorVersion = appLayer.Id.Version.Major,
                MinorVersion = appLayer.Id.Version.Minor,
                Name = appLayer.Name,
                Description = appLayer.Description,
                Path = identifier.ConstructBiVersionPath(),
                FileCount = appLayer.TotalFiles,
                ByteCount = appLayer.TotalSize,
                OsVersion = appLayer.OsVersion,
                Vendor = appLayer.Vendor,
                LayerType = appLayer.LayerType,
                CaptureDate = appLayer.CaptureDate,
                MachineName = appLayer.MachineName,
                BiDriveLetters = appLayer.BiDriveLetters,
                OSLicenseType = appLayer.OsLicenseType,
                Laptop = appLayer.Laptop,
                SecurityProducts = appLayer.SecurityProducts,
                Volumes = new List<Volume> { sourceVolume }
            };
        }

        private static void ValidateLayerImport(BaseImage importedLayer, IList<BaseImageWithCvdCount> allBaseImages) {
            if (allBaseImages.Any(l => l.GetImageIdentifier().Equals(importedLayer.GetImageIdentifier()))) {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.IMPORT_VOLUME_FAILED,
                    ServerEventMinorCode.IMPORT_LAYER_FAILED_ALREADY_EXIST, importedLayer.Name, importedLayer.GetVersion().ToString()));
            }
        }

        private void AddImportedLayer(ExtendedBaseImageInfo appLayer, IFileSystem fileSystem, IList<ImageIdentifier> importedLayers, BaseImage importedLayer) {
            fileSystem.MoveDir(ExportedLayersDataPath.ConcatPath(appLayer.Id.ID.ToString(), appLayer.Id.Version.ToString()), importedLayer.Path);
            storage.RunUpdate(s => {
                var licenseKeys = appLayer.LicenseKeys == null ? new List<LicenseKey>()
                    : appLayer.LicenseKeys.Select(k => new LicenseKey { Name = k.Name, License = k.License, Description = k.Description }).ToList();
                managementStorageOperations.AddBaseImage(s, importedLayer, licenseKeys);
                managementStorageOperations.AddUpgradeCodesToBaseImage(s, importedLayer, appLayer.UpgradeCodes ?? new string[0]);
            });
            fileSystem.DeleteFile(FileProperties.DiskOnly(ExportedLayersInfoPath.ConcatPath(appLayer.Id.ID + " " + appLayer.Id.Version + ".xml")));
            importedLayers.Add(importedLayer.GetImageIdentifier());
        }

        /// <summary>
        /// The device the exported CVD belonged to, when it is registered here and may take a CVD;
        /// a device that has a CVD already, or that is unknown or rejected, is listed instead.
        /// </summary>
        private Container GetContainer(ManagementCvdInfo managementCvdInfo, IList<ContainerId> assignedCvdContainersIds,
                                       IList<ContainerId> cvdContainersWithoutStatusFileIds) {
            var container = storage.RunQuery(s => commonStorageOperations.GetContainer(s, managementCvdInfo.ContainerId));
            if (container == null || container.Rejected) {
                cvdContainersWithoutStatusFileIds.Add(managementCvdInfo.ContainerId);
                return null;
            }
            if (container.Pvd != null) {
                assignedCvdContainersIds.Add(container.ContainerId);
                return null;
            }
            return container;
        }

        /// <summary>
        /// A new CVD for the device on the imported volume takes the exported CVD's data and what
        /// the database knew of it.
        /// </summary>
        private CvdDevicePair ImportManagementCvdInfo(IFileSystem fileSystem, Container container, ManagementCvdInfo managementCvdInfo,
                                                      Volume volume, PolicyIdentifier uploadPolicyId) {
            var pair = cvdStore.AssignContainersToNewCvds(new[] { container.ContainerId }, uploadPolicyId, null, new ImageIdentifier[0], volume.Id,
                                                          managementCvdInfo.Reference, ActionFlags.CVD_IMPORTED, ServerEventMajorCode.IMPORT_VOLUME_FAILED)[0];
            CreateDirectory(fileSystem, CvdsDataPath);
            fileSystem.MoveDir(ExportedCvdsDataPath.ConcatPath(managementCvdInfo.PvdId.Id.ToString()), pair.CvdId.ConstructCvdPath());
            ForceCvdInfo(managementCvdInfo, pair.CvdId);
            fileSystem.DeleteFile(FileProperties.DiskOnly(ExportedCvdsInfoPath.ConcatPath(managementCvdInfo.PvdId.Id + ".xml")));
            return pair;
        }

        private List<EventId> HandleFailedImports(IList<ContainerId> assignedCvdContainersIds, IList<ContainerId> cvdContainersWithoutStatusFileIds) {
            var events = assignedCvdContainersIds.Select(id => eventLogger.ReportAndLogEvent(EventSeverity.Detailed, ServerEventMajorCode.IMPORT_VOLUME_FAILED,
                ServerEventMinorCode.IMPORT_CVD_FAILED_ALREADY_ASSIGNED_DEVICE, id.ToString())).ToList();
            events.AddRange(cvdContainersWithoutStatusFileIds.Select(id => eventLogger.ReportAndLogEvent(EventSeverity.Detailed, ServerEventMajorCode.IMPORT_VOLUME_FAILED,
                ServerEventMinorCode.IMPORT_CVD_FAILED_REJECTED_DEVICE, id.ToString())));
            return events;
        }

        /// <summary>
        /// The imported CVD keeps its name, counts, versions, machine details and comment.
        /// </summary>
        private static void CopyWantedValues(Pvd pvd, ManagementCvdInfo info) {
            pvd.Name = info.Name;
            pvd.MachineVersion = info.MachineVersion;
            pvd.LastUploadTime = info.LastUploadTime;
            pvd.PvdFileCount = info.PvdFileCount;
            pvd.PvdByteCount = info.PvdByteCount;
            pvd.PvdEfsFileCount = info.PvdEfsFileCount;
            pvd.PvdEfsByteCount = info.PvdEfsByteCount;
            pvd.PvdDriveLetters = info.DriveLetters;
            pvd.MachineVendorName = info.VendorName;
            pvd.OSVersion = info.OsVersion;
            pvd.OSLicenseType = info.OsLicenseType;
            pvd.Laptop = info.Laptop;
            pvd.Comment = info.Comment;
            pvd.CommentDate = info.CommentDate;
            pvd.CommentName = info.CommentName;
            pvd.BlockWebAccess = info.BlockWebAccess;
        }

        private static void CreateDirectory(IFileSystem fileSystem, string path) {
            if (!fileSystem.IsDir(path)) {
                fileSystem.CreateDirectory(FileProperties.DiskOnly(path));
            }
        }

        private static void MoveDirIfExists(IFileSystem fileSystem, string source, string target) {
            if (fileSystem.IsDir(source)) {
                fileSystem.MoveDir(source, target);
            }
        }
    }
}
