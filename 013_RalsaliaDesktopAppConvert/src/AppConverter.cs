/*
 * Turns a recorded app stack into layer ingredients. The constructor points PathConvert's static
 * paths at the working mount and svroot. Init must run before ImportFromAppStack, because Init
 * loads the policy that the hard-link step needs and sets up the RealForAppStack singleton.
 * ImportFromAppStack diffs the pre- and post-layer recording files into inventory, DLL product id,
 * driver and fusion deltas, and holds them in fields until the final return. It then rebuilds the
 * registry hives and collects the hard-link store and manifest, using workers made by the injected
 * generator.
 */
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Management.AppImporting.Common;
using System;
using System.Diagnostics;
using System.Linq;

namespace Ralsalia.Desktop.AppConvert
{
    public class AppConverter
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AppConverter));
        /// <summary>
        /// Factory for the hive worker and the hard-link/manifest worker; a fresh worker is
        /// requested for each ImportFromAppStack step.
        /// </summary>
        private readonly IAppStackIngredientsGenerator ingredientsGenerator;
        /// <summary>
        /// Used only to open, and then close again, write access to the fusion database folder
        /// around the XML write.
        /// </summary>
        private readonly IWritePermissionResolver resolver;
        /// <summary>
        /// Null until InitObjectsFromAppStack runs; InitRealWorld hands it to RealForAppStack, and
        /// CalculateHardLinkAndManifest uses it to build the sieve.
        /// </summary>
        private DesktopPolicy policy;
        private IMacroExpander macroExpander;
        /// <summary>
        /// These three delta fields are filled by CalculateDeltaCvdObjects and read only when
        /// ImportFromAppStack builds its result.
        /// </summary>
        private MachineInventory layerMachineInventory;
        private DllProductId[] layerDllProductIdMap;
        private DriverBundle layerDriverBundle;

        /// <summary>
        /// Chooses between the pre-layer and post-layer recording folders in
        /// DeserializeRecordingFile.
        /// </summary>
        private enum AppStackRecording { Pre, Post }

        /// <summary>
        /// Null until Init has read the app stack.
        /// </summary>
        public ContainerCharacteristics ContainerCharacteristics { get; private set; }
        /// <summary>
        /// Array copy of the list from CVDObject-Macros.xml; the private macroExpander is built
        /// from a separate read of the same file.
        /// </summary>
        public MacroExpansion[] MacroExpansions { get; private set; }

        /// <summary>
        /// PathConvert is static, so the paths set here apply to every PathConvert user, including
        /// AppStackHive, until another converter is constructed.
        /// </summary>
        public AppConverter(IWorkingPath workingPath, IAppStackIngredientsGenerator ingredientsGenerator, IWritePermissionResolver resolver)
        {
            InitPathConvert(workingPath);
            this.ingredientsGenerator = ingredientsGenerator;
            this.resolver = resolver;
        }

        /// <summary>
        /// VirtualDiskSvrFolder is the mount path joined with Svroot; every later svroot path
        /// (hives, GAC, token, data copy) is built from it.
        /// </summary>
        private static void InitPathConvert(IWorkingPath workingPath)
        {
            PathConvert.VirtualDiskMountPath = workingPath.VirtualDiskMountPath;
            PathConvert.VirtualDiskSvrFolder = PathUtils.FullPath(PathConvert.VirtualDiskMountPath, workingPath.Svroot);
            PathConvert.CacheDir = workingPath.TempDir;
            PathConvert.Unique = workingPath.PvdId;
        }

        /// <summary>
        /// InitObjectsFromAppStack must come before InitRealWorld, which passes the policy and
        /// macro expander it loads into RealForAppStack.
        /// </summary>
        public void Init()
        {
            SetRealWorld();
            InitMirageMiniFilter();
            CloneRalsaliaVolumeInformationToSvroot();
            InitObjectsFromAppStack();
            InitRealWorld();
            MoveOfficeTokenIntoSvroot();
        }

        /// <summary>
        /// The instance made by the constructor is not kept; the static
        /// CreateSingletonForAppStackConverter call sets up what later steps rely on.
        /// </summary>
        private void SetRealWorld()
        {
            new RealForAppStack();
            RealForAppStack.CreateSingletonForAppStackConverter();
        }
        
        private void InitRealWorld()
        {
            RealForAppStack.SetPolicy(policy);
            RealForAppStack.SetMacroExpander(macroExpander);
            T.Self.CreateThrottler();
            T.Self.CreateContainer();
            // The agent gets the AgentWorkDir path and an empty handler, so any events it raises
            // are ignored.
            T.Self.CreateAgent(T.Self.GetPathLore().GetPath(SpecialPath.AgentWorkDir), (o, e) => { });
        }

        private void InitObjectsFromAppStack()
        {
            policy = AppStackConvertUtils.GetDesktopPolicyFromAppStack();
            ContainerCharacteristics = AppStackConvertUtils.GetContainerCharacteristicsFromAppStack();
            MacroExpansions = AppStackConvertUtils.GetMacroExpansionsFromAppStack().ToArray();
            macroExpander = AppStackConvertUtils.GetMacroExpanderFromAppStack();
        }

        /// <summary>
        /// The steps run in order: the delta fields must be set before the object initializer reads
        /// them. fileOpener is not assigned and stays null in the result.
        /// </summary>
        public AppStackIngredients ImportFromAppStack()
        {
            CalculateDeltaCvdObjects();
            CalculateHive();
            var hardLinkAndManifest = CalculateHardLinkAndManifest();

            return new AppStackIngredients
                       {
                          machineInventory = layerMachineInventory,
                          dllProductIds = layerDllProductIdMap,
                          driverBundle = layerDriverBundle,
                          hardLinkStore = hardLinkAndManifest.LayerHardLinkStore,
                          manifest = hardLinkAndManifest.LayerManifest,
                       };
        }

        /// <summary>
        /// Builds a local-scan sieve from the app stack policy and a new macro expander. It returns
        /// the worker itself, because that worker carries LayerHardLinkStore and LayerManifest
        /// after Translate.
        /// </summary>
        private IAppStackHardLinkAndManifest CalculateHardLinkAndManifest()
        {
            var sieve = T.Self.CreateMachineAreaSieve(policy, T.Self.CreateMacroExpander(), MachineSieveType.LocalScan);
            var computeHardLinksAndManifest = ingredientsGenerator.CreateAppStackHardLinkAndManifest();
            computeHardLinksAndManifest.Translate(sieve);
            return computeHardLinksAndManifest;
        }

        /// <summary>
        /// Produces no return value; the rebuilt hives are written as files into svroot.
        /// </summary>
        private void CalculateHive()
        {
            var appStackHives = ingredientsGenerator.CreateAppStackHive();
            appStackHives.Translate();
        }

        /// <summary>
        /// A nonzero result from FilterAttach is only logged as a warning, and Init carries on
        /// without failing.
        /// </summary>
        private static void InitMirageMiniFilter()
        {
            var res = T.Self.GetWin32Api().FilterAttach("Mirage", PathConvert.VirtualDiskMountPath);
            if (res != 0)
            {
                logger.WarnFormat("Failed attach mirage filter for path {0} due to error code: {1}", PathConvert.VirtualDiskMountPath, res);
            }
        }

        /// <summary>
        /// Takes the last segment of the DataDir path, trimming any trailing backslash first so
        /// FileName yields the folder name (for example "...\Data\" gives "Data"). It copies that
        /// folder from the mount root into svroot, and skips the copy when the target already
        /// exists.
        /// </summary>
        private void CloneRalsaliaVolumeInformationToSvroot()
        {
            var fileName = PathUtils.FileName(T.Self.GetPathLore().GetPath(SpecialPath.DataDir).TrimEnd('\\'));
            var source = PathUtils.FullPath(PathConvert.VirtualDiskMountPath, fileName);
            var target = PathUtils.FullPath(PathConvert.VirtualDiskSvrFolder, fileName);
            if (T.Self.GetWin32FileSystem().DirectoryExists(target))
            {
                return;
            }
            T.Self.CloneDirectoryRecursively(source, target);
        }

        private void MoveOfficeTokenIntoSvroot()
        {
            // The target is
            // svroot\ProgramData\Microsoft\OfficeSoftwareProtectionPlatform\tokens.dat.
            var fileInSvroot = PathUtils.FullPath(new[] { PathConvert.VirtualDiskSvrFolder, @"\ProgramData", "Microsoft", @"OfficeSoftwareProtectionPlatform\tokens.dat" });
            if (!T.Self.GetWin32FileSystem().FileExists(fileInSvroot))
            {
                //AppAgent will copy office token file to ralsalia folder. otherwise copy it by youself!
                logger.Debug("office token already captured by app agent, no need to move token from mirage WVI");
                // The post-recording folder is copied in only when the token bytes differ between
                // recordings.
                if (OfficeTokenChanged())
                {
                    CloneOfficeLicenseIntoProgramData();
                }
            }

            //delete office captured file in recording environment!
            T.Self.RecursiveDirectoryDelete(GetFilePathInPreLayerRecording("OfficeSoftwareProtectionPlatform"));
            T.Self.RecursiveDirectoryDelete(GetFilePathInPostLayerRecording("OfficeSoftwareProtectionPlatform"));
        }

        /// <summary>
        /// There are three cases. If a pre token exists, it is compared byte for byte with the post
        /// token. If only a post token exists, the token counts as changed. If neither exists, it
        /// counts as unchanged.
        /// </summary>
        private bool OfficeTokenChanged()
        {
            var fs = T.Self.GetWin32FileSystem();
            string preLicenseInfo = GetFilePathInPreLayerRecording("OfficeSoftwareProtectionPlatform\\tokens.dat");
            var postLicenseInfo = GetFilePathInPostLayerRecording("OfficeSoftwareProtectionPlatform\\tokens.dat");

            if (fs.FileExists(preLicenseInfo))
            {
                using (var pre = T.Self.CreateBinaryStreamReader(preLicenseInfo))
                using (var post = T.Self.CreateBinaryStreamReader(postLicenseInfo))
                {
                    var data1 = pre.ReadAllBytes();
                    var data2 = post.ReadAllBytes();
                    if (data1.SequenceEqual(data2))
                    {
                        return false;
                    }

                    logger.Debug("pre/post token not the same, token changed");
                    return true;
                }
            }
            else if (fs.FileExists(postLicenseInfo))
            {
                logger.Debug("no pre token but post token, token changed");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the whole recorded folder, not only tokens.dat, under
        /// svroot\ProgramData\Microsoft; it does nothing if the folder is absent.
        /// </summary>
        private void CloneOfficeLicenseIntoProgramData()
        {
            var licenseInfo = GetFilePathInPostLayerRecording("OfficeSoftwareProtectionPlatform");
            if (T.Self.GetWin32FileSystem().DirectoryExists(licenseInfo))
            {
                var target = PathUtils.FullPath(new[] { PathConvert.VirtualDiskSvrFolder, @"\ProgramData", "Microsoft" });
                logger.DebugFormat("move office license {0} -> {1}", licenseInfo, target);
                T.Self.CloneDirectoryRecursively(licenseInfo, target);
            }
        }

        /// <summary>
        /// Deleting before recreating leaves the database folder holding only the XML file written
        /// next.
        /// </summary>
        private void RecreateFusionDatabaseDir(string fusionDatabasePath)
        {
            T.Self.RecursiveDirectoryDelete(fusionDatabasePath);
            T.Self.GetWin32FileSystem().CreateDirectory(fusionDatabasePath);
        }

        /// <summary>
        /// The delta is post minus pre. For example, if pre holds {A,B} and post holds {A,B,C},
        /// only C is serialized, into a file named by a new GUID.
        /// </summary>
        private void CalculateAndSerializeDeltaFusion(FusionAssemblyInfo[] preLayerAssemblies, FusionAssemblyInfo[] postLayerAssemblies)
        {
            var fusionAssemblyInfoList = T.Self.SubtractArrays(postLayerAssemblies, preLayerAssemblies);
            var fusionDatabasePath = T.Self.GetPathLore().GetPath(SpecialPath.FusionDatabaseDir);
            var fusionDatabaseXmlPath = PathUtils.FullPath(fusionDatabasePath, T.Self.CreateGuid() + ".xml");

            RecreateFusionDatabaseDir(fusionDatabasePath);
            // Write permission is opened only around the serialization and reverted straight after
            // it.
            resolver.SetWritePermission(fusionDatabasePath);
            T.Self.XmlSerializeObject(fusionAssemblyInfoList, fusionDatabaseXmlPath);
            resolver.RevertWritePermission(fusionDatabasePath);
        }

        /// <summary>
        /// All eight recording files are read before any delta is computed; each file name is the
        /// same in the pre and post folders.
        /// </summary>
        private void CalculateDeltaCvdObjects()
        {
            var preLayerDllProductIds = DeserializeRecordingFile<DllProductId[]>(AppStackRecording.Pre, "dllProductIds.xml");
            var preLayerDriverBundle = DeserializeRecordingFile<DriverBundle>(AppStackRecording.Pre, "driverBundle.xml");
            var preMachineInventory = DeserializeRecordingFile<MachineInventory>(AppStackRecording.Pre, "machineInventory.xml");
            var preFusionAssemblies = DeserializeRecordingFile<FusionAssemblyInfo[]>(AppStackRecording.Pre, "fusion.xml");
            var postLayerDllProductIds = DeserializeRecordingFile<DllProductId[]>(AppStackRecording.Post, "dllProductIds.xml");
            var postLayerDriverBundle = DeserializeRecordingFile<DriverBundle>(AppStackRecording.Post, "driverBundle.xml");
            var postMachineInventory = DeserializeRecordingFile<MachineInventory>(AppStackRecording.Post, "machineInventory.xml");
            var postFusionAssemblies = DeserializeRecordingFile<FusionAssemblyInfo[]>(AppStackRecording.Post, "fusion.xml");

            layerDllProductIdMap = T.Self.SubtractArrays(postLayerDllProductIds, preLayerDllProductIds);
            // Only InfInfo is diffed, so the layer DriverBundle carries no other data from the
            // recordings.
            var deltaDriversInfo = T.Self.SubtractArrays(postLayerDriverBundle.InfInfo, preLayerDriverBundle.InfInfo);
            layerDriverBundle = new DriverBundle {InfInfo = deltaDriversInfo};
            layerMachineInventory = CalculateDeltaInventory(postMachineInventory, preMachineInventory);
            CalculateAndSerializeDeltaFusion(preFusionAssemblies, postFusionAssemblies);
        }

        /// <summary>
        /// Each list is post minus pre, except FixedDrives, which is copied whole from the post
        /// inventory.
        /// </summary>
        private static MachineInventory CalculateDeltaInventory(MachineInventory postMachineInventory, MachineInventory preMachineInventory)
        {
            var deltaMachineInventory = new MachineInventory
                {
                    AddRemovePrograms = T.Self.SubtractArrays(postMachineInventory.AddRemovePrograms, preMachineInventory.AddRemovePrograms),
                    LocalServices = T.Self.SubtractArrays(postMachineInventory.LocalServices, preMachineInventory.LocalServices),
                    DotNetVersions = T.Self.SubtractArrays(postMachineInventory.DotNetVersions, preMachineInventory.DotNetVersions),
                    HWDevices = T.Self.SubtractArrays(postMachineInventory.HWDevices, preMachineInventory.HWDevices),
                    FixedDrives = postMachineInventory.FixedDrives
                };
            return deltaMachineInventory;
        }

        private static string GetFilePathInPreLayerRecording(string filename)
        {
            return PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.PreLayerRecordingPath), filename);
        }

        private static string GetFilePathInPostLayerRecording(string filename)
        {
            return PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.PostLayerRecordingPath), filename);
        }

        /// <summary>
        /// The file is resolved in the recording folder picked by the enum, then deserialized as
        /// T1.
        /// </summary>
        private static T1 DeserializeRecordingFile<T1>(AppStackRecording recording, string filename)
        {
            var path = recording == AppStackRecording.Pre ?
                GetFilePathInPreLayerRecording(filename)
                : GetFilePathInPostLayerRecording(filename);
            return T.Self.XmlDeserializeObject<T1>(path);
        }
    }
}
