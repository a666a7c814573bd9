/*
 * Records an application layer on a reference machine in two phases. The pre phase writes machine
 * objects, the local manifest, the hard link store and the VSS copies of the registry hives into
 * the pre folder. It then uploads an empty image, and the success of that upload turns on
 * RecordingLayer. The post phase captures the same set into the post folder and derives the layer
 * by comparing post against pre: manifest, inventory, DLL product ids, drivers, hard links and
 * hives. It stores the resulting objects on the container's Gofer and uploads the layer manifest
 * through the hybrid file system. A configured appStackDirForLayerCapture skips the pre snapshot
 * and hands the post phase to FakeCaptureHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
	/// <summary>
	/// 	Handles the dirty work of collecting state, taking a snapshot,
	/// 	comparing with the reference state, and packaging results for
	/// 	uploading via the TASK upload action.
	/// </summary>
	public class LayerRecordingOperation : ILayerRecordingOperation
	{
		private readonly ILogger logger = LogFactory.GetLogger(typeof (LayerRecordingOperation));
        private IThrottler throttler = T.Self.GetThrottler();
        private IMarquee marquee = T.Self.GetMarquee();
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private IManifestOps manifestOps = T.Self.CreateManifestOps();
        private IPathLore pathLore = T.Self.GetPathLore();
        /// <summary>
        /// Paths of the local base image hives. Each capture copies them into its folder,
        /// CalculateDeltaRegistry reduces the post copies by the pre copies, and
        /// InjectHivesInManifest adds them to the layer manifest.
        /// </summary>
        private string[] localHives = T.Self.CreateBeeKeeper().GetLocalBaseImageHivePaths();
        private IHybridFileSystem hybridFileSystem = T.Self.CreateHybridFileSystem();
        /// <summary>
        /// Progress token created by StartCapture and passed to the manifest molder, so
        /// StartCapture must run before MoldLocalManifest.
        /// </summary>
        private IProgressToken initializingToken;
        /// <summary>
        /// The layer manifest: built by CalculateAppLayerManifest, summed with the hives by
        /// InjectHivesInManifest, then saved to the catalog and uploaded.
        /// </summary>
        private IStreamingManifest appLayerManifest;
        /// <summary>
        /// Set, together with lastDllProductIdMap and lastDriverBundle, by the latest
        /// SerializeObjectsToDir. During the post phase they hold the post state that
        /// CalculateDeltaCvdObjects compares with the pre files.
        /// </summary>
        private MachineInventory lastMachineInventory;
        private DllProductId[] lastDllProductIdMap;
        /// <summary>
        /// The layer* fields are filled during CalculateDeltaDir and handed to the Gofer by
        /// UploadLayerCvdObjects; they stay null until the delta has been computed.
        /// </summary>
        private DllProductId[] layerDllProductIdMap;
        private DriverBundle layerDriverBundle;
        private IHardLinkSteward layerHardLinkSteward;
        private MachineInventory layerMachineInventory;
        private DriverBundle lastDriverBundle;

        /// <summary>
        /// The first step of recording a layer: the machine is captured into the pre folder and an
        /// empty image is uploaded; its completion turns recording on. The app stack path skips
        /// the pre capture.
        /// </summary>
        public void PreLayerRecordingAction()
        {
            if (!ShouldFakeAppLayer())
            {
                // The shim action does nothing here. The folder receives the serialized objects,
                // the local manifest, the hard link store and the VSS copies of the hives.
                CaptureSnapshot(DesktopState.PreLayerRecording, pathLore.GetPath(SpecialPath.PreLayerRecordingPath), () => { }, Announcement.PrescanStarted);
            }
            // The empty upload runs in both flows, because OnPreUploadComplete is where
            // RecordingLayer gets turned on.
            EmptyUpload();
        }

        /// <summary>
        /// The last step: the machine is captured into the post folder, the layer is worked out
        /// against the pre capture and uploaded (or the app stack's layer is uploaded as it is).
        /// </summary>
        public void PostLayerRecordingAction()
        {
            if (ShouldFakeAppLayer())
            {
                UploadFakeAppLayer();
                return;
            }
            CaptureSnapshot(DesktopState.PostLayerRecording, pathLore.GetPath(SpecialPath.PostLayerRecordingPath), () => { }, Announcement.PostscanStarted);
            // CalculateDeltaDir needs the last* fields just set by this post capture and the pre
            // folder written by PreLayerRecordingAction. UploadLayer in turn needs the layer*
            // fields it fills.
            CalculateDeltaDir();
            LogObjects();
            UploadLayer();
        }

        /// <summary>
        /// The app stack captures record only the machine objects, before and after the install.
        /// </summary>
        public void PreAppStackCapture()
        {
            CaptureObjects(pathLore.GetPath(SpecialPath.PreLayerRecordingPath), () => { });
        }

        public void PostAppStackCapture()
        {
            // The post objects go to the CocatoFileCapture path, not the post recording folder.
            CaptureObjects(pathLore.GetPath(SpecialPath.CocatoFileCapture), () => { });
        }

        public void ResumeRecordingAction()
        {
            // The flag is only set when it is off, and the reconnect is scheduled in both cases,
            // after the reconnectIntervalMs configuration value.
            if (!marquee.RecordingLayer)
            {
                marquee.RecordingLayer = true;
            }
            T.Self.GetConnecteur().ReconnectAfterInterval(Interval("reconnectIntervalMs"));
        }

        private static bool ShouldFakeAppLayer()
        {
            string appStackDir = AppStackDir();
            // Any non-empty appStackDirForLayerCapture switches to the app stack flow; null or
            // empty keeps the normal pre/post capture.
            return !string.IsNullOrEmpty(appStackDir);
        }

        private int Interval(string keyName)
        {
            return T.Self.GetConfiguration().GetConfigInt(keyName);
        }

        /// <summary>
        /// In the normal flow, returns the current validation data with OfficeLicense passed
        /// through SubtractArrays against the entries saved in the pre folder. In the app stack
        /// flow the data comes back unchanged.
        /// </summary>
        public static ValidationData CollectDeltaValidationData()
        {
            if (ShouldFakeAppLayer())
            {
                return T.Self.CollectValidationData();
            }
            // This file is written by SerializeObjectsToDir during the pre capture, so the pre
            // phase must already have run.
            string officeLicensePath = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.PreLayerRecordingPath), "officeLicenseStatus.xml");
            OfficeLicenseStatus[] oldOffice = T.Self.XmlDeserializeObject<OfficeLicenseStatus[]>(officeLicensePath);
            ValidationData validationData = T.Self.CollectValidationData();
            validationData.OfficeLicense = T.Self.SubtractArrays<OfficeLicenseStatus>(validationData.OfficeLicense, oldOffice);
            return validationData;
        }

        /// <summary>
        /// Follows the same pattern for the machine inventory. The app stack flow returns the full
        /// current inventory; otherwise the inventory goes through CompareInventoryToPre with the
        /// pre folder.
        /// </summary>
        public static MachineInventory CollectDeltaMachineInventory()
        {
            if (ShouldFakeAppLayer())
            {
                return T.Self.CollectMachineInventory();
            }
            MachineInventory layerMachineInventory = T.Self.CollectMachineInventory();
            return CompareInventoryToPre(layerMachineInventory, T.Self.GetPathLore().GetPath(SpecialPath.PreLayerRecordingPath));
        }

        /// <summary>
        /// Builds a new inventory from the current one and the machineInventory.xml saved in
        /// preDir, passing four of its lists through SubtractArrays with the current list first.
        /// For example, with pre programs {A, B} and current {A, B, C}, only C is meant to remain.
        /// It is called with the post capture's inventory by CalculateDeltaCvdObjects and with a
        /// fresh collection by CollectDeltaMachineInventory.
        /// </summary>
        public static MachineInventory CompareInventoryToPre(MachineInventory currentMachineInventory, string preDir)
        {
            string machineInventoryPath = PathUtils.FullPath(preDir, "machineInventory.xml");
            MachineInventory oldMachineInventory = T.Self.XmlDeserializeObject<MachineInventory>(machineInventoryPath);
            // We specifically do not subtract FixedDrives, because they are injected during publish in the image
            // so we always want to apply the new ones.
            MachineInventory subtractedMachineInventory = new MachineInventory
            {
                AddRemovePrograms = T.Self.SubtractArrays(currentMachineInventory.AddRemovePrograms, oldMachineInventory.AddRemovePrograms),
                LocalServices = T.Self.SubtractArrays(currentMachineInventory.LocalServices, oldMachineInventory.LocalServices),
                DotNetVersions = T.Self.SubtractArrays(currentMachineInventory.DotNetVersions, oldMachineInventory.DotNetVersions),
                HWDevices = T.Self.SubtractArrays(currentMachineInventory.HWDevices, oldMachineInventory.HWDevices),
                FixedDrives = currentMachineInventory.FixedDrives
            };
            return subtractedMachineInventory;
        }

        /// <summary>
        /// Logs the computed manifest and inventory, so it is only meaningful after
        /// CalculateDeltaDir has filled them.
        /// </summary>
        private void LogObjects()
        {
            T.Self.LogManifest(appLayerManifest, "AppLayer_Manifest");
            T.Self.LogObject(typeof (LayerRecordingOperation).Name, layerMachineInventory, "AppLayer_Inventory");
        }

        private void UploadLayer()
        {
            // Sets the objects on the Gofer first, then starts the manifest upload. The hybrid
            // file system is the opener, so files are read through the native file registrations
            // made in CalculateDeltaRegistry.
            UploadLayerCvdObjects();
            StartUpload(appLayerManifest, hybridFileSystem);
        }

        private void StartUpload(IStreamingManifest manifestToUpload, IFileOpener opener)
        {
            // For now we assume all content are external resources, and not embedded within the manifest.
            bool isEmbeddedData = false;
            // We can assume the volume exists, since we're in the middle of recording a layer for this machine.
            var imageInfo = new EndPointImageInfo(null, new ImageIdentifier[0], new ImageVersion(1, 1));
            // Completion is reported to OnPostUploadComplete, and the returned token drives the
            // PostLayerRecording progress on the marquee.
            IProgressToken uploadProgress = T.Self.GetAgent().Upload(manifestToUpload, opener, imageInfo, OnPostUploadComplete,
                                         isEmbeddedData);
            T.Self.GetMarquee().Update(DesktopState.PostLayerRecording, uploadProgress);
        }

        private static string AppStackDir()
        {
            return T.Self.GetConfiguration().GetConfigString("appStackDirForLayerCapture");
        }

        private void UploadLayerCvdObjects()
        {
            // The first three names are the same file names that CompareInventoryToPre and
            // CalculateDeltaCvdObjects read from the pre folder.
            IGofer gofer = T.Self.GetContainer().Gofer;
            gofer.SetObject("machineInventory.xml", layerMachineInventory);
            gofer.SetObject("dllProductIds.xml", layerDllProductIdMap);
            gofer.SetObject("driverBundle.xml", layerDriverBundle);
            // The macro dictionary comes from a freshly created macro expander, not from either
            // capture.
            gofer.SetObject("macroDictionary.xml", T.Self.CreateMacroExpander().MacroDictionary);
            gofer.SetObject("hardLinkStore.xml", layerHardLinkSteward.GetCvdObject());
        }

        /// <summary>
        /// Uploads a newly constructed Manifest with no entries added and a null opener, together
        /// with the empty inventory from UploadEmptyCvdObjects. Completion goes to
        /// OnPreUploadComplete.
        /// </summary>
        private void EmptyUpload()
        {
            // For now we assume all content are external resources, and not embedded within the manifest.
            bool isEmbeddedData = false;

            var manifest = new Manifest();
            IVssFileSystem opener = null;
            var imageInfo = new EndPointImageInfo(null, new ImageIdentifier[0], PvdInfo.ImageVersionOne);

            UploadEmptyCvdObjects();
            T.Self.GetAgent().Upload(manifest, opener, imageInfo, OnPreUploadComplete, isEmbeddedData);
        }

        private void UploadEmptyCvdObjects()
        {
            // Each list is an empty array rather than null, so the pre image carries an inventory
            // with five empty lists.
            var emptyInv = new MachineInventory
                               {
                                   AddRemovePrograms = new AddRemoveProgram[0],
                                   LocalServices = new LocalService[0],
                                   FixedDrives = new DriveInformation[0],
                                   HWDevices = new HWDevice[0],
                                   DotNetVersions = new DotNetVersion[0]
                               };
            T.Self.GetContainer().Gofer.SetObject("machineInventory.xml", emptyInv);
        }

        /// <summary>
        /// Compute the Layer objects in the directory configured to hold it.
        /// </summary>
        private void CalculateDeltaDir()
        {
            // Order matters. The manifest delta must exist before CalculateHardLinkDelta and
            // InjectHivesInManifest use appLayerManifest. The hive reduction and native file
            // registration must happen before the hives are read into the manifest. SaveManifest
            // stores the final summed manifest.
            RecreateOutputDir(T.Self.GetPathLore().GetPath(SpecialPath.DeltaLayerRecordingPath));
            CalculateAppLayerManifest();
            CalculateDeltaCvdObjects(T.Self.GetPathLore().GetPath(SpecialPath.PreLayerRecordingPath));
            CalculateHardLinkDelta();
            CalculateDeltaRegistry();
            InjectHivesInManifest();
            SaveManifest();
        }

        private void SaveManifest()
        {
            T.Self.GetManifestCatalog().SetUploadManifest(appLayerManifest);
        }

        private void InjectHivesInManifest()
        {
            // The hive paths are read through the hybrid file system after CalculateDeltaRegistry
            // has registered a native file for each one, and their entries are summed into the
            // layer manifest.
            IManifest localHivesManifest = manifestOps.BuildManifestFromFiles(localHives, hybridFileSystem);
            appLayerManifest = manifestOps.SumManifestStreaming(appLayerManifest, localHivesManifest);
        }

        private void CalculateDeltaRegistry()
        {
            string preDir = T.Self.GetPathLore().GetPath(SpecialPath.PreLayerRecordingPath);
            string postDir = T.Self.GetPathLore().GetPath(SpecialPath.PostLayerRecordingPath);
            // Each hive's pre and post copies are found by its file name in the two capture
            // folders. The post copy is reduced in place by the pre copy through a LayerCapture
            // sieve, and the hive path is then registered to that post file.
            foreach (var localHive in localHives)
            {
                string fileName = PathUtils.FileName(localHive);
                string prePath = PathUtils.FullPath(preDir, fileName);
                string postPath = PathUtils.FullPath(postDir, fileName);
                var hiveSieve = T.Self.CreateHiveSieve(localHive, HiveSieveRulesType.LayerCapture);
                T.Self.SubtractRegistryHivesInPlace(postPath, prePath, hiveSieve);
                hybridFileSystem.RegisterNativeFile(localHive, postPath);
            }
        }

        /// <summary>
        /// Serialize and deserialize the CVD objects that reside outside of the PVD.
        /// </summary>
        /// <param name="preDir">The directory containing the previous layer.</param>
        private void CalculateDeltaCvdObjects(string preDir)
        {
            // These pre files were written by SerializeObjectsToDir during the pre capture; the
            // last* fields compared with them were filled by the post capture.
            string dllProductIdPath = PathUtils.FullPath(preDir, "dllProductIds.xml");
            string driverBundlePath = PathUtils.FullPath(preDir, "driverBundle.xml");
            DllProductId[] dllProductIds = T.Self.XmlDeserializeObject<DllProductId[]>(dllProductIdPath);
            DriverBundle driverBundle = T.Self.XmlDeserializeObject<DriverBundle>(driverBundlePath);

            layerMachineInventory = CompareInventoryToPre(lastMachineInventory, preDir);
            layerDllProductIdMap = T.Self.SubtractArrays(lastDllProductIdMap, dllProductIds);
            // Only InfInfo is compared, and the layer bundle is built with just that array set.
            InfInfo[] infInfo = T.Self.SubtractArrays(lastDriverBundle.InfInfo, driverBundle.InfInfo);

            layerDriverBundle = new DriverBundle {InfInfo = infInfo};
        }

        private void CalculateHardLinkDelta()
        {
            string preDir = T.Self.GetPathLore().GetPath(SpecialPath.PreLayerRecordingPath);
            // CopyFilesToDir stored the hard link store under its own file name in the pre folder,
            // so the same name locates the pre copy.
            string preHardLinkPath = PathUtils.FullPath(preDir, PathUtils.FileName(pathLore.GetPath(SpecialPath.HardLinkStewardPath)));

            IHardLinkSteward preHardLinkSteward = T.Self.ReadHardLinkSteward(preHardLinkPath);

            HardLinkVolumeMap oldHardLinks = preHardLinkSteward.GetHardLinkVolumeMap();
            // The current local hard link map is reduced by the pre map with appLayerManifest
            // passed in, which is why CalculateAppLayerManifest must run first.
            HardLinkVolumeMap newHardLinks = T.Self.SubtractHardLinkGroups(T.Self.GetLocalManifestMolder().LocalHardLinkSteward.GetHardLinkVolumeMap(), oldHardLinks, appLayerManifest);

            layerHardLinkSteward = T.Self.CreateHardLinkSteward(newHardLinks);
        }

        /// <summary>
        /// Create a manifest containing only the app layer files. This calculation happens offline after the app layer
        /// image has already been uploaded.
        /// </summary>
        private void CalculateAppLayerManifest()
        {
            // Calculate the delta manifest.
            string manifestFileName = PathUtils.FileName(pathLore.GetPath(SpecialPath.LocalManifestPath));
            // CopyFilesToDir placed both copies in the capture folders under the local manifest's
            // file name.
            string manifestPath = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.PostLayerRecordingPath), manifestFileName);
            string prePath = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.PreLayerRecordingPath), manifestFileName);

            IStreamingManifest preManifest = manifestOps.ReadStreamingManifestAndUpgradeIfNeeded(prePath);
            IStreamingManifest postManifest = manifestOps.ReadStreamingManifestAndUpgradeIfNeeded(manifestPath);

            // The post manifest is passed first, as the newer side, and the pre manifest second.
            IStreamingManifest deltaManifest = T.Self.DeltaForLayerRecording(postManifest, preManifest);

            // Manifest pruning removes files that will cause problems at the application layer stage.
            IStreamingManifest prunedManifest = manifestOps.PruneFromManifestStreaming(deltaManifest, IrrelevantForAppCapture);

            // Modify the manifest to be suitable to an app layer image, like changing updates to adds.
            appLayerManifest = manifestOps.ModifyManifest(prunedManifest, ReplaceUpdateWithAdd);
        }

        private void UploadFakeAppLayer()
        {
            var helper = new FakeCaptureHelper(this);
            helper.UploadFakeAppLayer();
        }
        
        /// <summary>
        /// Deletes and recreates outputDir before writing, so nothing from an earlier capture
        /// remains in it. shimAction runs last, after the objects are written.
        /// </summary>
        public void CaptureObjects(string outputDir, System.Action shimAction)
        {
            RecreateOutputDir(outputDir);
            SerializeObjectsToDir(outputDir);
            shimAction.Invoke();
        }

        /// <summary>
        /// Runs in order: start the capture state and progress token, write the objects, mold the
        /// local manifest with that token, validate the VSS hives, then copy the manifest, the hard
        /// link store and the VSS hive files into the folder.
        /// </summary>
        private void CaptureSnapshot(DesktopState state, string outputDir, System.Action shimAction, Announcement announceType)
        {
            logger.TraceFormat("CaptureSnapshot state={0} outputDir={1}", state, outputDir);
            StartCapture(state, announceType);
            CaptureObjects(outputDir, shimAction);
            MoldLocalManifest();
            T.Self.ValidateVssHives();
            CopyFilesToDir(PathsToCopy(), outputDir);
        }

        private void MoldLocalManifest()
        {
            logger.TraceFormat("MoldLocalManifest");
            T.Self.GetLocalManifestMolder().Mold(initializingToken);
        }

        private void RecreateOutputDir(string outputDir)
        {
            logger.TraceFormat("RecreateOutputDir");
            // The folder is removed recursively first, so it is empty once recreated.
            T.Self.RecursiveDirectoryDelete(outputDir);
            win32FileSystem.CreateDirectory(outputDir);
        }

        private List<string> PathsToCopy()
        {
            // The local manifest and hard link store are copied from their configured paths, while
            // each hive is copied from its path translated into the VSS snapshot.
            var paths = new List<string>(new [] 
                {
                    pathLore.GetPath(SpecialPath.LocalManifestPath),
                    pathLore.GetPath(SpecialPath.HardLinkStewardPath),
                });
            foreach (var localHive in localHives)
            {
                string translatedPath = T.Self.GetVssSnapshot().TranslatePath(localHive);
                paths.Add(translatedPath);
            }
            return paths;
        }

        private void CopyFilesToDir(List<string> sourcePaths, string dir)
        {
            try
            {
                logger.TraceFormat("CopyFilesToDir");
                // Existing files of the same name in the folder are overwritten, and each copy is
                // named by its source file name only.
                bool overwrite = true;
                foreach (string source in sourcePaths)
                {
                    string newPath = PathUtils.FullPath(dir, PathUtils.FileName(source));
                    win32FileSystem.CopyFile(source, newPath, overwrite);
                }
            }
            catch (Exception ex)
            {
                // On any failure the VSS snapshot is validated and the original exception is
                // rethrown with throw;, so the caller still sees the copy failure.
                logger.WarnFormat("CopyFilesToDir failed (error: {0}), validating VSS", ex.Message);
                T.Self.GetVssSnapshot().Validate(null);
                throw;
            }
        }

        /// <summary>
        /// Serialize all the objects that need to go into the pre image, to be later uploaded by the
        /// LayerCapture operation.
        /// </summary>
        /// <param name="dir">Directory where to place the objects.</param>
        private void SerializeObjectsToDir(string dir)
        {
            // Inventory, DLL product ids and driver bundle are kept in the last* fields as well as
            // written to disk, because CalculateDeltaCvdObjects compares the in-memory post values
            // with the pre files. The Office license status is only written, for
            // CollectDeltaValidationData to read back.
            logger.TraceFormat("CollectMachineInventory");
            string machineInventoryPath = PathUtils.FullPath(dir, "machineInventory.xml");
            lastMachineInventory = T.Self.CollectMachineInventory();
            T.Self.XmlSerializeObject(lastMachineInventory, machineInventoryPath);

            logger.TraceFormat("CollectOfficeLicenseStatus");
            string officeLicensePath = PathUtils.FullPath(dir, "officeLicenseStatus.xml");
            T.Self.XmlSerializeObject(T.Self.CollectOfficeLicenseStatus(), officeLicensePath);

            logger.TraceFormat("CollectDllProductIdsMap");
            string dllProductIdsPath = PathUtils.FullPath(dir, "dllProductIds.xml");
            lastDllProductIdMap = T.Self.CollectDllProductIdsMap();
            T.Self.XmlSerializeObject(lastDllProductIdMap, dllProductIdsPath);

            logger.TraceFormat("CollectDriverBundle");
            string driverBundlePath = PathUtils.FullPath(dir, "driverBundle.xml");
            lastDriverBundle = T.Self.CollectDriverBundle();
            T.Self.XmlSerializeObject(lastDriverBundle, driverBundlePath);
        }

        private void StartCapture(DesktopState state, Announcement announceType)
        {
            // Any running transfer is cancelled and throttling is disabled before the capture
            // starts; sleep prevention is requested with the preventSleepOnRefMachineUpload
            // argument.
            T.Self.GetSteadyState().CancelTransfer(CancelSource.Undefined);
            throttler.Disable();
            T.Self.PreventSystemSleep("preventSleepOnRefMachineUpload");
            // A new manual token replaces the previous one on each capture and is shown on the
            // marquee against the given state.
            initializingToken = T.Self.CreateManualProgressToken();
            marquee.Update(state, initializingToken);
        }

        /// <summary>
        /// Only cancels any running transfer; it is called from HandleSuccess and
        /// HandleNetworkError.
        /// </summary>
        private void FinishCapture()
        {
            logger.TraceFormat("FinishCapture");
			T.Self.GetSteadyState().CancelTransfer(CancelSource.Undefined);
        }

        /// <summary>
        /// Replace update manifest entries to add manifest entries
        /// because other manifests where on the machine.
        /// </summary>
        public static void ReplaceUpdateWithAdd(ManifestNode node)
        {
            // File nodes become adds carrying data, and directory nodes become adds carrying
            // metadata only. The node's existing operation is not checked, and nodes of other
            // types are left unchanged.
            if (node.Type == EntryType.File)
            {
                node.Operation = ManifestOperation.Add;
                node.Content = ManifestContent.Data;
            }
            else if (node.Type == EntryType.Directory || node.Type == EntryType.File)
            {
                node.Operation = ManifestOperation.Add;
                node.Content = ManifestContent.Meta;
            }
        }

        private void SaveMachineVersionAndConnect(ImageVersion imageVersion)
        {
            // The server and local CVD both get the new version, and the local one takes the
            // server's PvdId before SaveLocalPvd, so the saved state includes them. The connect is
            // queued only after saving.
            IContainer container = T.Self.GetContainer();
            container.ServerCvd.MachineVersion = imageVersion;
            container.LocalCvd.MachineVersion = imageVersion;
            container.LocalCvd.PvdId = container.ServerCvd.PvdId;
            container.SaveLocalPvd();
            T.Self.GetConnecteur().EnqueueConnect();
        }

        public void OnPreUploadComplete(ServerError error, ImageVersion imageVersion)
        {
            LogBook.LogMajorInfo("OnPreUploadComplete: {0} {1}", error, imageVersion);
            if (error.IsSuccess)
            {
                HandleSuccess(imageVersion);
                // RecordingLayer is set only after HandleSuccess has saved the version and queued
                // the connect; on failure it is left as it was.
                T.Self.GetMarquee().RecordingLayer = true;
            }
            else
            {
                HandleError(error);
            }
        }

        /// <summary>
        /// Handles completion the same way as the pre upload, except that success does not touch
        /// RecordingLayer.
        /// </summary>
        public void OnPostUploadComplete(ServerError error, ImageVersion imageVersion)
        {
            LogBook.LogMajorInfo("OnPostUploadComplete: {0} {1}", error, imageVersion);
            if (error.IsSuccess)
            {
                HandleSuccess(imageVersion);
            }
            else
            {
                HandleError(error);
            }
        }

        private void HandleSuccess(ImageVersion imageVersion)
        {
            FinishCapture();
            SaveMachineVersionAndConnect(imageVersion);
        }

        private void HandleNetworkError()
        {
            FinishCapture();
            // A network error is not reported onward; instead a reconnect is scheduled after
            // serverFailureRetryIntervalMs.
            int retryIntervalMs = T.Self.GetConfiguration().GetConfigInt("serverFailureRetryIntervalMs");
            T.Self.GetConnecteur().ReconnectAfterInterval(retryIntervalMs);
        }

        private void HandleError(ServerError error)
        {
            // Only NetworkError gets the retry path; every other code goes to HandleUploadError.
            if (error.ErrorCode == ServerError.Code.NetworkError)
            {
                HandleNetworkError();
            }
            else
            {
                T.Self.HandleUploadError(error);
            }
        }

        /// <summary>
        /// Returns true for nodes to drop from the app layer manifest. MovedToBi nodes are always
        /// dropped; a directory is kept only when it is an Add, a file only when it carries data
        /// content, and nodes of any other type are kept. For example, a directory marked Update is
        /// dropped, while a file Add with data stays.
        /// </summary>
        public static bool IrrelevantForAppCapture(ManifestNode node)
        {
            if (node.Operation == ManifestOperation.MovedToBi)
            {
                return true;
            }
            switch (node.Type)
            {
                case EntryType.Directory:
                    return !(node.Operation == ManifestOperation.Add);
                case EntryType.File:
                    return !node.IsContentData();
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// A delta operation whose update step turns a change of entry type into an Add rather than an
    /// Update.
    /// </summary>
    public class DeltaForLayerCaptureOp : ManifestOperations.DeltaOp
    {
        public static IStreamingManifest DeltaManifest(IStreamingManifest newer, IStreamingManifest older)
        {
            // The delta is written to an in-memory manifest and finalized before its reader is
            // returned, so callers get the complete result.
            var memoryOps = new EphemeralManifest();
            IStreamingWriteManifest delta = memoryOps.Writer;
            var op = new DeltaForLayerCaptureOp(delta);
            op.Run(newer, older);
            delta.FinalizeManifest();
            return memoryOps.Reader;
        }

        public DeltaForLayerCaptureOp(IStreamingWriteManifest delta) : base(delta) {}

        /// <summary>
        /// Equal types give Update; differing types, such as a file replaced by a directory, give
        /// Add.
        /// </summary>
        protected override ManifestOperation CalcUpdateOp(ManifestNode leftNode, ManifestNode rightNode)
        {
            // We should never change types
            if (leftNode.Type != rightNode.Type)
            {
                return ManifestOperation.Add;
            }
            return ManifestOperation.Update;
        }
    }
}
