/*
 * Gives the rest of the program one concrete implementation of the operations its base class
 * declares, by handing each call to a helper. Most overrides take one of three routes: a static
 * helper call, a helper object built with new for that call alone, or a forward to the object
 * returned by T.GetWorld(). Real declares no fields, so any state that lasts between calls lives
 * in those helpers or in the forwarded-to object, not here. A few overrides do a little work of
 * their own: choosing a WMI constructor, turning a false native result into a Win32Exception, and
 * scoping a volatile configuration with using.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Management.Instrumentation;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Authentication;
using System.Security.Principal;
using System.Text;
using System.Timers;

using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

using DevNode = System.UInt32;

using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.Win32Defs;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

using Ralsalia.Agent;

namespace Ralsalia.Desktop.Shims {
  /// <summary>
  /// Because Real has no fields, any two instances behave the same. Overrides that use new hand
  /// back a fresh object on every call. Those that forward to T.GetWorld() return whatever that
  /// call gives back, so callers of the two kinds may differ in whether they share an instance.
  /// </summary>
  public class Real : T {
    /// <summary>
    /// A new DriverBundleCensus is built on every call, so no census object or result is reused
    /// from one call to the next.
    /// </summary>
    public override DriverBundle CollectDriverBundle() {
      return new DriverBundleCensus().CollectDriverBundle();
    }


    /// <summary>
    /// This overload names the target by an already-open key plus a subkey path relative to it. The
    /// next overload takes a single path string instead. Both end up in RegistryNuke.
    /// </summary>
    public override void NukeRegistryKey(INativeKey key, string subKey) {
      RegistryNuke.Nuke(key, subKey);
    }


    public override void NukeRegistryKey(string path) {
      RegistryNuke.Nuke(path);
    }


    /// <summary>
    /// Works on one named value under keyPath, given as a string path rather than an open key.
    /// </summary>
    public override void NukeRegistryValue(string keyPath, string valueName) {
      RegistryNuke.NukeValue(keyPath, valueName);
    }


    /// <summary>
    /// Takes only an open key and passes it to RegistryNuke.NukeSubkeys. Which part of the tree is
    /// affected is decided there, not here.
    /// </summary>
    public override void NukeRegistrySubkeys(INativeKey key) {
      RegistryNuke.NukeSubkeys(key);
    }

    /// <summary>
    /// This group of registry calls addresses a value by a raw root key handle, a subkey path and a
    /// value name, unlike the INativeKey-based calls further down. All four go to RegistryTools.
    /// </summary>
    public override string GetRegistryStringValue(IntPtr key,
                                                  string subkeyPath,
                                                  string valueName) {
      return RegistryTools.GetRegistryStringValue(key, subkeyPath, valueName);
    }

    /// <summary>
    /// SetRegistryValueWithBackup and the IntPtr overload of RestoreRegistryValue both go through
    /// RegistryTools and address a value the same way.
    /// </summary>
    public override void SetRegistryValueWithBackup(
        IntPtr key,
        string subkeyPath,
        NativeRegistryValue value) {
      RegistryTools.SetRegistryValueWithBackup(key, subkeyPath, value);
    }

    public override void DeleteRegistryValue(IntPtr key,
                                             string subkeyPath,
                                             string valueName) {
      RegistryTools.DeleteRegistryValue(key, subkeyPath, valueName);
    }

    /// <summary>
    /// This RestoreRegistryValue overload goes to RegistryTools. The INativeKey overload further
    /// down goes to RegistryValueBackup, the same class BackupRegistryValue uses, so the overload a
    /// caller picks decides which helper handles the restore.
    /// </summary>
    public override void RestoreRegistryValue(IntPtr key,
                                              string subkeyPath,
                                              string valueName) {
      RegistryTools.RestoreRegistryValue(key, subkeyPath, valueName);
    }

    /// <summary>
    /// The call to T.GetWorld() is made on each request. Real keeps no copy of what it returns.
    /// </summary>
    public override IWin32Security GetWin32Security() {
      return T.GetWorld().GetWin32Security();
    }

    /// <summary>
    /// Parses the whole INF at infPath with a new InfParser on each call and returns only its
    /// Catalogs array. Nothing else from the parse is kept.
    /// </summary>
    public override string[] GetCatalogFileNames(string infPath) {
      return new InfParser().Parse(infPath).Catalogs;
    }


    /// <summary>
    /// Reads straight from the application's appSettings section. The indexer gives null for a key
    /// that is not present, so a missing setting reaches the caller as null rather than as an
    /// exception. GetConfiguration below goes through T.GetWorld() instead.
    /// </summary>
    public override string GetConfigString(string key) {
      return System.Configuration.ConfigurationManager.AppSettings[key];
    }


    public override IConfiguration GetConfiguration() {
      return T.GetWorld().GetConfiguration();
    }


    public override IWin32Api GetWin32Api() {
      return T.GetWorld().GetWin32Api();
    }


    /// <summary>
    /// Goes through T.GetWorld() rather than calling Environment.GetFolderPath itself, so the path
    /// returned is whatever that object reports.
    /// </summary>
    public override string GetFolderPath(Environment.SpecialFolder folder) {
      return T.GetWorld().GetFolderPath(folder);
    }


    public override string GetNonAlloyedFolderPath(
        Environment.SpecialFolder folder) {
      return T.GetWorld().GetNonAlloyedFolderPath(folder);
    }


    public override IEnumerable<FileSystemEntryInfo>
        GetDirectoryEnumerable(string path, string suffix) {
      return T.GetWorld().GetDirectoryEnumerable(path, suffix);
    }


    public override void CloneDirectoryRecursively(string sourcePath,
                                                   string destPath) {
      T.GetWorld().CloneDirectoryRecursively(sourcePath, destPath);
    }


    public override void RecursiveDirectoryDelete(string fullPath) {
      T.GetWorld().RecursiveDirectoryDelete(fullPath);
    }


    /// <summary>
    /// This overload passes a ShouldNotDeletePredicate along with the path. The overload below
    /// passes only the path.
    /// </summary>
    public override void ClearDirectoryContents(
        string path,
        ShouldNotDeletePredicate shouldNotDeletePredicate) {
      T.GetWorld().ClearDirectoryContents(path, shouldNotDeletePredicate);
    }


    public override void ClearDirectoryContents(string path) {
      T.GetWorld().ClearDirectoryContents(path);
    }


    /// <summary>
    /// First of three MultiStringMerger operations. Merge takes five key prefixes, while Delta and
    /// Superimpose take two each. In all three the suffix and valueName come last and every
    /// argument is passed in the order received.
    /// </summary>
    public override void MergeMultiString(string originalKeyPrefix,
                                          string patchKeyPrefix,
                                          string changesetKeyPrefix,
                                          string mergedKeyPrefix,
                                          string oldKeyPrefix,
                                          string suffix,
                                          string valueName) {
      MultiStringMerger.Merge(
          originalKeyPrefix,
          patchKeyPrefix,
          changesetKeyPrefix,
          mergedKeyPrefix,
          oldKeyPrefix,
          suffix,
          valueName);
    }


    /// <summary>
    /// Delta gets a pre prefix and a post prefix plus the shared suffix and value name.
    /// </summary>
    public override void DeltaMultiString(string preKeyPrefix,
                                          string postKeyPrefix,
                                          string suffix,
                                          string valueName) {
      MultiStringMerger.Delta(preKeyPrefix, postKeyPrefix, suffix, valueName);
    }


    /// <summary>
    /// Superimpose gets the current prefix and a new-image prefix, in that order.
    /// </summary>
    public override void SuperimposeMultiString(string currentKeyPrefix,
                                                string newImageKeyPrefix,
                                                string suffix,
                                                string valueName) {
      MultiStringMerger.Superimpose(currentKeyPrefix,
                                    newImageKeyPrefix,
                                    suffix,
                                    valueName);
    }


    /// <summary>
    /// Uses the same ServiceValidator constructor as the overload below, passing null for
    /// loadedOrigSystemHive and oldMachineManifest. The validator therefore sees the one-hive case
    /// as nulls in those two slots.
    /// </summary>
    public override void ValidateService(string detailedDescription,
                                         string serviceName,
                                         string loadedSystemHive,
                                         IStreamingManifest machineManifest,
                                         IPreCommitReport report,
                                         int maxServiceStartType) {
      // Validate runs at once on a validator that nothing keeps afterwards. The only output object
      // handed in is report.
      new ServiceValidator(detailedDescription,
                           serviceName,
                           loadedSystemHive,
                           null,
                           null,
                           machineManifest,
                           report,
                           maxServiceStartType).Validate();
    }

    /// <summary>
    /// Passes all eight arguments through in order, including the original system hive and the old
    /// manifest that the shorter overload leaves null.
    /// </summary>
    public override void ValidateService(string detailedDescription,
                                         string serviceName,
                                         string loadedSystemHive,
                                         string loadedOrigSystemHive,
                                         IStreamingManifest oldMachineManifest,
                                         IStreamingManifest machineManifest,
                                         IPreCommitReport report,
                                         int maxServiceStartType) {
      new ServiceValidator(detailedDescription,
                           serviceName,
                           loadedSystemHive,
                           loadedOrigSystemHive,
                           oldMachineManifest,
                           machineManifest,
                           report,
                           maxServiceStartType).Validate();
    }

    public override string NormalizeImagePath(string imagePath) {
      return ImagePathNormalizer.Normalize(imagePath);
    }

    /// <summary>
    /// The six out parameters are filled by UtilityWrapper and passed straight through, which meets
    /// C#'s rule that each out parameter is assigned before return. Bus and controller results come
    /// back in matching shapes: a description, a service name and an id array.
    /// </summary>
    public override void GetControllerHardwareIdsForDrive(char drive,
                                                          out string
                                                              busDescription,
                                                          out string
                                                              busService,
                                                          out string[]
                                                              busIds,
                                                          out string
                                                              controllerDescription,
                                                          out string
                                                              controllerService,
                                                          out string[]
                                                              controllerIds) {
      UtilityWrapper.GetControllerHardwareIdsForDrive(drive,
                                                      out busDescription,
                                                      out busService,
                                                      out busIds,
                                                      out controllerDescription,
                                                      out controllerService,
                                                      out controllerIds);
    }

    /// <summary>
    /// Turns a streaming manifest into an IManifest through ManifestUtils. No manifest state is
    /// kept here.
    /// </summary>
    public override IManifest ConvertManifest(IStreamingManifest manifest) {
      return ManifestUtils.ConvertManifest(manifest);
    }


    /// <summary>
    /// Inside this generic method the type parameter T hides the base class named T, so T here
    /// means the type of obj. A call such as T.GetWorld() could not be written in this body.
    /// </summary>
    public override void XmlSerializeObject<T>(T obj, string filePath) {
      XmlUtils.XmlSerializeObject(obj, filePath);
    }


    /// <summary>
    /// The same shadowing applies: T is the type the XML file is read into, chosen by the caller.
    /// </summary>
    public override T XmlDeserializeObject<T>(string filePath) {
      return XmlUtils.XmlDeserializeObject<T>(filePath);
    }

    public override void RestoreComPlusDb(string path) {
      UtilityWrapper.RestoreComPlusDb(path);
    }

    /// <summary>
    /// Returns a new ComPlusScout on each call.
    /// </summary>
    public override IComPlusScout CreateComPlusScout() {
      return new ComPlusScout();
    }


    /// <summary>
    /// needsBoot is set by NetworkReviver.Revive and passed back unchanged.
    /// </summary>
    public override void ReviveNetwork(out bool needsBoot) {
      NetworkReviver.Revive(out needsBoot);
    }

    public override void SilenceSetupApi() {
      UtilityWrapper.SilenceSetupApi();
    }


    /// <summary>
    /// Removal reports two flags, needReboot and moreAvailable. Installation below reports only
    /// needReboot.
    /// </summary>
    public override void DeInstallNetworkComponent(
        string classGuid, string componentId,
        out bool needReboot, out bool moreAvailable) {
      UtilityWrapper.DeInstallNetworkComponent(
        classGuid, componentId, out needReboot, out moreAvailable);
    }

    public override void InstallNetworkComponent(string classGuid,
                                                 string componentId,
                                                 out bool needReboot) {
      UtilityWrapper.InstallNetworkComponent(classGuid,
                                             componentId,
                                             out needReboot);
    }

    /// <summary>
    /// Cleans the bus under one busKeyPath and takes a set of bootCriticalServices. CleanAllBuses
    /// further down uses the same BusCleanup class with no path and no service set.
    /// </summary>
    public override void CleanBusDevices(
      CommitParameters commitParameters,
      string busKeyPath,
      CleanPredicate cleanupPredicate,
      bool deleteOemInfs,
      IPivotDrafter pivotDrafter,
      HashSet<string> bootCriticalServices) {
      BusCleanup.CleanBusDevices(commitParameters,
                                 busKeyPath,
                                 cleanupPredicate,
                                 deleteOemInfs,
                                 pivotDrafter,
                                 bootCriticalServices);
    }

    /// <summary>
    /// Returns the version as a single ulong, exactly as UtilityWrapper produces it.
    /// </summary>
    public override ulong GetFileVersion(string path) {
      return UtilityWrapper.GetFileVersion(path);
    }

    /// <summary>
    /// The short-path calls split across three helpers. Whole keys go to ShortPathFixShim. Single
    /// COM values, plain paths and multi-strings go to ShortPathValueMender. Extraction goes to
    /// ShortPathDetective. The IShortPathExpander they take can be built by CreateShortPathExpander
    /// from a manifest.
    /// </summary>
    public override void FixShortPaths(INativeKey key,
                                       string keyPath,
                                       IShortPathExpander expander) {
      ShortPathFixShim.FixShortPaths(key, keyPath, expander);
    }

    public override void FixShortPathComValue(INativeKey key,
                                              string keyPath,
                                              string valueName,
                                              IShortPathExpander expander) {
      ShortPathValueMender.MendCom(key, keyPath, valueName, expander);
    }

    /// <summary>
    /// Returns the mended path rather than writing anything back, unlike the key-based calls around
    /// it.
    /// </summary>
    public override string FixShortPathValue(string path,
                                             IShortPathExpander expander) {
      return ShortPathValueMender.MendPath(path, expander);
    }

    public override void FixShortPathMultiString(INativeKey key,
                                                 string valueName,
                                                 IShortPathExpander expander) {
      ShortPathValueMender.MendMultiString(key, valueName, expander);
    }

    /// <summary>
    /// Takes no expander. It only pulls a short path out of the given value string.
    /// </summary>
    public override string ExtractShortPathFromValue(string value) {
      return ShortPathDetective.ExtractShortPath(value);
    }

    /// <summary>
    /// Opens through the static NativeKey.OpenSubKey. CreateNativeKey below uses the NativeKey
    /// constructor instead, and OpenNativeKeyForClasses uses recursive enumeration. All three take
    /// the same root handle, path and access mask.
    /// </summary>
    public override INativeKey OpenNativeKey(IntPtr key,
                                             string path,
                                             RegSAM desiredAccess) {
      return NativeKey.OpenSubKey(key, path, desiredAccess);
    }

    public override INativeKey CreateNativeKey(IntPtr key,
                                               string keyPath,
                                               RegSAM desiredAccess) {
      return new NativeKey(key, keyPath, desiredAccess);
    }

    /// <summary>
    /// ValueCloner offers three widths of copy through this class: every value of a key here, one
    /// named value next, and a whole subtree in CloneSubtree.
    /// </summary>
    public override void CloneValues(string sourceKey, string targetKey) {
      ValueCloner.CloneValues(sourceKey, targetKey);
    }

    public override void CloneValue(string sourceKey,
                                    string targetKey,
                                    string valueName) {
      ValueCloner.CloneValue(sourceKey, targetKey, valueName);
    }


    public override IPathLore GetPathLore() {
      return T.GetWorld().GetPathLore();
    }

    /// <summary>
    /// isAdapter is passed through unchanged. NetworkSleuth decides what it changes.
    /// </summary>
    public override ComponentIdToGuids ComponentIds(string parentPrefix,
                                                    bool isAdapter) {
      return NetworkSleuth.ComponentIds(parentPrefix, isAdapter);
    }

    /// <summary>
    /// Forwards all four strings in order to DeviceCleanup.CleanDevice.
    /// </summary>
    public override void CleanDevice(string loadedSystemHive,
                                     string enumFullPath,
                                     string deviceDbSuffix,
                                     string serviceName) {
      DeviceCleanup.CleanDevice(loadedSystemHive,
                                enumFullPath,
                                deviceDbSuffix,
                                serviceName);
    }


    /// <summary>
    /// Builds the set from the loaded system hive through CriticalServices. GetWin8CriticalServices
    /// further down uses a different helper and also returns a HashSet&lt;string&gt;.
    /// </summary>
    public override HashSet<string> ListCriticalServices(
        string loadedSystemHive) {
      return CriticalServices.List(loadedSystemHive);
    }


    /// <summary>
    /// Environment.OSVersion describes the running process's own system, not any loaded hive.
    /// Hive-based answers come from the OsVersionInformation calls further down.
    /// </summary>
    public override OperatingSystem GetOsVersion() {
      return Environment.OSVersion;
    }


    /// <summary>
    /// Uses the future control set prefix and path translator, and hands its results to reporter.
    /// </summary>
    public override void FixBcdStore(string futureControlSetPrefix,
                                     IPathTranslator futurePathTranslator,
                                     IPreCommitReport reporter) {
      FixBcdDiskSignatures.FixBcdStore(futureControlSetPrefix,
                                       futurePathTranslator,
                                       reporter);
    }


    /// <summary>
    /// FixBcdForUefi decides what to change from futureOsVersion and records its work through
    /// pivotDrafter and reporter.
    /// </summary>
    public override void FixBcdUefi(IPivotDrafter pivotDrafter,
                                    IPreCommitReport reporter,
                                    OSVersion futureOsVersion) {
      FixBcdForUefi.FixBcdUefi(pivotDrafter, reporter, futureOsVersion);
    }


    /// <summary>
    /// The old and new signature/offset pairs have the same types, uint and ulong, that
    /// GatherSystemDiskSignature hands back through its out parameters.
    /// </summary>
    public override void PatchBcdElement(INativeKey key,
                                         uint oldSignature,
                                         ulong oldPartitionOffset,
                                         uint newSignature,
                                         ulong newPartitionOffset) {
      BcdElement.Patch(key,
                       oldSignature,
                       oldPartitionOffset,
                       newSignature,
                       newPartitionOffset);
    }

    public override IBcdUtils GetBcdUtils() {
      return new BcdUtils();
    }


    /// <summary>
    /// Returns a new LoadedHive for the given load subkey and hive file on each call.
    /// </summary>
    public override ILoadedHive CreateLoadedHive(string loadSubKey,
                                                 string hivePath) {
      return new LoadedHive(loadSubKey, hivePath);
    }

    public override IBootRecordFix CreateBootRecordFix(IPivotDrafter drafter,
                                                       IPreCommitReport report
                                                       ) {
      return new BootRecordFix(drafter, report);
    }

    /// <summary>
    /// The namespace-qualified name is needed because, inside Real, the plain name FixBootIni would
    /// resolve to this method rather than to the Shims.FixBootIni type.
    /// </summary>
    public override void FixBootIni(string bootIniPath,
                                    string loadedMergedSystemHive,
                                    OSVersion localOsVersion) {
      Shims.FixBootIni.Fix(bootIniPath, loadedMergedSystemHive, localOsVersion);
    }

    /// <summary>
    /// Takes a disk number of the type GetDiskNumber below returns, so the two can be chained from
    /// a drive letter.
    /// </summary>
    public override PartitionStyle GetDiskPartitionStyle(uint diskNumber) {
      return UtilityWrapper.GetDiskPartitionStyle(diskNumber);
    }

    public override uint GetDiskNumber(char c) {
      return UtilityWrapper.GetDiskNumber(c);
    }

    public override string QuerySymbolicLink(string symbolicLink) {
      return UtilityWrapper.QuerySymbolicLink(symbolicLink);
    }

    /// <summary>
    /// Returns the configuration held by T.GetWorld(). CreateVolatileConfiguration below builds a
    /// new one for a given prefix instead.
    /// </summary>
    public override IVolatileConfiguration GetVolatileConfiguration() {
      return T.GetWorld().GetVolatileConfiguration();
    }

    /// <summary>
    /// Each call returns a new VolatileConfiguration. SetVolatileConfigurationBoolValue relies on
    /// this and disposes it itself.
    /// </summary>
    public override IVolatileConfiguration
        CreateVolatileConfiguration(string prefix) {
      return new VolatileConfiguration(prefix);
    }

    public override IBeeKeeper CreateBeeKeeper() {
      return new BeeKeeper();
    }

    public override void CleanFailedInstall(string keyPath) {
      DeviceNudge.CleanFailedInstall(keyPath);
    }

    /// <summary>
    /// Answers from the future software hive through AlmaMater.
    /// </summary>
    public override bool SameMachineIdentifier(string futureSoftwareHive) {
      return AlmaMater.SameMachineIdentifier(futureSoftwareHive);
    }

    /// <summary>
    /// Unlike MergeMultiString, the key suffix and value name come first here and the prefixes
    /// follow. Arguments are not interchangeable between the two families. appendDelimiterAtEnd
    /// exists only on Merge, not on Superimpose or Delta.
    /// </summary>
    public override void MergeDelimiterSeperatedValue(string keyToMergeSuffix,
                                                      string valueNameToMerge,
                                                      string originalKeyPrefix,
                                                      string newBiKeyPrefix,
                                                      string changesetKeyPrefix,
                                                      string mergedKeyPrefix,
                                                      string oldBiKeyPrefix,
                                                      string[] delimiters,
                                                      bool appendDelimiterAtEnd,
                                                      RegValueType valueType) {
      DelimiterSeperatedValueMerger.Merge(keyToMergeSuffix,
                                          valueNameToMerge,
                                          originalKeyPrefix,
                                          newBiKeyPrefix,
                                          changesetKeyPrefix,
                                          mergedKeyPrefix,
                                          oldBiKeyPrefix,
                                          delimiters,
                                          appendDelimiterAtEnd,
                                          valueType);
    }


    /// <summary>
    /// Takes a current prefix and a new-image prefix in that order, plus the delimiters and value
    /// type.
    /// </summary>
    public override void SuperimposeDelimiterSeperatedValue(
        string keyToMergeSuffix,
        string valueNameToMerge,
        string currentKeyPrefix,
        string newImageKeyPrefix,
        string[] delimiters,
        RegValueType valueType) {
      DelimiterSeperatedValueMerger.Superimpose(keyToMergeSuffix,
                                                valueNameToMerge,
                                                currentKeyPrefix,
                                                newImageKeyPrefix,
                                                delimiters,
                                                valueType);
    }


    /// <summary>
    /// Takes a pre prefix and a post prefix. Like Superimpose, it has no trailing-delimiter flag.
    /// </summary>
    public override void DeltaDelimiterSeperatedValue(string keyToMergeSuffix,
                                                      string valueNameToMerge,
                                                      string preKeyPrefix,
                                                      string postKeyPrefix,
                                                      string[] delimiters,
                                                      RegValueType valueType) {
      DelimiterSeperatedValueMerger.Delta(keyToMergeSuffix,
                                          valueNameToMerge,
                                          preKeyPrefix,
                                          postKeyPrefix,
                                          delimiters,
                                          valueType);
    }

    public override string MyExecutablePath() {
      return T.GetWorld().MyExecutablePath();
    }

    /// <summary>
    /// The description string is passed unchanged to UtilityWrapper.CreateRestorePoint.
    /// </summary>
    public override void CreateRestorePoint(string description) {
      UtilityWrapper.CreateRestorePoint(description);
    }

    /// <summary>
    /// These OsVersionInformation calls read version facts from a hive named by its software
    /// prefix. Only IsServerOs and the parameterless GetSpecificOsVersion take no prefix.
    /// </summary>
    public override bool IsWin8OrLaterHive(string softwareHivePrefix) {
      return OsVersionInformation.IsWin8OrLaterHive(softwareHivePrefix);
    }

    public override bool IsXpHive(string softwareHivePrefix) {
      return OsVersionInformation.IsXpHive(softwareHivePrefix);
    }

    /// <summary>
    /// RememberOsVersionForOperationValidation and GetOsVersionForOperationValidation both go to
    /// OperationValidationShim and are keyed by ImageIdentifier. Real stores nothing itself.
    /// </summary>
    public override void RememberOsVersionForOperationValidation(
        ImageIdentifier identifier,
        OSVersion version) {
      OperationValidationShim.RememberOsVersion(identifier, version);
    }

    public override OSVersion GetOsVersionForOperationValidation(
        ImageIdentifier identifier) {
      return OperationValidationShim.GetOsVersion(identifier);
    }

    public override OSVersion GetOsFamilyVersion(string softwareHivePrefix) {
      return OsVersionInformation.GetOsFamilyVersion(softwareHivePrefix);
    }

    /// <summary>
    /// Needs two prefixes: the software hive, and a system hive prefix that already includes the
    /// control set.
    /// </summary>
    public override OSVersion GetSpecificOsVersion(
        string softwareHivePrefix,
        string systemHivePrefixWithControlSet) {
      return OsVersionInformation.GetSpecificOsVersion(softwareHivePrefix,
                                                       systemHivePrefixWithControlSet);
    }

    /// <summary>
    /// Takes no hive prefix, unlike the overload above.
    /// </summary>
    public override OSVersion GetSpecificOsVersion() {
      return OsVersionInformation.GetSpecificOsVersion();
    }

    public override bool Is64BitHive(string softwareHivePrefix) {
      return OsVersionInformation.Is64BitHive(softwareHivePrefix);
    }

    /// <summary>
    /// DevicePathMeddler handles both adding and removing a path under the given software key.
    /// AddDriverLibraryToDevicePath further down uses another helper.
    /// </summary>
    public override void AddToDevicePath(string softwareKeyPath,
                                         string path) {
      DevicePathMeddler.AddToDevicePath(softwareKeyPath, path);
    }

    public override void RemoveFromDevicePath(string softwareKeyPath,
                                              string path) {
      DevicePathMeddler.RemoveFromDevicePath(softwareKeyPath, path);
    }

    /// <summary>
    /// Returns a new EmptyHiveSieve on each call. CreateFilterSuffixHiveSieve further down is the
    /// suffix-filtering alternative. Either can be passed to MergeRegistry.
    /// </summary>
    public override IHiveSieve CreateEmptyHiveSieve() {
      return new EmptyHiveSieve();
    }

    /// <summary>
    /// This overload works on open keys with fullPath last. The string overload below takes paths
    /// plus a suffix and puts the sieve last, so the sieve argument moves between overloads.
    /// </summary>
    public override void MergeRegistry(INativeKey patch,
                                       INativeKey target,
                                       IHiveSieve hiveSieve,
                                       string fullPath) {
      RegistryMerger.Merge(patch, target, hiveSieve, fullPath);
    }

    public override void MergeRegistry(string patch,
                                       string target,
                                       string suffix,
                                       IHiveSieve sieve) {
      RegistryMerger.Merge(patch, target, suffix, sieve);
    }

    /// <summary>
    /// Builds a new UpgradeCodeMap over the given software key on each call.
    /// </summary>
    public override IUpgradeCodeMap
        CreateUpgradeCodeMap(string softwareKeyPath) {
      return new UpgradeCodeMap(softwareKeyPath);
    }

    /// <summary>
    /// The three LogBook calls differ only in what they capture: one file, one folder filtered by
    /// prefix, or one object of any type V.
    /// </summary>
    public override void LogFile(string subfolder,
                                 string path,
                                 string name) {
      LogBook.LogFile(subfolder, path, name);
    }

    public override void LogFolder(string subfolder,
                                   string path,
                                   string prefix) {
      LogBook.LogFolder(subfolder, path, prefix);
    }

    /// <summary>
    /// V is passed through unchanged, so LogBook sees the caller's static type.
    /// </summary>
    public override void LogObject<V>(string subfolder,
                                      V obj,
                                      string prefix) {
      LogBook.LogObject(subfolder, obj, prefix);
    }

    /// <summary>
    /// The sequence comes straight from OemInfCleaner.Clean without being copied or enumerated
    /// here.
    /// </summary>
    public override IEnumerable<string> CleanOemInfs(
        CommitParameters commitParameters) {
      return OemInfCleaner.Clean(commitParameters);
    }

    /// <summary>
    /// RealStreamReader and RealStreamWriter below are new per call, and each is tied to the given
    /// path and encoding.
    /// </summary>
    public override IStreamReader CreateStreamReader(string path,
                                                     Encoding encoding) {
      return new RealStreamReader(path, encoding);
    }

    public override IStreamWriter CreateStreamWriter(string path,
                                                     bool toAppend,
                                                     Encoding encoding) {
      return new RealStreamWriter(path, toAppend, encoding);
    }

    public override IEventLogger GetEventLogger() {
      return T.GetWorld().GetEventLogger();
    }

    /// <summary>
    /// Compiles the MOF file at path through UtilityWrapper.
    /// </summary>
    public override void CompileMofFile(string path) {
      UtilityWrapper.CompileMofFile(path);
    }

    /// <summary>
    /// Pause and Resume are separate calls with no try/finally here. A caller that pauses the
    /// repository has to make sure Resume is reached itself.
    /// </summary>
    public override void PauseWbemRepository() {
      UtilityWrapper.PauseWbemRepository();
    }

    public override void ResumeWbemRepository() {
      UtilityWrapper.ResumeWbemRepository();
    }

    public override IMacroExpander CreateMacroExpander() {
      return T.GetWorld().CreateMacroExpander();
    }

    /// <summary>
    /// Each %NAME% is replaced with that variable's value, and unknown names are left as written.
    /// For example "%TEMP%\x" becomes the temp folder followed by "\x", while "%NOPE%" stays as is.
    /// A null argument throws ArgumentNullException.
    /// </summary>
    public override String ExpandEnvironmentVariables(String str) {
      return System.Environment.ExpandEnvironmentVariables(str);
    }

    public override void CleanHiveLogs(string path, IPivotDrafter pivotDrafter) {
      RegistryLogCleanShim.CleanHiveLogs(path, pivotDrafter);
    }

    /// <summary>
    /// RootDeviceCleanup is built once per call and run with Go(). IsRootDevice and
    /// ShouldSkipRootDevice further down are static helpers on the same class.
    /// </summary>
    public override void CleanRootDevices(CommitOperation operation,
                                          string loadedMergedSystemHive,
                                          string loadedMergedSoftwareHive) {
      new RootDeviceCleanup(operation,
                            loadedMergedSystemHive,
                            loadedMergedSoftwareHive).Go();
    }

    /// <summary>
    /// ACPI cleanup takes the same three arguments but uses the static AcpiDeviceCleaner.Clean.
    /// </summary>
    public override void CleanAcpiDevices(CommitOperation operation,
                                          string loadedMergedSystemHive,
                                          string loadedMergedSoftwareHive) {
      AcpiDeviceCleaner.Clean(operation,
                              loadedMergedSystemHive,
                              loadedMergedSoftwareHive);
    }

    /// <summary>
    /// nFolder is a numeric folder id passed as-is, unlike GetFolderPath which takes
    /// Environment.SpecialFolder.
    /// </summary>
    public override String GetSpecialFolderAsDefaultUser(int nFolder) {
      return T.GetWorld().GetSpecialFolderAsDefaultUser(nFolder);
    }

    /// <summary>
    /// Turns oldVolumeGuid into a name valid for the new hive, using both system hive prefixes.
    /// </summary>
    public override String TranslateVolumeName(String oldSystemHivePrefix,
                                               String newSystemHivePrefix,
                                               String oldVolumeGuid) {
      return VolumeStalker.TranslateVolumeName(oldSystemHivePrefix,
                                               newSystemHivePrefix,
                                               oldVolumeGuid);
    }

    public override void SolderSPP(string loadedSoftwareHive,
                                   string loadedSystemHiveControlSet) {
      SPPSolder.Solder(loadedSoftwareHive, loadedSystemHiveControlSet);
    }

    /// <summary>
    /// Uses only the loaded merged system hive.
    /// </summary>
    public override void MergeVolumesFromLocal(string loadedMergedSystemHive) {
      VolumeMerger.MergeVolumesFromLocal(loadedMergedSystemHive);
    }

    public override IHiveSieve CreateFilterSuffixHiveSieve(string suffix) {
      return new FilterSuffixHiveSieve(suffix);
    }

    /// <summary>
    /// The four lists are passed in the order original, old base image, new base image, change set.
    /// StringListMerge returns the merged array.
    /// </summary>
    public override string[] MergeStringList(string[] originalList,
                                             string[] oldBiList,
                                             string[] newBiList,
                                             string[] changeSetList) {
      return StringListMerge.Merge(originalList,
                                   oldBiList,
                                   newBiList,
                                   changeSetList);
    }

    /// <summary>
    /// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one. It describes this process, not
    /// the OS or a hive, so a 32-bit process on 64-bit Windows gets 4. Is64BitHive answers the hive
    /// question instead.
    /// </summary>
    public override int SizeOfPointer() {
      return IntPtr.Size;
    }

    /// <summary>
    /// The DiskGlancer reports through the token it is given. CreateManualProgressToken below
    /// builds such a token.
    /// </summary>
    public override IDiskGlancer CreateDiskGlancer(IProgressToken progressToken
                                                   ) {
      return new DiskGlancer(progressToken);
    }

    /// <summary>
    /// Loads the driver-store library at libraryPath through OfflineDriverInstaller.
    /// </summary>
    public override void LoadDriverStoreLib(string libraryPath) {
      OfflineDriverInstaller.LoadDriverStoreLib(libraryPath);
    }

    /// <summary>
    /// Each call builds a new drafter bound to one volume root and one set of commit parameters.
    /// </summary>
    public override IOfflineDriverDrafter CreateOfflineDriverDrafter(
        string volumeRootPath,
        CommitParameters commitParameters) {
      return new OfflineDriverDrafter(volumeRootPath, commitParameters);
    }

    public override IProgressToken CreateManualProgressToken() {
      return new ManualProgressToken();
    }

    public override IContainer GetContainer() {
      return T.GetWorld().GetContainer();
    }

    /// <summary>
    /// Cleans every bus rather than one key path, and takes no boot-critical service set, unlike
    /// CleanBusDevices above.
    /// </summary>
    public override void CleanAllBuses(CommitParameters commitParameters,
                                       CleanPredicate cleanPredicate,
                                       bool deleteOemInfs,
                                       IPivotDrafter pivotDrafter) {
      BusCleanup.CleanAllBuses(commitParameters,
                               cleanPredicate,
                               deleteOemInfs,
                               pivotDrafter);
    }

    public override bool IsRootDevice(string instancePath) {
      return RootDeviceCleanup.IsRootDevice(instancePath);
    }

    public override bool ShouldSkipRootDevice(string instancePath) {
      return RootDeviceCleanup.ShouldSkipRootDevice(instancePath);
    }

    /// <summary>
    /// Takes the INF names and commit parameters, and forwards both to InflessDeviceCleanup.
    /// </summary>
    public override void CleanOrphanDevices(IEnumerable<string> infNames,
                                            CommitParameters commitParameters) {
      InflessDeviceCleanup.CleanOrphanDevices(infNames, commitParameters);
    }

    /// <summary>
    /// Takes three manifests and the base image ingredients. Each call returns a new molder.
    /// </summary>
    public override IDriverStoreMolder CreateDriverStoreMolder(
        IManifest oldMachineManifest,
        IManifest newMachineManifest,
        IManifest unfilteredDeletionManifest,
        IBaseImageIngredients baseImageIngredients) {
      return new DriverStoreMolder(oldMachineManifest,
                                   newMachineManifest,
                                   unfilteredDeletionManifest,
                                   baseImageIngredients);
    }

    public override IQuitEvent GetQuitEvent() {
      return T.GetWorld().GetQuitEvent();
    }

    /// <summary>
    /// The bool result comes straight from BootHealer.InjectLocalCriticalController.
    /// </summary>
    public override bool InjectLocalCriticalController(
        string[] ids,
        string loadedMergedSystemHive,
        string loadedMergedSoftwareHive,
        IPivotDrafter pivotDrafter) {
      return BootHealer.InjectLocalCriticalController(ids,
                                                      loadedMergedSystemHive,
                                                      loadedMergedSoftwareHive,
                                                      pivotDrafter);
    }

    public override IFusionApi CreateFusionApi() {
      return new FusionApi();
    }

    /// <summary>
    /// Guid.NewGuid yields a new random GUID each time.
    /// </summary>
    public override Guid CreateGuid() {
      return Guid.NewGuid();
    }

    /// <summary>
    /// AllocHGlobal returns uninitialized unmanaged memory and throws OutOfMemoryException if it
    /// cannot allocate. The caller owns the block and must release it with FreeHGlobal.
    /// </summary>
    public override IntPtr AllocHGlobal(int size) {
      return Marshal.AllocHGlobal(size);
    }

    /// <summary>
    /// Copies s into unmanaged memory as UTF-16 with a terminating null and returns IntPtr.Zero for
    /// a null string. The block must be released with FreeHGlobal.
    /// </summary>
    public override IntPtr StringToHGlobalUni(string s) {
      return Marshal.StringToHGlobalUni(s);
    }

    /// <summary>
    /// Releases memory from either method above. Passing IntPtr.Zero does nothing.
    /// </summary>
    public override void FreeHGlobal(IntPtr ptr) {
      Marshal.FreeHGlobal(ptr);
    }

    /// <summary>
    /// Builds the expander that the short-path calls above take, from the given manifest.
    /// </summary>
    public override IShortPathExpander
    CreateShortPathExpander(IStreamingManifest manifest) {
      return new ShortPathExpander(manifest);
    }

    public override List<FusionAssemblyInfo> EnumerateGacAssemblies() {
      return GacCensus.EnumerateGacAssemblies();
    }

    /// <summary>
    /// MshelpShim handles enumerate, register and the help utility call. Only enumerate and the
    /// utility call return a bool.
    /// </summary>
    public override bool EnumerateMsHelp(string path) {
      return MshelpShim.EnumerateMsHelp(path);
    }

    public override void RegisterMsHelp(string path) {
      MshelpShim.RegisterMsHelp(path);
    }

    /// <summary>
    /// The three Fork calls all return a bool and hand the process exit code back through exitCode.
    /// This one takes a full ProcessStartInfo, the shell variants take a path and arguments, and
    /// the last one adds an action run every pollInterval.
    /// </summary>
    public override bool ExecuteTillQuit(ProcessStartInfo startInfo,
                                         TimeSpan timeout,
                                         out int exitCode) {
      return Fork.ExecuteTillQuit(startInfo, timeout, out exitCode);
    }

    public override bool ShellExecuteTillQuit(string path, string args,
                                              TimeSpan timeout,
                                              out int exitCode) {
      return Fork.ShellExecuteTillQuit(path, args, timeout, out exitCode);
    }

    public override bool ShellExecuteTillQuitWithPoll(string path, string args,
                                              TimeSpan timeout,
                                              Action pollAction,
                                              TimeSpan pollInterval,
                                              out int exitCode) {
      return Fork.ShellExecuteTillQuitWithPoll(path, args,
                                               timeout, pollAction, pollInterval,
                                               out exitCode);
    }

    public override bool ExecMsHelpUtil(string command, string path) {
      return MshelpShim.ExecMsHelpUtil(command, path);
    }

    /// <summary>
    /// Path.GetTempFileName creates a zero-byte file on disk and returns its path, so the caller is
    /// left with a file to delete. It throws IOException when no unique name can be made.
    /// GetDisposableTempFileName below wraps the name in a disposable object instead.
    /// </summary>
    public override string GetTempFileName() {
      return Path.GetTempFileName();
    }

    public override ITempFileWrapper GetDisposableTempFileName() {
      return new TempFileWrapper();
    }

    public override IThrottler GetThrottler() {
      return T.GetWorld().GetThrottler();
    }

    public override void CloneSubtree(string sourceKeyPath,
                                      string targetKeyPath) {
      ValueCloner.CloneSubtree(sourceKeyPath, targetKeyPath);
    }

    /// <summary>
    /// A null whereClause picks the three-argument WMIProperty constructor. Any other value,
    /// including an empty string, picks the four-argument one. Both branches return
    /// ToCharacteristics() of the built object.
    /// </summary>
    public override List<SingleCharacteristic> GetWMIProperty(
        ManagementScope scope,
        string property,
        string[] fields,
        string whereClause) {
      return (whereClause == null)
                 ? new WMIProperty(scope, property, fields).ToCharacteristics()
                 : new WMIProperty(scope,
                                   property,
                                   fields,
                                   whereClause).ToCharacteristics();
    }

    /// <summary>
    /// A parameterless ManagementScope targets the default namespace on the local machine and is
    /// not connected until it is used or Connect is called.
    /// </summary>
    public override ManagementScope CreateManagementScope() {
      return new ManagementScope();
    }

    public override IManagementClass CreateManagementClass(string scope,
                                                           string path) {
      return T.GetWorld().CreateManagementClass(scope, path);
    }

    /// <summary>
    /// Reads programs from a hive through T.GetWorld(). The comparison helpers that follow are
    /// static members of AddRemoveProgram.
    /// </summary>
    public override AddRemoveProgram[] MineAddRemoveProgram(string hivePrefix) {
      return T.GetWorld().MineAddRemoveProgram(hivePrefix);
    }

    public override AddRemoveProgram[] SuperimposeAddRemovePrograms(
        IEnumerable<IEnumerable<AddRemoveProgram>> programs) {
      return AddRemoveProgram.Superimpose(programs);
    }

    public override IEnumerable<AddRemoveProgram> FindSameButNotEqualPrograms(
        IEnumerable<AddRemoveProgram> desired,
        IEnumerable<AddRemoveProgram> actual) {
      return AddRemoveProgram.FindSameButNotEqualPrograms(desired, actual);
    }

    /// <summary>
    /// RemoveProgram uses the static helper directly. CreateAddRemoveProgramCleanup below returns
    /// an instance bound to one hive prefix.
    /// </summary>
    public override void RemoveProgram(string hivePrefix,
                                       AddRemoveProgram program) {
      AddRemoveProgramCleanup.RemoveProgram(hivePrefix, program);
    }

    public override IAddRemoveProgramCleanup
        CreateAddRemoveProgramCleanup(string hivePrefix) {
      return new AddRemoveProgramCleanup(hivePrefix);
    }

    /// <summary>
    /// The catalog check returns a string, while the embedded-signature check below returns a bool.
    /// </summary>
    public override string VerifyTrustByCatalog(string filePath) {
      return UtilityWrapper.VerifyTrustByCatalog(filePath);
    }

    public override bool VerifyTrustByEmbeddedSignature(string filePath) {
      return UtilityWrapper.VerifyTrustByEmbeddedSignature(filePath);
    }

    public override IWin32FileSystem GetWin32FileSystem() {
      return T.GetWorld().GetWin32FileSystem();
    }

    public override IWin32Registry GetWin32Registry() {
      return T.GetWorld().GetWin32Registry();
    }

    /// <summary>
    /// Calls this object's virtual GetWin32FileSystem, so a subclass that overrides it changes the
    /// file system SystemSeeker searches. DeleteFile further down depends on it the same way.
    /// </summary>
    public override String SeekSystemPartitionPath() {
      return new SystemSeeker(GetWin32FileSystem()).SeekSystemPartitionPath();
    }

    /// <summary>
    /// isXp is passed through so the helper can treat that OS differently.
    /// </summary>
    public override void
    AddDriverLibraryToDevicePath(String softwareKeyPrefix,
                                 IStreamingManifest newLocalManifest,
                                 bool isXp) {
      DriverLibraryDevicePath.AddToDevicePath(softwareKeyPrefix,
                                              newLocalManifest,
                                              isXp);
    }

    /// <summary>
    /// Migrates state from cvdProfilesPath through UserStateMigration, and the only output object
    /// handed in is report.
    /// </summary>
    public override void MigrateUserState(string cvdProfilesPath,
                                          IStartupReport report) {
      UserStateMigration.MigrateState(cvdProfilesPath, report);
    }

    public override void CleanLiveMachine() {
      LiveCleaner.Clean();
    }

    /// <summary>
    /// Both flags come from DomainRehab.Rejoin, so a caller can tell a failure worth retrying from
    /// one that is not.
    /// </summary>
    public override void RejoinDomain(out bool isSuccessful,
                                      out bool shouldRetry) {
      DomainRehab.Rejoin(out isSuccessful, out shouldRetry);
    }

    public override IScrambler CreateScrambler() {
      return new Scrambler();
    }

    /// <summary>
    /// Both user calls take only a username and go to UsersApi.
    /// </summary>
    public override void DeleteLocalUser(String username) {
      UsersApi.DeleteLocalUser(username);
    }

    public override void CreateLocalNormalUser(String username) {
      UsersApi.CreateLocalNormalUser(username);
    }

    /// <summary>
    /// Backup and the INativeKey Restore below both go to RegistryValueBackup and address a value
    /// by open key and name.
    /// </summary>
    public override void BackupRegistryValue(INativeKey key,
                                             String valueName) {
      RegistryValueBackup.Backup(key, valueName);
    }

    public override void RestoreRegistryValue(INativeKey key,
                                              String valueName) {
      RegistryValueBackup.Restore(key, valueName);
    }

    public override string TransformProductIdToUninstallId(string productId) {
      return ProductIdTransformer.TransformProductIdToUninstallId(productId);
    }

    /// <summary>
    /// FixMirageInstallDb calls MirageInstallDbFix.Clean. FixMirageComponentLocation further down
    /// uses the same class for a single component key.
    /// </summary>
    public override void FixMirageInstallDb(CommitParameters commitParameters) {
      MirageInstallDbFix.Clean(commitParameters);
    }

    public override void
    PickleMirageNatives(CommitParameters commitParameters) {
      MirageNativesPickler.Pickle(commitParameters);
    }

    public override IFutureSystem GetFutureSystem() {
      return T.GetWorld().GetFutureSystem();
    }

    public override void FixMirageComponentLocation(string componentKey) {
      MirageInstallDbFix.FixMirageComponentLocation(componentKey);
    }

    /// <summary>
    /// Each call returns a new UsbBusValidator over the given catalog.
    /// </summary>
    public override IUsbBusValidator
    CreateUsbBusValidator(IManifestCatalog catalog) {
      return new UsbBusValidator(catalog);
    }

    /// <summary>
    /// InDomain and TrustedChannel are separate DomainHealth queries. Neither calls the other here.
    /// </summary>
    public override bool InDomain() {
      return DomainHealth.InDomain();
    }

    public override bool TrustedChannel() {
      return DomainHealth.TrustedChannel();
    }

    /// <summary>
    /// alwaysRally is passed unchanged, and the string result comes straight from DirectoryRally.
    /// </summary>
    public override string RallyCompleteDirectory(
        string rallyDirPrefix,
        string sourcePath,
        IManifest sourceManifest,
        IPathTranslator pathTranslator,
        IHardLinkBouncer hardLinkBouncer,
        bool alwaysRally) {
      return DirectoryRally.RallyCompleteDirectory(rallyDirPrefix,
                                                   sourcePath,
                                                   sourceManifest,
                                                   pathTranslator,
                                                   hardLinkBouncer,
                                                   alwaysRally);
    }

    /// <summary>
    /// RallyFile is the single-file form. It takes a rally directory rather than a prefix, and no
    /// manifest.
    /// </summary>
    public override void RallyFile(string rallyDir,
                                   string sourcePath,
                                   IPathTranslator pathTranslator,
                                   IHardLinkBouncer hardLinkBouncer) {
      DirectoryRally.RallyFile(rallyDir,
                               sourcePath,
                               pathTranslator,
                               hardLinkBouncer);
    }

    public override ManifestNode
    GetNodeFromManifest(IStreamingManifest manifest,
                        string path) {
      return ManifestUtils.GetNodeFromManifest(manifest, path);
    }

    /// <summary>
    /// share is the file-sharing mode the reader opens with.
    /// </summary>
    public override IBinaryStreamReader CreateBinaryStreamReader(string path,
                                                                 FILE_SHARE
                                                                     share) {
      return new RealBinaryStreamReader(path, share);
    }

    /// <summary>
    /// Office licensing comes in SPP and OSPP pairs that take the same argument types: a license
    /// text, a product key, or a list of keys to activate.
    /// </summary>
    public override OfficeLicenseStatus[] GetOfficeLicenseStatus() {
      return OfficeLicenseCensus.Collect();
    }

    public override string[] ParseTokensDatLicenses(string path) {
      return TokensDatParser.Parse(path);
    }

    public override void InstallSppLicense(string licenseContent) {
      OfficeLicenseInstaller.InstallSppLicense(licenseContent);
    }

    public override void InstallOsppLicense(string licenseContent) {
      OfficeLicenseInstaller.InstallOsppLicense(licenseContent);
    }

    public override void InstallSppProductKey(string productKey) {
      OfficeLicenseInstaller.InstallSppProductKey(productKey);
    }

    public override void InstallOsppProductKey(string productKey) {
      OfficeLicenseInstaller.InstallOsppProductKey(productKey);
    }

    public override void ActivateOfficeProductKeysInSpp(
        IEnumerable<string> productKeys) {
      OfficeLicenseInstaller.ActivateOfficeProductKeysInSpp(productKeys);
    }

    public override void ActivateOfficeProductKeysInOspp(
        IEnumerable<string> productKeys) {
      OfficeLicenseInstaller.ActivateOfficeProductKeysInOspp(productKeys);
    }

    /// <summary>
    /// Export calls GatherSppMigrationBlob and import calls DepositSppMigrationBlob. Both work on a
    /// file path.
    /// </summary>
    public override void ExportSppMigrationBlob(string filePath) {
      SoftwareLicensingApi.GatherSppMigrationBlob(filePath);
    }

    public override void ImportSppMigrationBlob(string filePath) {
      SoftwareLicensingApi.DepositSppMigrationBlob(filePath);
    }

    /// <summary>
    /// Start and Stop take only a service name. RegisterService and DisableService further down
    /// also take a control set prefix.
    /// </summary>
    public override void StartService(string service) {
      ServiceConductor.Start(service);
    }

    public override void StopService(string serviceName) {
      ServiceConductor.Stop(serviceName);
    }

    /// <summary>
    /// Passes the manifest, hard-link helpers, drafter and translator through in the order
    /// received.
    /// </summary>
    public override void PlaceDirectoryFromManifest(
        string path,
        IStreamingManifest manifest,
        IHardLinkBouncer bouncer,
        IHardLinkSteward steward,
        IPivotDrafter pivotDrafter,
        IPathTranslator pathTranslator) {
      DirectoryRivet.PlaceDirectoryFromManifest(path,
                                                manifest,
                                                bouncer,
                                                steward,
                                                pivotDrafter,
                                                pathTranslator);
    }

    /// <summary>
    /// Remember, PurgeBad and CopyOfficeAppIds all go through the one static instance theMerger, so
    /// anything it keeps between calls is shared by all three.
    /// </summary>
    public override void RememberOfficeAppIds(string hive) {
      OfficeLicenseAppIdMerger.theMerger.Remember(hive);
    }

    public override void PurgeBadOfficeAppIds(string hive) {
      OfficeLicenseAppIdMerger.theMerger.PurgeBad(hive);
    }

    public override void CopyOfficeAppIds(string sourceHive, string targetHive) {
      OfficeLicenseAppIdMerger.theMerger.CopyOfficeAppIds(sourceHive,
                                                          targetHive);
    }

    /// <summary>
    /// Returns whatever WinSxsApi.CreateAssemblyCache produces.
    /// </summary>
    public override IAssemblyCache CreateWinSxsAssemblyCache() {
      return WinSxsApi.CreateAssemblyCache();
    }

    /// <summary>
    /// realPath and offstageAreaPath are passed in that order to
    /// DataDirCreator.PreserveOffstageMeta.
    /// </summary>
    public override void PreserveOffstageMeta(string realPath,
                                              string offstageAreaPath) {
      DataDirCreator.PreserveOffstageMeta(realPath, offstageAreaPath);
    }
    public override IEnumerable<AddRemoveProgram>
    ProductWithSameUpgradeCode(IEnumerable<AddRemoveProgram> programs) {
      return AddRemoveProgram.ProductWithSameUpgradeCode(programs);
    }

    /// <summary>
    /// Writes the user map for the given profiles to path through UsmtShim.
    /// </summary>
    public override void WriteLocalUserMap(UserProfile[] profiles,
                                           string path) {
      UsmtShim.WriteLocalUserMap(profiles, path);
    }

    /// <summary>
    /// Two separate OfficeProber checks, one for each launcher version. Neither implies the other
    /// here.
    /// </summary>
    public override bool IsOutlook2007AppLauncher(String path) {
      return OfficeProber.IsOutlook2007Launcher(path);
    }

    public override bool IsOutlook2010AppLauncher(String path) {
      return OfficeProber.IsOutlook2010Launcher(path);
    }

    public override String GetShortcutTargetPath(String path) {
      return ShortcutInfo.ReadShortcutTarget(path);
    }

    /// <summary>
    /// Changes the variable only for the current process. A null or empty value deletes it. Later
    /// calls to ExpandEnvironmentVariables see the new value.
    /// </summary>
    public override void SetEnvironmentVariable(string variable,
                                                string value) {
      Environment.SetEnvironmentVariable(variable, value);
    }

    /// <summary>
    /// newArray comes first and oldArray second. ArrayComparer decides which elements are left.
    /// </summary>
    public override K[] SubtractArrays<K>(K[] newArray, K[] oldArray) {
      return ArrayComparer.SubtractArrays(newArray, oldArray);
    }

    public override IFileOpener GetSimpleFileOpener() {
      return T.GetWorld().GetSimpleFileOpener();
    }

    /// <summary>
    /// The opener passed in is the one used to read the file. GetSimpleFileOpener above supplies
    /// one.
    /// </summary>
    public override FileDataInfo
    CalculateDataSignatureAndSize(IFileOpener opener, String filename) {
      return T.GetWorld().CalculateDataSignatureAndSize(opener, filename);
    }

    public override Signature CalculateSignatureNoCache(IFileOpener opener,
                                                        String filename) {
      return T.GetWorld().CalculateSignatureNoCache(opener, filename);
    }

    public override IAgent GetAgent() {
      return T.GetWorld().GetAgent();
    }

    /// <summary>
    /// Returns UsmtTracker's current percentage as an int.
    /// </summary>
    public override int CalculateUsmtProgressPercent() {
      return UsmtTracker.CalculatePercent();
    }

    public override int Random() {
      return T.GetWorld().Random();
    }

    /// <summary>
    /// A new WallpaperGenerator is built for each call.
    /// </summary>
    public override void GenerateLogonWallpapers(string wallpaperDir,
                                                 OSVersion osVersion,
                                                 string text) {
      new WallpaperGenerator().GenerateLogonWallpapers(wallpaperDir,
                                                       osVersion,
                                                       text);
    }

    public override string GetSystemVolume() {
      return SystemFolders.GetSystemVolume();
    }

    /// <summary>
    /// The bool result and both out values come straight from DiskSignature. Their types match the
    /// old/new pair PatchBcdElement takes.
    /// </summary>
    public override bool GatherSystemDiskSignature(string prefix,
                                                   out uint signature,
                                                   out ulong partitionOffset) {
      return DiskSignature.GatherSystemDiskSignature(prefix,
                                                     out signature,
                                                     out partitionOffset);
    }

    public override void NukePath(string path) {
      T.GetWorld().NukePath(path);
    }

    /// <summary>
    /// Path.GetTempPath returns a directory path ending in a backslash and does not create
    /// anything, unlike GetTempFileName above.
    /// </summary>
    public override string GetSystemTempPath() {
      return Path.GetTempPath();
    }

    public override IProcess[] GetProcessesByName(string friendlyName) {
      return T.GetWorld().GetProcessesByName(friendlyName);
    }

    /// <summary>
    /// Uses OpenSubKeyViaRecursiveEnumeration rather than OpenSubKey, with the same arguments as
    /// OpenNativeKey.
    /// </summary>
    public override INativeKey OpenNativeKeyForClasses(IntPtr key,
                                                       string path,
                                                       RegSAM desiredAccess) {
      return NativeKey.OpenSubKeyViaRecursiveEnumeration(key,
                                                         path,
                                                         desiredAccess);
    }

    /// <summary>
    /// Only hardware ids in allowedHardwareIds are passed to the enumerator along with the patch
    /// prefix.
    /// </summary>
    public override List<DeviceProperties>
    ListEnumRootDeviceProperties(string patchKeyPrefix,
                                 IEnumerable<string> allowedHardwareIds) {
      return RootDeviceEnumerator
          .ListEnumRootDeviceProperties(patchKeyPrefix, allowedHardwareIds);
    }

    public override void InstallVirtualDevice(string infPath,
                                              string hardwareId) {
      VirtualDeviceInstaller.Install(infPath, hardwareId);
    }

    /// <summary>
    /// CreateSetupApi returns a new SetupApi instance, while RemovePnpDevice and
    /// ReenumeratePnpDevices below call static members of the same class.
    /// </summary>
    public override ISetupApi CreateSetupApi() {
      return new SetupApi();
    }

    /// <summary>
    /// The answer comes from ServiceValidator.ServiceHasEnumSubkey for the service name, not from a
    /// device enumeration.
    /// </summary>
    public override bool DeviceInstalled(string serviceName) {
      return ServiceValidator.ServiceHasEnumSubkey(serviceName);
    }

    public override SecurityIdentifier GetMachineSid() {
      return T.GetWorld().GetMachineSid();
    }

    public override void CloneNewInboxDriverSubkeys(string srcKey,
                                                    string dstKey) {
      DriverStoreInboxReflector.CloneNewInboxDriverSubkeys(srcKey, dstKey);
    }

    /// <summary>
    /// onKeyVisited gets a string and an open key, and onValueVisited a string and a value.
    /// RegistryKeyVisitor decides the order and what each string holds.
    /// </summary>
    public override void VisitKey(string keyPath,
                                  Action<string, INativeKey> onKeyVisited,
                                  Action<string,
                                         NativeRegistryValue> onValueVisited) {
      RegistryKeyVisitor.VisitKey(keyPath, onKeyVisited, onValueVisited);
    }

    public override HashSet<string>
    GetWin8CriticalServices(string loadedMergedSystemHiveRootPath) {
      return Win8CriticalServices.GetCriticalServices(
          loadedMergedSystemHiveRootPath);
    }

    /// <summary>
    /// Both pointer arguments are IntPtr.Zero. A false result becomes a Win32Exception built with
    /// no arguments, which takes its error code from the last Win32 error recorded for the thread,
    /// so nothing should run between the native call and the throw.
    /// </summary>
    public override void InstallWinRe() {
      if (!WinReShim.WinReInstall(IntPtr.Zero, IntPtr.Zero)) {
        throw new System.ComponentModel.Win32Exception();
      }
    }

    /// <summary>
    /// Same false-to-exception rule as InstallWinRe.
    /// </summary>
    public override void UninstallWinRe() {
      if (!WinReShim.WinReUnInstall()) {
        throw new System.ComponentModel.Win32Exception();
      }
    }

    public override HWDevice[] GetHWDevices() {
      return T.GetWorld().GetHWDevices();
    }

    public override void RemovePnpDevice(string pnpId) {
      SetupApi.RemovePnpDevice(pnpId);
    }

    /// <summary>
    /// waitTimeoutMs is passed as milliseconds.
    /// </summary>
    public override void ReenumeratePnpDevices(int waitTimeoutMs) {
      SetupApi.ReenumeratePnpDevices(waitTimeoutMs);
    }

    /// <summary>
    /// Builds a new configuration through this class's own CreateVolatileConfiguration and disposes
    /// it with using, even if SetBoolValue throws. Unlike GetVolatileConfiguration, nothing shared
    /// is touched.
    /// </summary>
    public override void SetVolatileConfigurationBoolValue(string key,
                                                           bool value,
                                                           string hivePrefix) {
      using (IVolatileConfiguration config
          = CreateVolatileConfiguration(hivePrefix)) {
        config.SetBoolValue(key, value);
      }
    }

    public override IGofer CreateGofer() {
      return new Gofer();
    }

    /// <summary>
    /// As in the other generic XML methods, T here is the type parameter. fs is the opener used to
    /// read path.
    /// </summary>
    public override T XmlDeserializeObject<T>(IFileOpener fs,
                                              string path) {
      return XmlUtils.XmlDeserializeObject<T>(fs, path);
    }

    public override System.Version GetProductVersion() {
      return T.GetWorld().GetProductVersion();
    }

    public override IInstallationDetails
        GetInstallationDetails(string hivePrefix) {
      return T.GetWorld().GetInstallationDetails(hivePrefix);
    }

    public override void RegisterService(string currentControlSetPrefix,
                                         ServiceConductorParameters
                                             serviceConfiguration) {
      ServiceConductor
          .RegisterService(currentControlSetPrefix, serviceConfiguration);
    }

    public override void DisableService(string currentControlSetPrefix,
                                        string serviceName) {
      ServiceConductor.DisableService(currentControlSetPrefix,
                                      serviceName);
    }

    /// <summary>
    /// Goes through the virtual GetWin32FileSystem and calls its DeletePath.
    /// </summary>
    public override void DeleteFile(string path) {
      GetWin32FileSystem().DeletePath(path);
    }

    /// <summary>
    /// The activation check is static, while the two fix-up calls below each build a new
    /// McafeeEncryptionWrapper.
    /// </summary>
    public override bool IsMcafeeDiskEncryptionActivated() {
      return McafeeEncryptionWrapper.McAfeeEncryptionActivated();
    }

    public override void PreserveMcafeeGptBootFilesIfNeeded() {
      new McafeeEncryptionWrapper()
          .PreserveSpecialGptBootFilesIfNeeded();
    }

    public override void
        FixMcafeeGptSystemPartitionIfNeeded(IPivotDrafter pivotDrafter) {
      new McafeeEncryptionWrapper()
          .FixGptSystemPartitionIfNeeded(pivotDrafter);
    }

    public override bool IsServerOs() {
      return OsVersionInformation.IsServerOs();
    }

    /// <summary>
    /// Two results come back: the uint return and result through out, both straight from
    /// UtilityWrapper.ResetSccmId.
    /// </summary>
    public override uint ResetSccmClientId(string ccmIdDllPath,
                                           out int result) {
      return UtilityWrapper.ResetSccmId(ccmIdDllPath, out result);
    }

    /// <summary>
    /// The DiskLayoutFixer classes use different entry methods: Go() here and for Win7, Fix() for
    /// restore and XP, and SetupSystemPartition() for Win8 or later.
    /// </summary>
    public override void FixDiskLayoutFromWinPe(CommitParameters
                                                    commitParameters,
                                                PartitionStyle partitionStyle,
                                                OSVersion futureOsFamily) {
      new DiskLayoutFixerBareMetal(commitParameters,
                                   partitionStyle,
                                   futureOsFamily).Go();
    }

    public override void FixBootConfigurationForRestore(
        CommitParameters commitParameters,
        OSVersion futureOsFamily,
        OSVersion localOsFamily,
        PartitionStyle partitionStyle) {
      new DiskLayoutFixerForRestore(commitParameters,
                                    futureOsFamily,
                                    localOsFamily,
                                    partitionStyle).Fix();
    }

    public override
    void FixBootConfigurationForXp(CommitParameters commitParameters) {
      new DiskLayoutFixerForXp(commitParameters).Fix();
    }

    public override void SetupSystemPartitionForFutureWin8OrLater(
        CommitParameters commitParameters,
        PartitionStyle partitionStyle) {
      new DiskLayoutFixerForWin8OrLater(commitParameters, partitionStyle)
          .SetupSystemPartition();
    }

    /// <summary>
    /// The constructor takes partitionStyle before futureOs, the reverse of this method's
    /// parameters, so the order is swapped on the way through.
    /// </summary>
    public override void SetupSystemPartitionForFutureWin7(
        CommitParameters commitParameters,
        OSVersion futureOs,
        PartitionStyle partitionStyle) {
      new DiskLayoutFixerForWin7(commitParameters, partitionStyle,
                                 futureOs).Go();
    }

    public override IPathTranslator
    CreateSkeletonPathTranslator(ImageInfo imageInfo) {
      return T.GetWorld().CreateSkeletonPathTranslator(imageInfo);
    }

    /// <summary>
    /// Both out values come from a new BootDisk built for this call.
    /// </summary>
    public override void
    GetPartitionParamsForDriveC(out uint diskNumber,
                                out uint partitionNumber) {
      new BootDisk().GetPartitionParamsForDriveC(out diskNumber,
                                                 out partitionNumber);
    }

    /// <summary>
    /// A new InternetCacheDirsHatcher is built from the commit parameters for each call.
    /// </summary>
    public override void CreateFutureTemporaryInternetFiles(
        CommitParameters commitParameters) {
      new InternetCacheDirsHatcher(commitParameters)
          .CreateFutureTemporaryInternetFiles();
    }

    public override IWindowsUpdateInterviewer GetWindowsUpdateInterviewer() {
      return T.GetWorld().GetWindowsUpdateInterviewer();
    }

    public override INotifier GetSafeNotifier() {
      return T.GetWorld().GetSafeNotifier();
    }

    /// <summary>
    /// action and timeout are handed to T.GetWorld() and its bool result is returned unchanged.
    /// </summary>
    public override bool UnsafeRunTillQuit(Action action, TimeSpan timeout) {
      return T.GetWorld().UnsafeRunTillQuit(action, timeout);
    }

    /// <summary>
    /// Returns a new ManifestOps on each call.
    /// </summary>
    public override IManifestOps CreateManifestOps() {
      return new ManifestOps();
    }

    /// <summary>
    /// predicate decides which subkey names are collected. TaskIdPredicateBuilder below returns a
    /// function of the same Func&lt;string, bool&gt; shape.
    /// </summary>
    public override List<string>
    CollectSubKeyNamesRecursively(string parentKeyPath,
                                  Func<string, bool> predicate) {
      return T.GetWorld().CollectSubKeyNamesRecursively(parentKeyPath,
                                                        predicate);
    }

    public override Func<string,
                         bool> TaskIdPredicateBuilder(string taskGuid) {
      return ScheduledTasksMergeShim.PredicateBuilder(taskGuid);
    }

    /// <summary>
    /// The SslProtocols value comes straight from NetUtils.
    /// </summary>
    public override SslProtocols GetHighestSupportedTlsVersion() {
      return NetUtils.GetHighestSupportedTlsVersion();
    }

    public override IVssSnapshot GetVssSnapshot() {
      return T.GetWorld().GetVssSnapshot();
    }

    /// <summary>
    /// Each call opens a new SqliteWrapper over dbFilePath.
    /// </summary>
    public override ISqliteWrapper OpenSqliteDb(string dbFilePath) {
      return new SqliteWrapper(dbFilePath);
    }

    /// <summary>
    /// The constructor sets nothing, since Real has no fields to initialize.
    /// </summary>
    public Real() {
    }
  }
}
