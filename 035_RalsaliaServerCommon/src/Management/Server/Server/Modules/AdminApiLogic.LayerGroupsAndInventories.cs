/*
 * Handles the admin API's work on layer groups, base images, devices (CVDs) and their containers,
 * and reads per-device XML files from dedup volumes or archives. ImportLayerGroups validates the
 * incoming groups, matches them to stored groups by name and sorts them into new, updated and
 * removed sets, then applies each set as a batch update. File readers use GetArchiveOpener, which
 * mounts a volume's dedup file system and index and returns an opener for the live device or a
 * chosen archive; XML files are deserialized through it inside WrapDiskOperation. Database access
 * always goes through the storage object's RunQuery, RunQueries, RunUpdate or RunBatchUpdate with
 * session lambdas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Collections;
using System.Linq;
using System.Net.NetworkInformation;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management.Server.Server.Reports;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Stores;
using Task = Ralsalia.Common.SerializedObjects.Task;
using System.Data;

using UTCDateTime = System.DateTime;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public partial class AdminApiLogic : IAdminApiLogic
    {
        #region Public

        /// <summary>
        /// Returns the path unchanged when it is already UNC or the server is this machine (names
        /// compared ignoring case); otherwise turns a local drive path into an administrative-share
        /// path on the remote server.
        /// </summary>
        public string MakePathUncIfRemoteServer(string serverName, string newVolume)
        {
            if (PathUtils.IsPathUnc(newVolume) || serverName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return newVolume;
            }

            // Every colon becomes "$", so server "SRV1" and volume "D:\Store" give
            // "\\SRV1\D$\Store".
            return String.Format(@"\\{0}\{1}", serverName, newVolume.Replace(":", "$"));
        }

        #endregion

        #region Private

        /// <summary>
        /// Resolves layer names to stored base images, in input order; null or empty names are
        /// skipped, and the first name with no match throws, discarding anything already found.
        /// </summary>
        private IList<BaseImage> GetBaseImages(IList<string> names)
        {
            IList<BaseImage> baseImages = new List<BaseImage>();

            foreach (string name in names)
            {
                if (!String.IsNullOrEmpty(name))
                {
                    string biName;
                    int biMajorVersion;
                    int biMinorVersion;
                    // Splits a name into its base name and major and minor version, which together
                    // form the database lookup key.
                    LayerGroupParser.GetBaseLayerNameAndVersion(name, out biName, out biMajorVersion, out biMinorVersion);

                    BaseImage baseImage = null;
                    // Each name is looked up in its own RunQueries call rather than in one shared
                    // session.
                    storage.RunQueries((ISession s) => baseImage = commonStorageOperations.GetBaseImageByNameAndVersions(s, biName, biMajorVersion, biMinorVersion, true));

                    if (baseImage == null)
                    {
                        throw new FaultException<ManagementServerFaultCode>(
                                                new ManagementServerFaultCode(ServerEventMajorCode.IMPORT_LAYER_GROUPS,
                                                                              ServerEventMinorCode.BASE_IMAGE_DOESNT_EXIST));
                    }

                    baseImages.Add(baseImage);
                }
            }

            return baseImages;
        }

        /// <summary>
        /// Treats the input as the complete new set: a stored group whose name is missing from the
        /// input is deleted, a matching name is updated, and an unknown name is added. Names are
        /// compared with string.Equals, so matching is case-sensitive.
        /// </summary>
        public IList<LayerGroup> ImportLayerGroups(IList<LayerGroup> groups)
        {
            ValidateLayerGroups(groups, ServerEventMajorCode.IMPORT_LAYER_GROUPS);

            IDictionary<LayerGroup, LayerGroup> existingGroups = new Dictionary<LayerGroup, LayerGroup>();
            IList<LayerGroup> removedGroups = new List<LayerGroup>();
            IList<LayerGroup> newGroups = new List<LayerGroup>();

            //Sorts the set
            storage.RunQueries((ISession s) =>
            {
                //Get all existing groups
                IList<LayerGroup> existingDbGroups = commonStorageOperations.GetAllLayerGroups(s);

                foreach (LayerGroup layerGroup in groups)
                {
                    // With no stored groups at all, every incoming group is new.
                    if (existingDbGroups == null || existingDbGroups.Count == 0)
                    {
                        newGroups.Add(layerGroup);
                    }
                    else
                    {
                        // If two incoming groups share a name, the first match is taken off
                        // existingDbGroups, so the second no longer finds it and is added as new.
                        LayerGroup foundExistingLayerGroupInDB = existingDbGroups.FirstOrDefault(x => x.Name.Equals(layerGroup.Name));

                        //if it wasn't found, add it to the list of new groups
                        if (foundExistingLayerGroupInDB == null)
                        {
                            newGroups.Add(layerGroup);
                        }

                            //if it was found, add it to the set of groups that needs to be updated, and remove it from the set of existing groups (which is going to be removed)
                        else
                        {
                            // The key is the stored group and the value is the incoming
                            // replacement, which is the order UpdateLayerGroup receives them in.
                            existingGroups.Add(foundExistingLayerGroupInDB, layerGroup);
                            // Taking matched groups off the list leaves only the stored groups
                            // that no incoming group names; these become the removal set.
                            existingDbGroups.Remove(foundExistingLayerGroupInDB);
                        }
                    }
                }

                //If any group left, they will be removed
                if (existingDbGroups != null && existingDbGroups.Count != 0)
                {
                    // The leftover stored groups are kept as they are and passed to
                    // RemoveLayerGroups after the query ends.
                    removedGroups = existingDbGroups;
                }
            });

            //runs all the tasks of the sets
            storage.RunBatchUpdate(s => managementStorageOperations.AddLayerGroups(s, newGroups), newGroups.Count);
            // Additions run first, then removals, then one batch per updated group; each batch is
            // a separate RunBatchUpdate call.
            storage.RunBatchUpdate(s => managementStorageOperations.RemoveLayerGroups(s, removedGroups), removedGroups.Count);

            foreach (KeyValuePair<LayerGroup, LayerGroup> pair in existingGroups)
            {
                // The count passed is the larger of the old and new layer counts; an old group
                // with 3 layers replaced by one with 5 gives 5.
                storage.RunBatchUpdate(s => managementStorageOperations.UpdateLayerGroup(s, pair.Key, pair.Value), Math.Max(pair.Key.Layers.Count, pair.Value.Layers.Count));
            }

            // The event reports how many groups were in the input, not how many were added,
            // changed or removed.
            ReportImportLayerGroupEvent(groups);

            // The groups are read again so the caller sees the state left by all three kinds of
            // batch.
            return storage.RunQuery((ISession s) => commonStorageOperations.GetAllLayerGroups(s));
        }

        private void ReportImportLayerGroupEvent(IList<LayerGroup> layerGroups)
        {
            unchecked
            {
                // The only event argument is the input count as a string.
                eventLogger.ReportAndLogEvent(EventSeverity.Info,
                                              ServerEventMajorCode.IMPORT_LAYER_GROUPS,
                                              ServerEventMinorCode.SUCCESS_IMPORT_LAYERGROUPS,
                                              new string[]{layerGroups.Count.ToString()});
            }
        }

        /// <summary>
        /// <para>Validates:</para>
        /// <para>all values are allowed</para>
        /// <para>ONE &amp; ONLY ONE Base image per LayerGroup.</para>
        /// <para>All base images are of the same OS.</para>
        /// </summary>
        private void ValidateLayerGroups(IList<LayerGroup> groups, ServerEventMajorCode majorCode)
        {
            // The check on the whole list runs before each group is checked by itself.
            validate.ValidateLayerGroupInfo(groups, majorCode);
            foreach (LayerGroup group in groups)
            {
                ValidateLayerGroup(group, majorCode);
            }
        }

        /// <summary>
        /// Resolves each layer against the database by its image identifier and writes the stored
        /// ID into the layer. Because ToList copies only references, this changes the caller's
        /// BaseImage objects, and the later storage operations in ImportLayerGroups see those IDs.
        /// </summary>
        private void ValidateLayerGroup(LayerGroup group, ServerEventMajorCode majorCode)
        {
            IList<BaseImage> baseImages = group.Layers.ToList();

            foreach (BaseImage layer in baseImages)
            {
                storage.RunQueries((ISession s) =>
                {
                    BaseImage biByName = commonStorageOperations.GetBaseImageByBiIdentifier(s, layer.GetImageIdentifier(), false);
                    validate.BaseImageExists(layer.GetImageIdentifier(), biByName, majorCode);
                    // The stored ID is read from the lookup result right after the existence check
                    // for that layer.
                    layer.ID = biByName.ID;
                });
            }
            //this is not a setBlock!
            validate.ValidateOneBaseLayerExist(group, baseImages, majorCode);
            // The group-wide checks run only after every layer has been resolved, so they see the
            // IDs set above.
            validate.ValidateAllBaseImagesSameOs(group, baseImages, majorCode);
        }

        /// <summary>
        /// Gets license keys by obtaining the bi characteristics, the charcteristics of the cvd and sequencially regrouping them.
        /// </summary>
        /// <param name="containerId">Destination ID</param>
        /// <param name="previousBiVersion">Version from where to get the licenses</param>
        public IList<LicenseKey> GetLicenseKeysFromCharacteristicsIfExist(ContainerId containerId, ImageIdentifier previousBiVersion)
        {
            //get the cvd characteristics           
            IList<LicenseKey> destinationLicenseKeys = null;
            // Characteristics are fetched whether or not a previous version is given; with no
            // previous version, destinationLicenseKeys stays null and is passed to GetLicenseKeys
            // as null.
            ContainerCharacteristics characterics = GetContainerCharacteristics(containerId);

            //if there is no previous version, it's fresh (no bi captured yet)
            if (previousBiVersion != null)
            {
                //get the keys from the last bi captured            
                destinationLicenseKeys = GetBiLicenseKeys(previousBiVersion);
            }

            //Get the actual keys to return to the user
            IList<LicenseKey> keys = GetLicenseKeys(GetCharacteristicKeys(characterics), destinationLicenseKeys);

            // Returns whatever GetLicenseKeys built from the characteristic keys and the earlier
            // base image's keys.
            return keys;
        }

        public Task ImportVirtualDisk(string virtualDiskPath, string appLayerName, int volumeId, string[] licenseKeys)
        {
            // The Task returned is the serialized-object Task named in the using alias, not
            // System.Threading.Tasks.Task; the capture work is left to baseImagesStore.
            return baseImagesStore.StartVirtualDiskAppLayerCapture(virtualDiskPath, appLayerName, volumeId, licenseKeys);
        }

        public IQueryPage<CombinedMgmtNode> NextMongoServerNodes(PageProperties pageProperties)
        {
            // Fetches one page through pagingStorageOperations, passing pageProperties unchanged.
            return storage.RunQuery<IQueryPage<CombinedMgmtNode>>(s => pagingStorageOperations.NextManagementServerNodes(s, pageProperties));
        }

        public IList<CombinedMgmtNode> GetAllCombinedMgmtNodes()
        {
            return storage.RunQuery<IList<CombinedMgmtNode>>(s => commonStorageOperations.GetAllCombinedMgmtNodes(s));
        }

        public IList<MongoServerNode> GetAllMongoServerNodes()
        {
            return storage.RunQuery<IList<MongoServerNode>>(s => commonStorageOperations.GetAllMongoServerNodes(s));
        }

        public IEnumerable<ServerNode> GetAllManagementServers()
        {
            // Lists every ServerNode row with a criteria query and copies the result into a new
            // List before returning it.
            return storage.RunQuery(s => s.CreateCriteria<ServerNode>().List<ServerNode>()).ToList();
        }

        /// <summary>
        /// Enumerates the following cases in which CVD enforcement is NOT possible:
        /// <list type="number">
        /// <item><description>one or more CVD's does not exist</description></item>
        /// <item><description>one or more requested CVD's is an Archive</description></item>
        /// <item><description>one or more CVD's has active task on platform or management server</description></item>
        /// <item><description>one or more CVD's is attached to a user\volume</description></item>
        /// </list>
        /// </summary>
        /// <param name="count">Total number of devices to be validated. Use this parameter when pvds is narrower
        ///                     than full CVD list.</param>
        private IList<Pvd> PerformBasicEnforceValidations(ISession s, IList<PvdId> pvdIds, int count, bool mCleanup, bool isReference)
        {
            // Loads the devices with their containers, volumes, base images and objects, so the
            // validators can work without further loading.
            IList<Pvd> pvds = managementStorageOperations.GetCvdsWithContainersAndVolumesAndBIsAndObjects(s, pvdIds);

            // The existence check's result is not kept; every later validator's return value
            // replaces pvds, so each one receives only what the one before it returned and their
            // order decides what reaches the end.
            validate.ValidateCvdsExists(pvdIds, pvds, ServerEventMajorCode.ENFORCE_BI_FAILED);

            pvds = validate.ValidateCvdsAreNotArchive(pvds, count, ServerEventMajorCode.ENFORCE_BI_FAILED);
            pvds = validate.ValidateCvdsOfType(pvds, isReference, count, ServerEventMajorCode.ENFORCE_BI_FAILED);
            pvds = validate.ValidateCvdWithoutActualBaseOrAppLayer(pvds, count, ServerEventMajorCode.ENFORCE_BI_FAILED);
            pvds = validate.ValidateMCleanupCvdsWithoutActualBaseImage(pvds, mCleanup, count, ServerEventMajorCode.ENFORCE_BI_FAILED);

            // Unlike the other checks, this one receives no count; instead it gets the five task
            // kinds that block enforcement and a true flag.
            pvds = validate.ValidateCvdsHasNoTasksInProgress(pvds,
                new WorkTasks[] { WorkTasks.EnforceBaseImage, WorkTasks.EnforceAppLayers, WorkTasks.Restore, WorkTasks.Migrate, WorkTasks.Rebase },
                true, ServerEventMajorCode.ENFORCE_BI_FAILED);
            pvds = validate.ValidateCvdsWithoutPendingBaseImage(pvds, count, ServerEventMajorCode.ENFORCE_BI_FAILED);
            pvds = validate.ValidateCvdsDoNotHaveRestoreInProgress(pvds, count, ServerEventMajorCode.ENFORCE_BI_FAILED);

            return pvds;
        }

        private void EnableBranchReflectorAndNotify(IList<Container> containers, bool enabled)
        {
            // 10 and 20 are the fallback values passed for the connection limit and the cache size
            // in gigabytes.
            int defaultConnectionLimit = ConfigEnvironment.GetConfigNumericInt("branchReflectorDefaultConnectionLimit", 10);
            int defaultCacheSizeGb = ConfigEnvironment.GetConfigNumericInt("branchReflectorDefaultCacheSizeGb", 20);

            managementStorageOperations.EnableBranchReflector(containers, enabled, defaultConnectionLimit, defaultCacheSizeGb);
            // The wake-up message is sent after the branch reflector settings are written, so the
            // woken devices meet the new values.
            taskCreator.SendContainerMessage(containers, MessageType.WakeupDevice);
        }

        private void WakeupContainers(IList<ContainerId> containerIds, bool resetUploadCounter, ServerEventMajorCode errorCode)
        {
            IList<string> failed = new List<string>();

            // Loading, the existence check, the wake-ups and the failure list all happen inside
            // one RunUpdate; ThrowOnFailDevices is called only after that update returns.
            storage.RunUpdate((s) =>
            {
                IList<Container> containers = commonStorageOperations.GetContainers(s, containerIds);
                // Existence is checked before any message is sent, so no device is woken when the
                // check throws.
                validate.ValidateContainerExists(containerIds, containers, errorCode);

                // The batch lambda ignores its own session and works on the containers loaded in
                // the outer one.
                storage.RunBatchUpdate((s2) => RunWakeUp(containers, resetUploadCounter), containers.Count);

                // Failures are worked out by comparing the requested IDs with the loaded
                // containers.
                failed = ObjectSelector.SelectFailedContainers(containerIds, containers);
            });

            ThrowOnFailDevices(failed, errorCode);
        }

        private void RunWakeUp(IList<Container> containers, bool resetUploadCounter)
        {
            if (resetUploadCounter)
            {
                // The upload counter is reset before the wake-up message, so a device that
                // responds sees the counter already at zero.
                managementStorageOperations.UpdatePvdUploadCounterToZeroPercent(containers);
            }

            taskCreator.SendContainerMessage(containers, MessageType.WakeupDevice);
        }

        private static IList<Container> RetrieveContainers(IEnumerable<Pvd> pvds)
        {
            // Gives one container per device in input order, with no removal of duplicates.
            return pvds.Select(pvd => pvd.Container).ToList();
        }

        private MachineInventory GetCvdMachineInventory(Pvd cvd, ServerEventMajorCode majorCode)
        {
            // A null archive makes GetArchiveOpener pass a null ArchiveInfo to the machine file
            // system, which selects the device's current state rather than an archive.
            return GetCvdMachineInventory(cvd, null, majorCode);
        }

        private MachineInventory GetCvdMachineInventory(Pvd cvd, ExtendedArchiveInfo archive, ServerEventMajorCode majorCode)
        {
            // GetArchiveOpener returns null when the device is not found, and that null opener is
            // passed on to the deserializer.
            IFileOpener archiveOpener = GetArchiveOpener(archive, cvd.PvdId, majorCode);

            string path = StaticUtils.ConstructCvdObjectPath("machineInventory.xml");
            // The disk read is wrapped with the major code and the device's volume so errors from
            // it are tied to this operation.
            return WrapDiskOperation(() => XmlUtils.XmlDeserializeObject<MachineInventory>(archiveOpener, path), majorCode, cvd.Volume);
        }

        private CertificateBundle GetCertificatesBundle(Pvd cvd, ServerEventMajorCode majorCode)
        {
            return GetCertificatesBundle(cvd, null, majorCode);
        }

        private CertificateBundle GetCertificatesBundle(Pvd cvd, ExtendedArchiveInfo archive, ServerEventMajorCode majorCode)
        {
            // Uses the same opener lookup as the machine inventory reader; only the XML file and
            // the result type differ.
            IFileOpener archiveOpener = GetArchiveOpener(archive, cvd.PvdId, majorCode);

            string path = StaticUtils.ConstructCvdObjectPath("certificateBundle.xml");
            return WrapDiskOperation(() => XmlUtils.XmlDeserializeObject<CertificateBundle>(archiveOpener, path), majorCode, cvd.Volume);
        }

        /// <summary>
        /// Runs a writer against a Deflate compressor that writes into memory and returns the
        /// compressed bytes, which are raw deflate data with no gzip header.
        /// </summary>
        private static byte[] StreamToByteArray(Action<Stream> action)
        {
            using (var destinationStream = new MemoryStream())
            {
                using (var stream = new System.IO.Compression.DeflateStream(destinationStream, System.IO.Compression.CompressionMode.Compress))
                {
                    action(stream);
                    stream.Flush();
                    destinationStream.Flush();

                    // Closing the DeflateStream writes its last compressed block; reading before
                    // that would give incomplete data, and MemoryStream.ToArray still works after
                    // the stream is closed.
                    stream.Close();
                    destinationStream.Close();

                    return destinationStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads a base image's machine inventory; returns null when the base image is not stored
        /// or the locator finds no volume for it.
        /// </summary>
        private MachineInventory GetBiMachineInventory(ImageIdentifier biId, ServerEventMajorCode majorCode)
        {
            //check if exists
            var bi = storage.RunQuery<BaseImage>(s => commonStorageOperations.GetBaseImageByBiIdentifier(s, biId, false));

            if (bi == null)
            {
                return null;
            }

            //find the location
            Volume volume = ManagementEnvironment.GetBiLocator().GetBiLocation(biId);

            if (volume == null)
            {
                return null;
            }

            return WrapDiskOperation(() =>
            {
                IFileSystem mountedFileSystem = ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(volume);

                // The view is rooted at the version's folder, so the same object path used for
                // device inventories finds the file inside that version.
                IFileSystem baseImageFileSystemview = new MountedFileSystem(mountedFileSystem, StaticUtils.ConstructBiVersionPath(biId));

                return XmlUtils.XmlDeserializeObject<MachineInventory>(baseImageFileSystemview, StaticUtils.ConstructCvdObjectPath("machineInventory.xml"));
            }, majorCode, volume);
        }

        private byte[] InternalProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds, bool plain)
        {
            UTCDateTime executionTime = UTCDateTime.UtcNow;
            // Builds a dry-run program-list report for biId compared with biIds, stamped with the
            // current UTC time and marked NotEnforced.
            var reporter = new ProgramListDryRun(null, GetUserName(), biId, null, null, null, null, biIds, executionTime, EnforceStatus.NotEnforced);
            // The report is written into the compressing stream, so the returned bytes are
            // deflate-compressed; plain is passed straight to CreateReport.
            return StreamToByteArray(fileStream => reporter.CreateReport(fileStream, new DummyQueueStatus(), plain));
        }

        /// <summary>
        /// Builds a Pvd from an archive: reads cvd.info, fills file and byte counts from the
        /// archive manifest, and sets MinimalSetTime when a dynamic minimal set file exists.
        /// Returns null when cvd.info is absent.
        /// </summary>
        private static Pvd GetArchivedPvd(IFileOpener opener, ExtendedArchiveInfo archiveInfo)
        {
            Pvd cvdInfo;
            using (IFileStream fileStream = opener.OpenFileRead(new FileProperties { path = "cvd.info", type = FileType.PlainData }))
            {
                if (fileStream == null)
                {
                    return null;
                }

                // The buffer is sized from the file length and filled completely before
                // deserializing.
                var buffer = ArrayAllocator<byte>.Allocate(fileStream.Length);
                fileStream.ReadFully(buffer, buffer.Length);

                var serializer = new CvdObjectsSerializer();

                cvdInfo = serializer.Deserialize(buffer).ToCvd();
            }

            IStreamingManifest manifest = ManifestUtils.GetBinaryStreamingManifest(opener, "manifest");
            cvdInfo.PvdFileCount = manifest.TotalDataCount;
            // Manifest totals are cast to long for the Pvd fields; encrypted-file counts are taken
            // separately.
            cvdInfo.PvdByteCount = (long)manifest.TotalFileSize;

            cvdInfo.PvdEfsFileCount = manifest.TotalEncryptedFileCount;
            cvdInfo.PvdEfsByteCount = (long)manifest.TotalEncryptedFileSize;

            using (IFileStream minimalStream = opener.OpenFileRead(new FileProperties { path = StaticUtils.ConstructCvdObjectPath("dynamicMinimalSet.xml"), type = FileType.PlainData }))
            {
                if (minimalStream != null)
                {
                    // Only whether the file can be opened matters; when it can, the archive time
                    // is used as the minimal set time.
                    cvdInfo.MinimalSetTime = archiveInfo.ArchiveTime;
                }

                return cvdInfo;
            }
        }

        private IFileOpener GetArchiveOpener(ExtendedArchiveInfo archive, PvdId pvdId, ServerEventMajorCode majorCode)
        {
            // it is ok to get volume from DB out of transaction
            IList<Pvd> pvds = storage.RunQuery(s => managementStorageOperations.GetCvdsWithContainersAndVolumes(s, new List<PvdId> { pvdId }));
            if (pvds.Count == 0)
            {
                return null;
            }
                
            Volume volume = pvds[0].Volume;

            return WrapDiskOperation(() =>
            {
                IFileSystem mountedFileSystem = ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(volume);
                IDedupIndex mountedDedupIndex = ManagementEnvironment.GetVolumeMounter().MountDedupIndex(volume);

                // A null archive gives a null ArchiveInfo; otherwise machine version and archive
                // time pick the archive.
                ArchiveInfo archiveInfo = archive == null ? null : new ArchiveInfo(archive.MachineVersion, archive.ArchiveTime);
                // Both the dedup file system and the dedup index are mounted, because the machine
                // file system is built from the two together.
                var flatteningFileSystem = CvdAccessor.CreateMachineFileSystem(serverCommonEnvironment, pvdId, volume, mountedFileSystem, mountedDedupIndex);
                return flatteningFileSystem.GetArchiveOpener(archiveInfo);
            }, majorCode, volume);
        }

        private AssignmentAndDriveCompatibilityValidationResult ValidateRestore(Container container, Pvd cvd,
            ContainerCharacteristics characteristics)
        {
            // Both files are read before validating; a missing device yields a null opener, which
            // the drive validator then receives along with the inventory.
            MachineInventory machineInventory = GetCvdMachineInventory(cvd, ServerEventMajorCode.COMPATIBILITY_VALIDATION_FAILED);
            CertificateBundle certificatesBundle = GetCertificatesBundle(cvd, ServerEventMajorCode.COMPATIBILITY_VALIDATION_FAILED);

            DriveCompatibilityValidationResult driveResult = new DriveCompatibilityValidationResult();
            IDriveLetterValidator dLetterValidator = ManagementEnvironment.GetDriveLetterValidator();

            driveResult.ValidationProblem = dLetterValidator.ValidateByCvdDrives(cvd, machineInventory, characteristics);
            // Drive details are filled only when the drive check failed, so a valid result carries
            // no source or target drives.
            if (!driveResult.Valid)
            {
                DriveInformation[] drives = null;
                if (machineInventory != null)
                {
                    // Source drives stay null when there is no machine inventory; otherwise only
                    // drives that were backed up are reported.
                    drives = dLetterValidator.GetOnlyBackedUpDrives(cvd.PvdDriveLetters, machineInventory.FixedDrives);
                }

                driveResult.SourceByteCount = cvd.PvdByteCount;
                driveResult.SourceDrives = drives;
                // characteristics itself is dereferenced here, so callers must pass a non-null
                // value; only its inventory may be missing.
                if (characteristics.MachineInventory != null)
                {
                    driveResult.TargetDrives = characteristics.MachineInventory.FixedDrives;
                }

            }

            // The pre-validation's problems are handed into the full assignment check, so the
            // final result includes both sets.
            AssignmentCompatibilityValidationResult preValidationResult = validation.ValidateRestore(cvd.PvdId, container.ContainerId);
            AssignmentCompatibilityValidationResult validationResult =
                assignmentCompatibilityVerifier.ValidateRestore(cvd, container, null, false, certificatesBundle, false,
                    preValidationResult.ValidationProblems);

            return new AssignmentAndDriveCompatibilityValidationResult
            {
                DriveCompatibilityValidationResult = driveResult,
                AssignmentCompatibilityValidationResult = validationResult
            };
        }

        /// <summary>
        /// The dictionary works as a set: duplicate pending base images across devices collapse to
        /// one key, each with the value true. Null input gives an empty dictionary without a query.
        /// </summary>
        private IDictionary<ImageIdentifier, bool> GetUniquePendingBIs(IEnumerable<Pvd> validPvds)
        {
            var uniquePendingBis = new Dictionary<ImageIdentifier, bool>();

            if (validPvds != null)
            {
                var biIds =
                    storage.RunQuery<IList<BaseImage>>(
                        s =>
                            managementStorageOperations.GetAllCvdsPendingLayers(s,
                                validPvds.Select(x => x.PvdId)))
                        .Select(x => x.GetImageIdentifier()).ToList();

                foreach (var biId in biIds)
                {
                    uniquePendingBis[biId] = true;
                }
            }

            return uniquePendingBis;
        }

        /// <summary>
        /// Wraps any existing filter in a new And expression and adds a reference-flag equality,
        /// changing pageProperties in place; an existing filter F becomes And(F) with a test on
        /// whether CVD_IS_REFERENCE equals the reference argument.
        /// </summary>
        private static void AddReferenceFilter(PageProperties pageProperties, bool reference)
        {
            var filterAnd = FilterExpressions.And();

            if (pageProperties.Filter != null)
            {
                filterAnd.FilterExpressions.Add(pageProperties.Filter);
            }

            // The new And replaces the old filter even when none was set, so the reference
            // condition is always added to an And expression.
            pageProperties.Filter = filterAnd;

            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_IS_REFERENCE, QueryFilterOperator.Eq, reference));
        }

        #endregion
    }
}
