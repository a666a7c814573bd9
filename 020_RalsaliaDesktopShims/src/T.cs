using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Management;
using System.Security.Authentication;
using System.Security.Principal;
using System.Text;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Shims for various DLL function calls.
    /// 
    /// Provide T.Self if you want to use the real thing.
    /// </summary>
    public class T
    {
        #region Self singleton

        /// <summary>
        /// Holds whichever world is current. It stays null until the first read of Self or a call
        /// to SetWorld, so no Real instance is built until something needs one.
        /// </summary>
        private static T self;
        /// <summary>
        /// Every caller reaches system operations through this one property. Whatever SetWorld last
        /// installed is what all code sees from then on, including code that already ran before the
        /// swap.
        /// </summary>
        public static T Self { 
            get
            {
                // The instance is created lazily on the first read, not in a static constructor. A
                // test that calls SetWorld before any read of Self therefore never builds a Real
                // at all.
                if (self == null)
                {
                    // Real is the only concrete world this class creates itself. Any other
                    // subclass only takes effect through SetWorld.
                    self = new Real();
                }
                // Returns the same instance on every call until SetWorld replaces it. Callers that
                // cache the result keep the old world after a swap.
                return self;
            }
        }

        /// <summary>
        /// Protected so only subclasses such as Real or a test double can be built. Code outside
        /// the hierarchy must go through Self.
        /// </summary>
        protected T()
        {
            
        }

        /// <summary>
        /// Sets the world for testing
        /// </summary>
        public static void SetWorld(T theWorld)
        {
            // Replaces the shared instance for all later reads of Self. Passing null puts the
            // class back in its starting state: the next read of Self builds a fresh Real rather
            // than returning null.
            self = theWorld;
        }

        /// <summary>
        /// The desktop service's world, to which Real forwards what the service itself provides.
        /// </summary>
        public static global::Ralsalia.Desktop.T GetWorld()
        {
            return global::Ralsalia.Desktop.T.GetWorld();
        }
        #endregion

        #region Driver

        /// <summary>
        /// Like every member below, the base body only throws NotImplementedException. A subclass
        /// must override each member it expects to be called, and a test double that skips one
        /// fails at the call site, not at construction.
        /// </summary>
        public virtual DriverBundle CollectDriverBundle() { throw new NotImplementedException(); }

        #endregion

        #region Registry operations

        /// <summary>
        /// Nukes the supplied key
        /// </summary>
        /// <param name="path">the key path</param>
        public virtual void NukeRegistryKey(string path) { throw new NotImplementedException(); }

        /// <summary>
        /// Nukes a registry value
        /// </summary>
        /// <param name="keyPath">key path</param>
        /// <param name="valueName">value name</param>
        public virtual void NukeRegistryValue(string keyPath, string valueName) { throw new NotImplementedException(); }

        /// <summary>
        /// Nukes children keys and values
        /// </summary>
        /// <param name="key">the key to nuke its subkeys</param>
        public virtual void NukeRegistrySubkeys(INativeKey key) { throw new NotImplementedException(); }

        /// <summary>
        /// Loads a registry string value
        /// </summary>
        /// <param name="key">the relative key</param>
        /// <param name="subkeyPath">the subkey path to open</param>
        /// <param name="valueName">the value name</param>
        /// <returns>the string data of the value</returns>
        public virtual string GetRegistryStringValue(IntPtr key, string subkeyPath, string valueName) { throw new NotImplementedException(); }

        /// <summary>
        /// Sets a registry value with backup
        /// </summary>
        /// <param name="key">relative key</param>
        /// <param name="subkeyPath">parent key path as a subkey</param>
        /// <param name="value">the value</param>
        public virtual void SetRegistryValueWithBackup(IntPtr key, string subkeyPath, NativeRegistryValue value) { throw new NotImplementedException(); }

        /// <summary>
        /// Deletes a registry value (archived)
        /// </summary>
        /// <param name="key">relative key</param>
        /// <param name="subkeyPath">subkey path</param>
        /// <param name="valueName">the value</param>
        public virtual void DeleteRegistryValue(IntPtr key, string subkeyPath, string valueName) { throw new NotImplementedException(); }

        /// <summary>
        /// Restores a registry value
        /// </summary>
        /// <param name="key">the relative key</param>
        /// <param name="subkeyPath">the subkey path</param>
        /// <param name="valueName">the value name</param>
        public virtual void RestoreRegistryValue(IntPtr key, string subkeyPath, string valueName) { throw new NotImplementedException(); }

        #endregion

        #region Disk class filter

        /// <summary>
        /// Shims a class filter attribute
        /// </summary>
        /// <param name="logicalPath">the logical HKLM partial path to which the registry keys refer, e.g. SOFTWARE</param>
        /// <param name="originalKeyPrefix">original prefix, e.g. ORIG</param>
        /// <param name="patchKeyPrefix">patch prefix, with the new lines</param>
        /// <param name="mergedKeyPrefix">the merged prefix</param>
        /// <param name="oldKeyPrefix">the old prefix</param>
        public virtual void ShimDiskUpperFilter(string logicalPath, string originalKeyPrefix, string patchKeyPrefix, string mergedKeyPrefix, string oldKeyPrefix) { throw new NotImplementedException(); }

        #endregion

        #region Filesystem

        /// <summary>
        /// The suffix argument is passed through unchanged. What it filters on is up to the
        /// overriding world.
        /// </summary>
        public virtual IEnumerable<Win32Defs.FileSystemEntryInfo> GetDirectoryEnumerable(string path, string suffix)
        {
            // The base throws rather than returning an empty sequence, so callers cannot tell "no
            // entries" apart from "not overridden" unless the subclass provides the method.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Left unimplemented here, a caller gets the exception before any file in the destination
        /// is touched.
        /// </summary>
        public virtual void CloneDirectoryRecursively(string sourcePath, string destPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Factory-style getters like this one return whatever collaborator the subclass supplies.
        /// A test world can hand back its own fake from here, without having to replace the whole
        /// world.
        /// </summary>
        public virtual IWin32Security GetWin32Security() { throw new NotImplementedException(); }

        /// <summary>
        /// Returns an array, so an override that finds no catalogs should decide between an empty
        /// array and null. Callers indexing the result depend on that choice.
        /// </summary>
        public virtual string[] GetCatalogFileNames(string infPath) { throw new NotImplementedException(); }

        #endregion

        #region Configuration

        /// <summary>
        /// The lookup is by key only; defaults and missing-key behaviour belong to the overriding
        /// world.
        /// </summary>
        public virtual string GetConfigString(string key) { throw new NotImplementedException(); }

        /// <summary>
        /// Paired with GetConfigString. A subclass overriding one should keep both consistent,
        /// since callers may read the same setting either way.
        /// </summary>
        public virtual IConfiguration GetConfiguration() { throw new NotImplementedException(); }

        #endregion

        #region Environment

        /// <summary>
        /// Routed through the world rather than calling Environment.GetFolderPath directly, so
        /// tests can redirect special folders.
        /// </summary>
        public virtual string GetFolderPath(Environment.SpecialFolder folder) { throw new NotImplementedException(); }

        /// <summary>
        /// Separate from GetFolderPath and takes the same enum. Overrides should keep the two
        /// distinct and not forward one to the other.
        /// </summary>
        public virtual string GetNonAlloyedFolderPath(Environment.SpecialFolder folder) { throw new NotImplementedException(); }

        /// <summary>
        /// Returns the shared Win32 wrapper, which keeps native calls replaceable in tests.
        /// </summary>
        public virtual IWin32Api GetWin32Api() { throw new NotImplementedException(); }

        #endregion

        #region Files and directories

        /// <summary>
        /// Recursively deletes a directory
        /// </summary>
        /// <param name="fullPath">full path of directory</param>
        public virtual void RecursiveDirectoryDelete(string fullPath) { throw new NotImplementedException(); }

        /// <summary>
        /// deletes the contents
        /// </summary>
        public virtual void ClearDirectoryContents(string path, ShouldNotDeletePredicate shouldNotDeletePredicate) { throw new NotImplementedException(); }

        /// <summary>
        /// deletes the contents
        /// </summary>
        public virtual void ClearDirectoryContents(string path) { throw new NotImplementedException(); }

        #endregion

        #region Common registry algorithms

        /// <summary>
        /// Merges a multi-string
        /// </summary>
        /// <param name="originalKeyPrefix">the original key prefix</param>
        /// <param name="patchKeyPrefix">the patch key prefix</param>
        /// <param name="changesetKeyPrefix">the changeset key prefix</param>
        /// <param name="mergedKeyPrefix">the merged key prefix</param>
        /// <param name="oldKeyPrefix">the before image key prefix</param>
        /// <param name="suffix">the key subkey suffix</param>
        /// <param name="valueName">the value name to merge</param>
        public virtual void MergeMultiString(string originalKeyPrefix,
                                     string patchKeyPrefix,
                                     string changesetKeyPrefix,
                                     string mergedKeyPrefix,
                                     string oldKeyPrefix,
                                     string suffix,
                                     string valueName) { throw new NotImplementedException(); }

        /// <summary>
        /// Superimposes the current MULTI_SZ value over a new image
        /// </summary>
        /// <param name="currentKeyPrefix">the current key prefix, since we will write to it</param>
        /// <param name="newImageKeyPrefix">the new image key prefix</param>
        /// <param name="suffix">the key suffix to merge</param>
        /// <param name="valueName">the value name to merge</param>
        public virtual void SuperimposeMultiString(string currentKeyPrefix,
                                          string newImageKeyPrefix,
                                          string suffix,
                                          string valueName) { throw new NotImplementedException(); }

        /// <summary>
        /// Deltas a MULTI_SZ value between two images
        /// </summary>
        /// <param name="preKeyPrefix">key prefix for the key before</param>
        /// <param name="postKeyPrefix">key prefix for the key after</param>
        /// <param name="suffix">the suffix to merge</param>
        /// <param name="valueName">the value name to merge</param>
        public virtual void DeltaMultiString(string preKeyPrefix,
                                      string postKeyPrefix,
                                      string suffix,
                                      string valueName) { throw new NotImplementedException(); }

        #endregion

        #region Service karma

        /// <summary>
        /// Allows deriving a service's properties (image path, configuration, 
        /// security) and overriding them if needed.
        /// 
        /// Reports with the given report object.
        /// </summary>
        /// <param name="detailedDescription">a description of the driver, for logging purposes</param>
        /// <param name="serviceName">the service name</param>
        /// <param name="loadedSystemHive">the loaded system hive</param>
        /// <param name="machineManifest">the machine manifest</param>
        /// <param name="report">the report in which to record</param>
        /// <param name="maxServiceStartType">maximum start type</param>
        public virtual void ValidateService(string detailedDescription,
                                    string serviceName,
                                    string loadedSystemHive,
                                    IStreamingManifest machineManifest,
                                    IPreCommitReport report,
                                    int maxServiceStartType)
        { throw new NotImplementedException(); }

        /// <summary>
        /// Allows deriving a service's properties (image path, configuration,
        /// security) and overriding them if needed.
        /// 
        /// Reports with the given report object.
        /// </summary>
        /// <param name="detailedDescription">a description of the driver, for logging purposes</param>
        /// <param name="serviceName">the service name</param>
        /// <param name="loadedSystemHive">the loaded system hive</param>
        /// <param name="loadedOrigSystemHive">the local system hive</param>
        /// <param name="oldMachineManifest">machine manifest for old machine</param>
        /// <param name="machineManifest">the machine manifest</param>
        /// <param name="report">the report in which to record</param>
        /// <param name="maxServiceStartType">maximum start type</param>
        public virtual void ValidateService(string detailedDescription,
                                    string serviceName,
                                    string loadedSystemHive,
                                    string loadedOrigSystemHive,
                                    IStreamingManifest oldMachineManifest,
                                    IStreamingManifest machineManifest,
                                    IPreCommitReport report,
                                    int maxServiceStartType)
        { throw new NotImplementedException(); }

        /// <summary>
        /// Normalizes the image path of a service
        /// </summary>
        /// <param name="imagePath">the service image path</param>
        /// <returns>the full path on-disk of the service image path</returns>
        public virtual string NormalizeImagePath(string imagePath) { throw new NotImplementedException(); }

        #endregion

        #region storage controller search

        /// <summary>
        /// Gets the service names and hardware ids of the bus and its controller.
        /// </summary>
        /// <param name="drive">the drive</param>
        /// <param name="busDescription">the bus description</param>
        /// <param name="busService">the bus service</param>
        /// <param name="busIds">the bus ids</param>
        /// <param name="controllerDescription">the controller description</param>
        /// <param name="controllerService">the controller service</param>
        /// <param name="controllerIds">the controllers ids</param>
        public virtual void GetControllerHardwareIdsForDrive(char drive,
                                                      out string busDescription,
                                                      out string busService,
                                                      out string[] busIds,
                                                      out string controllerDescription,
                                                      out string controllerService,
                                                      out string[] controllerIds)
        { throw new NotImplementedException(); }

        #endregion

        #region  XmlSerializer related

        /// <summary>
        /// Converts the manifest
        /// </summary>
        public virtual IManifest ConvertManifest(IStreamingManifest manifest) { throw new NotImplementedException(); }

        /// <summary>
        /// Inside this method the name T means the method's type parameter, not the enclosing class
        /// T. The same name is resolved differently here than anywhere else in the file.
        /// </summary>
        public virtual void XmlSerializeObject<T>(T obj, string filePath) { throw new NotImplementedException(); }

        /// <summary>
        /// The type parameter T shadows the class name. The method returns an instance of the
        /// caller's type, not a world.
        /// </summary>
        public virtual T XmlDeserializeObject<T>(string filePath) { throw new NotImplementedException(); }

        /// <summary>
        /// Overload that reads through an IFileOpener instead of a plain path. This lets the same
        /// deserialization run against a non-default file source.
        /// </summary>
        public virtual T XmlDeserializeObject<T>(IFileOpener fs, string path) { throw new NotImplementedException(); }

        #endregion

        #region COM+

        /// <summary>
        /// Takes a path only, so where the database is restored from is fixed entirely by the
        /// caller's argument.
        /// </summary>
        public virtual void RestoreComPlusDb(string path) { throw new NotImplementedException(); }

        /// <summary>
        /// Each call may create a new scout. Whether instances are shared depends on the overriding
        /// world.
        /// </summary>
        public virtual IComPlusScout CreateComPlusScout() { throw new NotImplementedException(); }

        #endregion

        #region Networking

        /// <summary>
        /// needsBoot is an out parameter, so C# requires every override to assign it before
        /// returning normally. Callers read it even when nothing changed.
        /// </summary>
        public virtual void ReviveNetwork(out bool needsBoot) { throw new NotImplementedException(); }

        /// <summary>
        /// Takes no arguments and returns nothing, so any state it changes lives inside the world,
        /// not with the caller.
        /// </summary>
        public virtual void SilenceSetupApi() { throw new NotImplementedException(); }

        /// <summary>
        /// Both out flags must be assigned by any override. moreAvailable lets a caller loop until
        /// no further matching component remains.
        /// </summary>
        public virtual void DeInstallNetworkComponent(string classGuid, string componentId, out bool needReboot, out bool moreAvailable) { throw new NotImplementedException(); }

        /// <summary>
        /// needReboot must be assigned on every normal return. A caller that installs several
        /// components can accumulate the flags.
        /// </summary>
        public virtual void InstallNetworkComponent(string classGuid, string componentId, out bool needReboot) { throw new NotImplementedException(); }
        #endregion

        #region Devices extravaganza

        /// <summary>
        /// Cleans the root enum
        /// </summary>
        /// <param name="commitParameters">commit parameters</param>
        /// <param name="busKeyPath">bus key path</param>
        /// <param name="cleanupPredicate">the predicate to decide whether a GUID should be deleted</param>
        /// <param name="deleteOemInfs">should delete OEM INF files</param>
        /// <param name="pivotDrafter">the pivot drafter</param>
        /// <param name="bootCriticalServices">a set of boot critical services</param>
        public virtual void CleanBusDevices(CommitParameters commitParameters,
                                    string busKeyPath,
                                    CleanPredicate cleanupPredicate,
                                    bool deleteOemInfs,
                                    IPivotDrafter pivotDrafter,
                                    HashSet<string> bootCriticalServices)
        { throw new NotImplementedException(); }

        #endregion

        #region Resource

        /// <summary>
        /// The version comes back packed in a single ulong, so callers compare versions numerically
        /// instead of as strings.
        /// </summary>
        public virtual ulong GetFileVersion(string path) { throw new NotImplementedException(); }

        #endregion

        #region Short paths

        /// <summary>
        /// Works on an already opened key plus its path. The caller keeps ownership of the key and
        /// must still dispose of it.
        /// </summary>
        public virtual void FixShortPaths(INativeKey key, string keyPath, IShortPathExpander expander) { throw new NotImplementedException(); }

        /// <summary>
        /// Single-value variant of FixShortPaths for one named value under the open key.
        /// </summary>
        public virtual void FixShortPathComValue(INativeKey key, string keyPath, string valueName, IShortPathExpander expander) { throw new NotImplementedException(); }

        /// <summary>
        /// Pure string transform. The caller decides whether and where to write the result back.
        /// </summary>
        public virtual string FixShortPathValue(string path, IShortPathExpander expander) { throw new NotImplementedException(); }

        /// <summary>
        /// Multi-string variant. The key stays owned by the caller.
        /// </summary>
        public virtual void FixShortPathMultiString(INativeKey key, string valueName, IShortPathExpander expander) { throw new NotImplementedException(); }

        /// <summary>
        /// Returns the short path portion of a value string. Overrides should decide what comes
        /// back when no short path is present.
        /// </summary>
        public virtual string ExtractShortPathFromValue(string value) { throw new NotImplementedException(); }

        #endregion

        #region Native handles

        /// <summary>
        /// Opens an existing key relative to a root handle. The returned INativeKey belongs to the
        /// caller, who must close it.
        /// </summary>
        public virtual INativeKey OpenNativeKey(IntPtr key, string path, Win32Defs.RegSAM desiredAccess) { throw new NotImplementedException(); }

        /// <summary>
        /// Create-or-open counterpart of OpenNativeKey. Ownership of the returned key passes to the
        /// caller the same way.
        /// </summary>
        public virtual INativeKey CreateNativeKey(IntPtr key, string keyPath, Win32Defs.RegSAM desiredAccess) { throw new NotImplementedException(); }

        #endregion

        #region Clone values

        /// <summary>
        /// Clones values about and under
        /// </summary>
        /// <param name="sourceKey">source key</param>
        /// <param name="targetKey">target key</param>
        public virtual void CloneValues(string sourceKey, string targetKey) { throw new NotImplementedException(); }

        /// <summary>
        /// Clones the named value. Deletes existing value, if any.
        /// </summary>
        /// <param name="sourceKey">source key</param>
        /// <param name="targetKey">target key</param>
        /// <param name="valueName">the value name</param>
        public virtual void CloneValue(string sourceKey, string targetKey, string valueName) { throw new NotImplementedException(); }

        #endregion

        #region IPathLore

        /// <summary>
        /// Returns the shared path helper so path rules can be replaced in tests.
        /// </summary>
        public virtual IPathLore GetPathLore() { throw new NotImplementedException(); }

        #endregion

        #region Component GUIDs

        /// <summary>
        /// isAdapter picks between two lookups under the same parent prefix.
        /// </summary>
        public virtual ComponentIdToGuids ComponentIds(string parentPrefix, bool isAdapter) { throw new NotImplementedException(); }

        #endregion

        #region Clean device

        /// <summary>
        /// Cleans the devices
        /// </summary>
        /// <param name="loadedSystemHive">loaded system hive key path</param>
        /// <param name="enumFullPath">enum key paths to clean</param>
        /// <param name="deviceDbSuffix">device db suffix to reference corruption</param>
        /// <param name="serviceName">clean up service name</param>
        public virtual void CleanDevice(string loadedSystemHive,
                                string enumFullPath,
                                string deviceDbSuffix,
                                string serviceName)
        { throw new NotImplementedException(); }

        #endregion

        #region Enumeration

        /// <summary>
        /// Returns a HashSet, so duplicate service names collapse and membership checks take
        /// constant time.
        /// </summary>
        public virtual HashSet<string> ListCriticalServices(string loadedSystemHive) { throw new NotImplementedException(); }

        #endregion

        #region Operating systems and versions

        /// <summary>
        /// Returns the framework OperatingSystem type for the running machine. The hive-based
        /// methods below use OSVersion instead.
        /// </summary>
        public virtual OperatingSystem GetOsVersion() { throw new NotImplementedException(); }

        #endregion

        #region Boot record repair

        /// <summary>
        /// Fixes the BCD store
        /// </summary>
        /// <param name="futureControlSetPrefix">future control set prefix</param>
        /// <param name="futurePathTranslator">future path translator</param>
        /// <param name="reporter">the reporter</param>
        public virtual void FixBcdStore(string futureControlSetPrefix,
                                IPathTranslator futurePathTranslator,
                                IPreCommitReport reporter)
        { throw new NotImplementedException(); }

        /// <summary>
        /// Fixes the UEFI partition on Windows 8 or later
        /// </summary>
        /// <param name="pivotDrafter">the file system instance</param>
        /// <param name="reporter">the reporter</param>
        /// <param name="futureOsVersion">the future OS version</param>
        public virtual void FixBcdUefi(IPivotDrafter pivotDrafter,
                               IPreCommitReport reporter,
                               OSVersion futureOsVersion)
        { throw new NotImplementedException(); }

        /// <summary>
        /// Patches a BCD element
        /// </summary>
        /// <param name="key">the key path</param>
        /// <param name="oldSignature">the old disk signature</param>
        /// <param name="oldPartitionOffset">the old partition offset</param>
        /// <param name="newSignature">the new signature</param>
        /// <param name="newPartitionOffset">the new partition offset</param>
        public virtual void PatchBcdElement(INativeKey key, uint oldSignature, ulong oldPartitionOffset, uint newSignature, ulong newPartitionOffset) { throw new NotImplementedException(); }

        /// <summary>
        /// Gets the T bcd utils
        /// </summary>
        public virtual IBcdUtils GetBcdUtils() { throw new NotImplementedException(); }

        #endregion

        #region Loaded Hive

        /// <summary>
        /// The returned hive is built for a load subkey and a file. The caller owns its lifetime,
        /// including unloading.
        /// </summary>
        public virtual ILoadedHive CreateLoadedHive(string loadSubKey, string hivePath) { throw new NotImplementedException(); }

        /// <summary>
        /// Binds the fix to one drafter and one report for its whole life.
        /// </summary>
        public virtual IBootRecordFix CreateBootRecordFix(IPivotDrafter drafter, IPreCommitReport report) { throw new NotImplementedException(); }

        /// <summary>
        /// localOsVersion is passed in rather than read from the machine, so the caller controls
        /// which rules apply.
        /// </summary>
        public virtual void FixBootIni(string bootIniPath, string loadedMergedSystemHive, OSVersion localOsVersion) { throw new NotImplementedException(); }

        #endregion Loaded Hive

        #region IO

        /// <summary>
        /// The encoding is passed through explicitly, so overrides must not assume a default one.
        /// </summary>
        public virtual IStreamReader CreateStreamReader(string path, Encoding encoding) { throw new NotImplementedException(); }

        /// <summary>
        /// toAppend picks between appending to an existing file and starting it fresh.
        /// </summary>
        public virtual IStreamWriter CreateStreamWriter(string path, bool toAppend, Encoding encoding) { throw new NotImplementedException(); }

        /// <summary>
        /// Disk numbers here are uint, the same type GetDiskNumber returns, so the two calls chain
        /// without conversion.
        /// </summary>
        public virtual PartitionStyle GetDiskPartitionStyle(uint diskNumber) { throw new NotImplementedException(); }

        /// <summary>
        /// Maps a drive letter to its disk number, which GetDiskPartitionStyle then consumes.
        /// </summary>
        public virtual uint GetDiskNumber(char c) { throw new NotImplementedException(); }

        /// <summary>
        /// Seeks for a system partition
        /// </summary>
        /// <returns>a system partition path</returns>
        public virtual string SeekSystemPartitionPath() { throw new NotImplementedException(); }

        /// <summary>
        /// Resolves a symbolic link name to its target string.
        /// </summary>
        public virtual string QuerySymbolicLink(string symbolicLink) { throw new NotImplementedException(); }

        /// <summary>
        /// Returns the current volatile configuration. CreateVolatileConfiguration builds one under
        /// a chosen prefix instead.
        /// </summary>
        public virtual IVolatileConfiguration GetVolatileConfiguration() { throw new NotImplementedException(); }

        /// <summary>
        /// The prefix chooses where this configuration lives. Two calls with the same prefix refer
        /// to the same place.
        /// </summary>
        public virtual IVolatileConfiguration CreateVolatileConfiguration(string prefix) { throw new NotImplementedException(); }

        #endregion

        #region Clean failed instllation

        /// <summary>
        /// Operates on a key path supplied by the caller.
        /// </summary>
        public virtual void CleanFailedInstall(string keyPath) { throw new NotImplementedException(); }

        #endregion

        #region Hive utility

        /// <summary>
        /// True if the hive is the same machine and not a local update. 
        /// </summary>
        /// <param name="futureSoftwareHive">the software hive loaded. SOFTWARE only.</param>
        public virtual bool SameMachineIdentifier(string futureSoftwareHive) { throw new NotImplementedException(); }

        #endregion Hive utility

        #region Componently

        /// <param name="keyToMergeSuffix">key suffix to merge, e.g. Software\01\Classes</param>
        /// <param name="valueNameToMerge">value name to merge, e.g. AppID</param>
        /// <param name="originalKeyPrefix">orig key prefix</param>
        /// <param name="newBiKeyPrefix">new bi key prefix</param>
        /// <param name="changesetKeyPrefix">changeset key prefix</param>
        /// <param name="mergedKeyPrefix">merged key prefix</param>
        /// <param name="oldBiKeyPrefix">old bi key prefix</param>
        /// <param name="delimiters">semi-colon delimiters to be used</param>
        /// <param name="appendDelimiterAtEnd">should append delimiter at end</param>
        /// <param name="valueType">the value type</param>
        public virtual void MergeDelimiterSeperatedValue(
            string keyToMergeSuffix,
            string valueNameToMerge,
            string originalKeyPrefix,
            string newBiKeyPrefix,
            string changesetKeyPrefix,
            string mergedKeyPrefix,
            string oldBiKeyPrefix,
            string[] delimiters,
            bool appendDelimiterAtEnd,
            Win32Defs.RegValueType valueType) { throw new NotImplementedException(); }

        /// <param name="keyToMergeSuffix">key suffix to merge, e.g. Software\01\Classes</param>
        /// <param name="valueNameToMerge">value name to merge, e.g. AppID</param>
        /// <param name="currentKeyPrefix">the key prefix to mutate</param>
        /// <param name="newImageKeyPrefix">the new image key prefix</param>
        /// <param name="delimiters">list of delimiters</param>
        /// <param name="valueType">the value type</param>
        public virtual void SuperimposeDelimiterSeperatedValue(
            string keyToMergeSuffix,
            string valueNameToMerge,
            string currentKeyPrefix,
            string newImageKeyPrefix,
            string[] delimiters,
            Win32Defs.RegValueType valueType) { throw new NotImplementedException(); }

        /// <param name="keyToMergeSuffix">key suffix to merge, e.g. Software\01\Classes</param>
        /// <param name="valueNameToMerge">value name to merge, e.g. AppID</param>
        /// <param name="preKeyPrefix">key prefix for the key before</param>
        /// <param name="postKeyPrefix">key prefix for key after</param>
        /// <param name="delimiters">list of delimiters</param>
        /// <param name="valueType">the value type</param>
        public virtual void DeltaDelimiterSeperatedValue(
            string keyToMergeSuffix,
            string valueNameToMerge,
            string preKeyPrefix,
            string postKeyPrefix,
            string[] delimiters,
            Win32Defs.RegValueType valueType) { throw new NotImplementedException(); }
        #endregion

        #region Executable and self information

        /// <summary>
        /// Lets tests fake the executable location instead of reading the real process path.
        /// </summary>
        public virtual string MyExecutablePath() { throw new NotImplementedException(); }

        #endregion Executable and self information

        #region System Restore

        /// <summary>
        /// The description is the only input, so any naming of the restore point comes from the
        /// caller.
        /// </summary>
        public virtual void CreateRestorePoint(string description) { throw new NotImplementedException(); }
        #endregion System Restore

        #region OS version operation validation

        /// <summary>
        /// Stored per ImageIdentifier. GetOsVersionForOperationValidation reads back what was
        /// remembered for the same identifier.
        /// </summary>
        public virtual void RememberOsVersionForOperationValidation(ImageIdentifier identifier, OSVersion version) { throw new NotImplementedException(); }

        /// <summary>
        /// Read counterpart of RememberOsVersionForOperationValidation. Use the same identifier
        /// when reading as when writing.
        /// </summary>
        public virtual OSVersion GetOsVersionForOperationValidation(ImageIdentifier identifier) { throw new NotImplementedException(); }

        /// <summary>
        /// Family-level version read from a software hive prefix. Coarser than
        /// GetSpecificOsVersion.
        /// </summary>
        public virtual OSVersion GetOsFamilyVersion(string softwareHivePrefix) { throw new NotImplementedException(); }

        /// <summary>
        /// Needs both the software hive and a system hive prefix that already includes the control
        /// set.
        /// </summary>
        public virtual OSVersion GetSpecificOsVersion(string softwareHivePrefix, string systemHivePrefixWithControlSet) { throw new NotImplementedException(); }

        /// <summary>
        /// Overload with no hive arguments, for the running system.
        /// </summary>
        public virtual OSVersion GetSpecificOsVersion() { throw new NotImplementedException(); }

        /// <summary>
        /// Hive-based checks take the software hive prefix, the same way GetOsFamilyVersion does.
        /// </summary>
        public virtual bool IsWin8OrLaterHive(string softwareHivePrefix) { throw new NotImplementedException(); }

        /// <summary>
        /// Hive-based checks take the software hive prefix, the same way GetOsFamilyVersion does.
        /// </summary>
        public virtual bool IsXpHive(string softwareHivePrefix) { throw new NotImplementedException(); }

        /// <summary>
        /// Answers for the hive, not for the running process. Compare with SizeOfPointer.
        /// </summary>
        public virtual bool Is64BitHive(string softwareHivePrefix) { throw new NotImplementedException(); }
        #endregion OS version operation validation

        #region Device path

        /// <summary>
        /// Adds an entry to the device path in the mounted hive
        /// </summary>
        /// <param name="softwareKeyPath">the software hive key path</param>
        /// <param name="path">the path</param>
        public virtual void AddToDevicePath(string softwareKeyPath, string path) { throw new NotImplementedException(); }

        /// <summary>
        /// Removes an entry from the device path in the mounted hive
        /// </summary>
        /// <param name="softwareKeyPath">the software hive key path</param>
        /// <param name="path">the path to remove</param>
        public virtual void RemoveFromDevicePath(string softwareKeyPath, string path) { throw new NotImplementedException(); }

        #endregion Device path

        #region Registry merge

        /// <summary>
        /// Starts a sieve with no filters. Compare with CreateFilterSuffixHiveSieve.
        /// </summary>
        public virtual IHiveSieve CreateEmptyHiveSieve() { throw new NotImplementedException(); }

        /// <summary>
        /// Handle-based overload. fullPath travels alongside the keys because an open key does not
        /// carry its own path here.
        /// </summary>
        public virtual void MergeRegistry(INativeKey patch, INativeKey target, IHiveSieve hiveSieve, string fullPath) { throw new NotImplementedException(); }

        /// <summary>
        /// Path-based overload. The suffix is applied beneath both the patch and target paths.
        /// </summary>
        public virtual void MergeRegistry(string patch, string target, string suffix, IHiveSieve sieve) { throw new NotImplementedException(); }

        #endregion Registry merge

        #region Upgrade code map
        /// <summary>
        /// Creates an upgrade code map given a HKU\$keyname$_Classes key path
        /// </summary>
        /// <param name="softwareKeyPath">the path to HKU\$keyname$_Classes</param>
        ///<returns>a key upgrade code map object request</returns>
        public virtual IUpgradeCodeMap CreateUpgradeCodeMap(string softwareKeyPath) { throw new NotImplementedException(); }
        #endregion

        #region Logging

        /// <summary>
        /// The subfolder groups log output. name sets the name the file is logged under.
        /// </summary>
        public virtual void LogFile(string subfolder, string path, string name) { throw new NotImplementedException(); }

        /// <summary>
        /// Logs a whole folder. prefix distinguishes entries from different calls.
        /// </summary>
        public virtual void LogFolder(string subfolder, string path, string prefix) { throw new NotImplementedException(); }

        /// <summary>
        /// The generic V keeps the object's static type when it is logged.
        /// </summary>
        public virtual void LogObject<V>(string subfolder, V obj, string postfix) { throw new NotImplementedException(); }

        #endregion Logging

        #region Clean OEM infs

        /// <summary>
        /// Returns the INFs it acted on, so callers can pass them on to CleanOrphanDevices.
        /// </summary>
        public virtual IEnumerable<string> CleanOemInfs(CommitParameters commitParameters) { throw new NotImplementedException(); }

        #endregion Clean OEM infs

        #region Event logging

        /// <summary>
        /// Returns the shared event logger, replaceable in tests.
        /// </summary>
        public virtual IEventLogger GetEventLogger() { throw new NotImplementedException(); }

        #endregion Event logging

        #region WBEM Repository

        /// <summary>
        /// Takes a single file path.
        /// </summary>
        public virtual void CompileMofFile(string path) { throw new NotImplementedException(); }

        /// <summary>
        /// Meant to be paired with ResumeWbemRepository. A caller that pauses should resume on
        /// every path, including failures.
        /// </summary>
        public virtual void PauseWbemRepository()
        {
            // Left as the base, an exception here means no pause took place. A matching resume is
            // then not needed.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Counterpart of PauseWbemRepository.
        /// </summary>
        public virtual void ResumeWbemRepository()
        {
            // The base throws, so a resume in a finally block would also throw when the world does
            // not provide it.
            throw new NotImplementedException();
        }

        #endregion

        #region Macro Expansion

        /// <summary>
        /// Each call can yield a separate expander.
        /// </summary>
        public virtual IMacroExpander CreateMacroExpander() { throw new NotImplementedException(); }

        /// <summary>
        /// Routed through the world so tests can control expansion without touching real
        /// environment variables.
        /// </summary>
        public virtual string ExpandEnvironmentVariables(string str) { throw new NotImplementedException(); }

        #endregion

        #region Bee Keeper

        /// <summary>
        /// Factory hook with no arguments.
        /// </summary>
        public virtual IBeeKeeper CreateBeeKeeper() { throw new NotImplementedException(); }

        #endregion

        #region Logs cleanup

        /// <summary>
        /// Works through the pivot drafter rather than deleting directly.
        /// </summary>
        public virtual void CleanHiveLogs(string path, IPivotDrafter pivotDrafter) { throw new NotImplementedException(); }

        #endregion

        #region Root enumerator

        /// <summary>
        /// Cleans the offline root enumerator
        /// </summary>
        /// <param name="operation">commit operation</param>
        /// <param name="loadedMergedSystemHive">loaded system hive</param>
        /// <param name="loadedMergedSoftwareHive">loaded software hive with classes</param>
        public virtual void CleanRootDevices(CommitOperation operation,
                                    string loadedMergedSystemHive,
                                    string loadedMergedSoftwareHive)
        { throw new NotImplementedException(); }

        #endregion

        #region Acpi enumerator

        /// <summary>
        /// Cleans the offline ACPI enumerator
        /// </summary>
        /// <param name="operation">commit operation</param>
        /// <param name="loadedMergedSystemHive">loaded system hive</param>
        /// <param name="loadedMergedSoftwareHive">loaded software hive with classes</param>
        public virtual void CleanAcpiDevices(CommitOperation operation,
                                    string loadedMergedSystemHive,
                                    string loadedMergedSoftwareHive)
        { throw new NotImplementedException(); }

        #endregion

        #region Shell utilities
        /// <summary>
        /// Retrieves a special folder
        /// </summary>
        /// <param name="nFolder">the special folder CSIDL_</param>
        /// <returns>the special folder path for default user</returns>
        public virtual string GetSpecialFolderAsDefaultUser(int nFolder) { throw new NotImplementedException(); }
        #endregion 
        #region Volume manager
        /// <summary>
        /// Queries the volume manager and does the mapping
        /// </summary>
        /// <param name="oldSystemHivePrefix">the old system hive prefix</param>
        /// <param name="newSystemHivePrefix">the new system hive prefix</param>
        /// <param name="oldVolumeGuid">the old volume guid</param>
        /// <returns>the new volume GUID</returns>
        public virtual string TranslateVolumeName(string oldSystemHivePrefix, string newSystemHivePrefix, string oldVolumeGuid) 
        { throw new NotImplementedException(); }
        #endregion
        #region Solder spp service
        /// <summary>
        /// Solders the software protection platform service (when migrating to higher Windows version)
        /// </summary>
        /// <param name="loadedSoftwareHive">the loaded software hive</param>
        /// <param name="loadedSystemHiveControlSet">the loaded system hive control set</param>
        public virtual void SolderSPP(string loadedSoftwareHive, string loadedSystemHiveControlSet) 
        { throw new NotImplementedException(); }
        #endregion Solder spp service
        #region volumes

        /// <summary>
        /// Merges volumes from the local image to the merged hive
        /// </summary>
        /// <param name="loadedMergedSystemHive">resides in LOCAL; new drive letters come from this</param>
        public virtual void MergeVolumesFromLocal(string loadedMergedSystemHive) 
        { throw new NotImplementedException(); }

        #endregion 

        #region Filtering Hive Sieve

        /// <summary>
        /// Creates a filter sieve hive object which filters out given suffix
        /// </summary>
        /// <param name="suffix">the suffix to filter</param>
        /// <returns>a hive sieve corresponding to the suffix</returns>
        public virtual IHiveSieve CreateFilterSuffixHiveSieve(string suffix) { throw new NotImplementedException(); }

        #endregion Filtering Sieve

        #region String lists

        /// <summary>
        /// Three-way style merge over four lists: original, old and new base images, and the
        /// changeset. Every override must take all four in this order, since all are the same
        /// string[] type and a swap would not fail to compile.
        /// </summary>
        public virtual string[] MergeStringList(string[] originalList, string[] oldBiList, string[] newBiList, string[] changeSetList) { throw new NotImplementedException(); }

        /// <summary>
        /// Returns the pointer size of the running process, for example 8 on a 64-bit process and 4
        /// on 32-bit. It says nothing about a hive. Is64BitHive answers that.
        /// </summary>
        public virtual int SizeOfPointer() { throw new NotImplementedException(); }

        #endregion

        #region Disk glancer

        /// <summary>
        /// The glancer reports through the supplied token.
        /// </summary>
        public virtual IDiskGlancer CreateDiskGlancer(IProgressToken progressToken) { throw new NotImplementedException(); }

        #endregion Disk glancer

        #region ProgressToken

        /// <summary>
        /// The token is manual: the caller drives its progress itself.
        /// </summary>
        public virtual IProgressToken CreateManualProgressToken() { throw new NotImplementedException(); }

        #endregion

        #region DriverStoreLib

        /// <summary>
        /// Takes an explicit library path. Load it before calling CreateOfflineDriverDrafter.
        /// </summary>
        public virtual void LoadDriverStoreLib(string libraryPath) { throw new NotImplementedException(); }

        /// <summary>
        /// Binds the drafter to one volume root and one set of commit parameters.
        /// </summary>
        public virtual IOfflineDriverDrafter CreateOfflineDriverDrafter(string volumeRootPath,
                                                                 CommitParameters commitParameters) { throw new NotImplementedException(); }

        #endregion

        #region Container

        /// <summary>
        /// Returns the shared container.
        /// </summary>
        public virtual IContainer GetContainer() { throw new NotImplementedException(); }

        #endregion

        #region Root device cleaning

        /// <summary>
        /// Cleans all the buses.
        /// 
        /// Infers a <see cref="CommitOperation"/> from the <v>commitParameters</v> object
        /// </summary>
        /// <param name="commitParameters">commit parameters</param>
        /// <param name="cleanPredicate">the predicate deciding whether a GUID should be deleted</param>
        /// <param name="deleteOemInfs">should delete OEM Infs</param>
        /// <param name="pivotDrafter">the pivot drafter (offline) to use to bind between temp keys and non-disposable keys</param>
        public virtual void CleanAllBuses(CommitParameters commitParameters,
                                    CleanPredicate cleanPredicate,
                                    bool deleteOemInfs,
                                    IPivotDrafter pivotDrafter)
        { throw new NotImplementedException(); }

        /// <summary>
        /// Returns true if we are dealing with the root device specified by the instance path.
        /// 
        /// i.e. ROOT\RDPUSB\0000 will cause this method to return true
        /// </summary>
        /// <param name="instancePath">the instance path</param>
        public virtual bool IsRootDevice(string instancePath) { throw new NotImplementedException(); }

        /// <summary>
        /// Returns true when we are dealing with the root devices but want to skip them.
        /// </summary>
        /// <param name="instancePath">instance path</param>
        public virtual bool ShouldSkipRootDevice(string instancePath) { throw new NotImplementedException(); }

        /// <summary>
        /// Cleans infs which has no associated devices
        /// </summary>
        /// <param name="infNames">the infs to be considered</param>
        /// <param name="commitParameters">commit parameters</param>
        public virtual void CleanOrphanDevices(IEnumerable<string> infNames, CommitParameters commitParameters) { throw new NotImplementedException(); }

        #endregion

        #region Driver store molder

        /// <summary>
        /// Creates a driver store molder
        /// </summary>
        /// <param name="oldMachineManifest">old machine manifest</param>
        /// <param name="newMachineManifest">new machine manifest</param>
        /// <param name="unfilteredDeletionManifest">unfiltered deletion manifest</param>
        /// <param name="baseImageIngredients">base image ingredients</param>
        /// <returns>a mold maker</returns>
        public virtual IDriverStoreMolder CreateDriverStoreMolder(IManifest oldMachineManifest, IManifest newMachineManifest, IManifest unfilteredDeletionManifest, IBaseImageIngredients baseImageIngredients) { throw new NotImplementedException(); }

        #endregion Driver store molder

        #region IQuitEvent

        /// <summary>
        /// Returns the shared quit event that long-running calls can check.
        /// </summary>
        public virtual IQuitEvent GetQuitEvent() { throw new NotImplementedException(); }

        #endregion

        #region Local critical controller injection

        /// <summary>
        /// Injects a local critical controller.
        /// 
        /// If the local controller is the same as the future controller, will be a no-op
        /// </summary>
        /// <param name="ids">ids of the controllers</param>
        /// <param name="loadedMergedSystemHive">the loaded merged system hive</param>
        /// <param name="loadedMergedSoftwareHive">the loaded software hive</param>
        /// <param name="pivotDrafter">the pivot drafter</param>
        /// <returns>true if controller was injected, false otherwise. Still returns true if same controller is used in merged hives.</returns>
        public virtual bool InjectLocalCriticalController(string[] ids, string loadedMergedSystemHive, string loadedMergedSoftwareHive, IPivotDrafter pivotDrafter) { throw new NotImplementedException(); }

        #endregion

        #region Fusion API

        /// <summary>
        /// Factory hook.
        /// </summary>
        public virtual IFusionApi CreateFusionApi() { throw new NotImplementedException(); }
        #endregion Fusion API

        #region Marshal

        /// <summary>
        /// Routed through the world so tests can produce predictable GUIDs.
        /// </summary>
        public virtual Guid CreateGuid() { throw new NotImplementedException(); }

        /// <summary>
        /// Memory from this call must be released with FreeHGlobal.
        /// </summary>
        public virtual IntPtr AllocHGlobal(int size) { throw new NotImplementedException(); }

        /// <summary>
        /// The string's unmanaged copy must likewise be released with FreeHGlobal.
        /// </summary>
        public virtual IntPtr StringToHGlobalUni(string s) { throw new NotImplementedException(); }

        /// <summary>
        /// Releases memory from AllocHGlobal or StringToHGlobalUni. Keep the whole set on the same
        /// world, so a test double does not free what Real allocated.
        /// </summary>
        public virtual void FreeHGlobal(IntPtr ptr) { throw new NotImplementedException(); }

        #endregion Marshal

        #region Short path expander

        /// <summary>
        /// The expander is bound to one manifest.
        /// </summary>
        public virtual IShortPathExpander CreateShortPathExpander(IStreamingManifest manifest) { throw new NotImplementedException(); }

        /// <summary>
        /// Returns a List, so callers may modify the result.
        /// </summary>
        public virtual List<FusionAssemblyInfo> EnumerateGacAssemblies() { throw new NotImplementedException(); }
        #endregion Short path expander

        #region MS Help 2

        /// <summary>
        /// Returns a bool result for the given path.
        /// </summary>
        public virtual bool EnumerateMsHelp(string path) { throw new NotImplementedException(); }

        /// <summary>
        /// Takes a path only.
        /// </summary>
        public virtual void RegisterMsHelp(string path) { throw new NotImplementedException(); }
        #endregion MS Help 2

        #region Process

        /// <summary>
        /// The bool return and exitCode are separate. C# requires exitCode to be assigned on every
        /// normal return, even when the process is not run to completion, so callers must check the
        /// bool before trusting it.
        /// </summary>
        public virtual bool ExecuteTillQuit(ProcessStartInfo startInfo, TimeSpan timeout, out int exitCode) { throw new NotImplementedException(); }

        /// <summary>
        /// Shell-executed variant. Same out-parameter rule for exitCode as ExecuteTillQuit.
        /// </summary>
        public virtual bool ShellExecuteTillQuit(string path, string args, TimeSpan timeout, out int exitCode) { throw new NotImplementedException(); }

        /// <summary>
        /// pollAction runs every pollInterval while waiting, bounded by timeout. Keep pollInterval
        /// below timeout or the action may never run.
        /// </summary>
        public virtual bool ShellExecuteTillQuitWithPoll(string path, string args, TimeSpan timeout, Action pollAction,
                                                  TimeSpan pollInterval, out int exitCode) { throw new NotImplementedException(); }

        /// <summary>
        /// Returns a bool result for a command and path.
        /// </summary>
        public virtual bool ExecMsHelpUtil(string command, string path) { throw new NotImplementedException(); }

        #endregion Process

        #region Temp file name

        /// <summary>
        /// Returns a plain name. Cleaning up the file is the caller's job, unlike
        /// GetDisposableTempFileName.
        /// </summary>
        public virtual string GetTempFileName() { throw new NotImplementedException(); }

        /// <summary>
        /// The returned wrapper ties the temp file to a disposable object, so a using block scopes
        /// its lifetime.
        /// </summary>
        public virtual ITempFileWrapper GetDisposableTempFileName() { throw new NotImplementedException(); }

        #endregion

        #region Throttler

        /// <summary>
        /// Returns the shared throttler.
        /// </summary>
        public virtual IThrottler GetThrottler() { throw new NotImplementedException(); }

        #endregion Throttler

        #region Clone subtree

        /// <summary>
        /// Clones a given key subtree over another
        /// </summary>
        /// <param name="sourceKeyPath">source key path</param>
        /// <param name="targetKeyPath">target key path</param>
        public virtual void CloneSubtree(string sourceKeyPath, string targetKeyPath) { throw new NotImplementedException(); }

        #endregion Clone subtree

        #region WMI

        /// <summary>
        /// fields and whereClause are passed as given, so their query syntax is fixed by the
        /// overriding world.
        /// </summary>
        public virtual List<SingleCharacteristic> GetWMIProperty(ManagementScope scope, string property, string[] fields, string whereClause) { throw new NotImplementedException(); }

        /// <summary>
        /// Returns the scope that GetWMIProperty takes, letting a test supply both.
        /// </summary>
        public virtual ManagementScope CreateManagementScope() { throw new NotImplementedException(); }

        /// <summary>
        /// Scope is given here as a string, unlike the ManagementScope passed to GetWMIProperty.
        /// </summary>
        public virtual IManagementClass CreateManagementClass(string scope, string path) { throw new NotImplementedException(); }

        #endregion

        #region Add remove program

        /// <summary>
        /// Reads programs from one mounted hive prefix.
        /// </summary>
        public virtual AddRemoveProgram[] MineAddRemoveProgram(string hivePrefix) { throw new NotImplementedException(); }

        /// <summary>
        /// Takes several program sets and returns one array. How overlapping entries are resolved
        /// belongs to the overriding world.
        /// </summary>
        public virtual AddRemoveProgram[] SuperimposeAddRemovePrograms(IEnumerable<IEnumerable<AddRemoveProgram>> programs) { throw new NotImplementedException(); }

        /// <summary>
        /// Finds programs whose DisplayName, InstallLocation and UninstallString
        /// are same but the ProductId is not the same.
        /// </summary>
        /// <param name="desired">the desired programs</param>
        /// <param name="actual">the actual programs</param>
        /// <returns>programs whose DisplayName, InstallLocation and UninstallString are the same but the ProductId is not</returns>
        public virtual IEnumerable<AddRemoveProgram> FindSameButNotEqualPrograms(IEnumerable<AddRemoveProgram> desired, IEnumerable<AddRemoveProgram> actual) { throw new NotImplementedException(); }

        /// <summary>
        /// Removes one program from the hive named by the prefix.
        /// </summary>
        public virtual void RemoveProgram(string hivePrefix, AddRemoveProgram program) { throw new NotImplementedException(); }

        /// <summary>
        /// Builds an <see cref="IAddRemoveProgramCleanup"/> instance.
        /// </summary>
        /// <param name="hivePrefix">a mounted hive prefix containing Add/Remove programs</param>
        public virtual IAddRemoveProgramCleanup CreateAddRemoveProgramCleanup(string hivePrefix) { throw new NotImplementedException(); }


        #endregion

        #region Assembly and code signing management

        /// <summary>
        /// Returns a string, unlike the bool from VerifyTrustByEmbeddedSignature.
        /// </summary>
        public virtual string VerifyTrustByCatalog(string filePath) { throw new NotImplementedException(); }

        /// <summary>
        /// Checks only the file's embedded signature, as a yes or no.
        /// </summary>
        public virtual bool VerifyTrustByEmbeddedSignature(string filePath) { throw new NotImplementedException(); }

        #endregion Assembly and code signing management

        #region Win32 Unmanaged Wrappers

        /// <summary>
        /// Returns the shared file system wrapper.
        /// </summary>
        public virtual IWin32FileSystem GetWin32FileSystem() { throw new NotImplementedException(); }

        /// <summary>
        /// Returns the shared registry wrapper.
        /// </summary>
        public virtual IWin32Registry GetWin32Registry() { throw new NotImplementedException(); }

        #endregion Win32 Unmanaged Wrappers

        #region Add driver library

        /// <summary>
        /// isXp is supplied by the caller, typically from IsXpHive, and is not detected here.
        /// </summary>
        public virtual void AddDriverLibraryToDevicePath(string softwareKeyPrefix, IStreamingManifest newLocalManifest, bool isXp) { throw new NotImplementedException(); }

        #endregion

        #region  User state migration tool

        /// <summary>
        /// Progress is recorded in the supplied report.
        /// </summary>
        public virtual void MigrateUserState(string cvdProfilesPath, IStartupReport report) { throw new NotImplementedException(); }
        #endregion User state migration tool

        #region Miscellaneous

        /// <summary>
        /// Takes no arguments, so it acts on the running machine.
        /// </summary>
        public virtual void CleanLiveMachine() { throw new NotImplementedException(); }

        /// <summary>
        /// Both flags are out parameters and must be assigned by any override. shouldRetry is only
        /// meaningful when isSuccessful is false.
        /// </summary>
        public virtual void RejoinDomain(out bool isSuccessful, out bool shouldRetry) { throw new NotImplementedException(); }

        /// <summary>
        /// Factory hook.
        /// </summary>
        public virtual IScrambler CreateScrambler() { throw new NotImplementedException(); }
        #endregion Miscellaneous

        #region Registry value Archive

        /// <summary>
        /// Pairs with RestoreRegistryValue below, which takes the same key and value name.
        /// </summary>
        public virtual void BackupRegistryValue(INativeKey key, string valueName) { throw new NotImplementedException(); }

        /// <summary>
        /// Overload of the IntPtr-based RestoreRegistryValue above. Overload resolution picks this
        /// one when an INativeKey is passed.
        /// </summary>
        public virtual void RestoreRegistryValue(INativeKey key, string valueName) { throw new NotImplementedException(); }

        #endregion Registry value archive

        #region Uninstall community

        /// <summary>
        /// Maps one string to another.
        /// </summary>
        public virtual string TransformProductIdToUninstallId(string productId) { throw new NotImplementedException(); }

        #endregion Uninstall community

        #region Mirage

        /// <summary>
        /// Acts through the commit parameters.
        /// </summary>
        public virtual void FixMirageInstallDb(CommitParameters commitParameters) { throw new NotImplementedException(); }

        /// <summary>
        /// Acts through the commit parameters.
        /// </summary>
        public virtual void PickleMirageNatives(CommitParameters commitParameters) { throw new NotImplementedException(); }
        #endregion Mirage

        #region Future system

        /// <summary>
        /// Returns the shared future-system view.
        /// </summary>
        public virtual IFutureSystem GetFutureSystem() { throw new NotImplementedException(); }

        /// <summary>
        /// Takes a component key.
        /// </summary>
        public virtual void FixMirageComponentLocation(string componentKey) { throw new NotImplementedException(); }

        /// <summary>
        /// The validator is bound to one manifest catalog.
        /// </summary>
        public virtual IUsbBusValidator CreateUsbBusValidator(IManifestCatalog catalog) { throw new NotImplementedException(); }

        /// <summary>
        /// Answers for the running machine.
        /// </summary>
        public virtual bool InDomain() { throw new NotImplementedException();
        }

        /// <summary>
        /// Answers for the running machine.
        /// </summary>
        public virtual bool TrustedChannel() { throw new NotImplementedException();
        }
        #endregion Future system

        #region Rally directory

        /// <summary>
        /// Akin to robocopy
        /// </summary>
        /// <param name="rallyDirPrefix">rally directory path, containing the original tree from {@arg sourcePath}</param>
        /// <param name="sourcePath">source path, usually maps to the system drive</param>
        /// <param name="sourceManifest">source manifest</param>
        /// <param name="pathTranslator">path translator instance, to map into the future volume</param>
        /// <param name="hardLinkBouncer">the hard link bouncer</param>
        /// <param name="alwaysRally">if true, will only look at the source manifest to determine what to copy. The manifest check is not an accurate one. </param>
        public virtual string RallyCompleteDirectory(string rallyDirPrefix, string sourcePath, IManifest sourceManifest, IPathTranslator pathTranslator, IHardLinkBouncer hardLinkBouncer, bool alwaysRally) { throw new NotImplementedException(); }

        /// <summary>
        /// akin to robocopy /copyall /is. Performs a single file copy.
        /// </summary>
        /// <param name="rallyDir">the rally directory</param>
        /// <param name="sourcePath">source path on disk</param>
        /// <param name="pathTranslator">a path translator for the future system volume</param>
        /// <remarks>will not translate the file name</remarks>
        public virtual void RallyFile(string rallyDir, string sourcePath, IPathTranslator pathTranslator, IHardLinkBouncer hardLinkBouncer) { throw new NotImplementedException(); }

        #endregion Rally directory

        #region streaming

        /// <summary>
        /// Gets a manifest node stream, based on manifest
        /// </summary>
        /// <param name="manifest">manifest</param>
        /// <param name="path">path</param>
        /// <returns>a node</returns>
        public virtual ManifestNode GetNodeFromManifest(IStreamingManifest manifest, string path) { throw new NotImplementedException(); }

        /// <summary>
        /// The share mode is passed through, so other handles on the same file are governed by the
        /// caller's choice.
        /// </summary>
        public virtual IBinaryStreamReader CreateBinaryStreamReader(string path, Win32Defs.FILE_SHARE share) { throw new NotImplementedException(); }

        #endregion

        #region licensing SPP

        /// <summary>
        /// Returns one status entry per license.
        /// </summary>
        public virtual OfficeLicenseStatus[] GetOfficeLicenseStatus() { throw new NotImplementedException(); }

        /// <summary>
        /// Parses the token.dat and returns the installed licenses
        /// </summary>
        /// <param name="path">path to the token.dat</param>
        /// <returns>the installed licenses</returns>
        public virtual string[] ParseTokensDatLicenses(string path) { throw new NotImplementedException(); }

        /// <summary>
        /// Install the license content before the product key.
        /// </summary>
        public virtual void InstallSppLicense(string licenseContent) { throw new NotImplementedException(); }

        /// <summary>
        /// OSPP counterpart of InstallSppLicense.
        /// </summary>
        public virtual void InstallOsppLicense(string licenseContent) { throw new NotImplementedException(); }


        /// <summary>
        /// Installs the SPP product key and licenses.
        /// </summary>
        /// <param name="productKey">the product key</param>
        public virtual void InstallSppProductKey(string productKey) { throw new NotImplementedException(); }

        /// <summary>
        /// Installs the OSPP product key and licenses.
        /// </summary>
        /// <param name="productKey">the product key</param>
        public virtual void InstallOsppProductKey(string productKey) { throw new NotImplementedException(); }

        /// <summary>
        /// Installs and activates product keys for Office 14+
        /// </summary>
        /// <param name="productKeys">an IEnumerable of Office 14 SPP product keys</param>
        public virtual void ActivateOfficeProductKeysInSpp(IEnumerable<string> productKeys) { throw new NotImplementedException(); }

        /// <summary>
        /// Installs and activates product keys for Office 14- (through OSPPSVC.EXE)
        /// </summary>
        /// <param name="productKeys">an IEnumerable of Office 14 OSPP product keys</param>
        public virtual void ActivateOfficeProductKeysInOspp(IEnumerable<string> productKeys) { throw new NotImplementedException(); }

        /// <summary>
        /// Exports the SPP migration blob
        /// </summary>
        /// <param name="filePath">the blob file to be created</param>
        public virtual void ExportSppMigrationBlob(string filePath) { throw new NotImplementedException(); }

        /// <summary>
        /// Imports the blob
        /// </summary>
        public virtual void ImportSppMigrationBlob(string filePath) { throw new NotImplementedException(); }

        #endregion licensing SPP

        #region device controller and service

        /// <summary>
        /// Takes the service name.
        /// </summary>
        public virtual void StartService(string service) { throw new NotImplementedException(); }

        /// <summary>
        /// Counterpart of StartService.
        /// </summary>
        public virtual void StopService(string serviceName) { throw new NotImplementedException(); }

        #endregion

        #region rallying from manifest

        /// <summary>
        /// Creates a perfect copy of a source directory based on a manifest.
        /// </summary>
        /// <param name="path">destination path</param>
        /// <param name="manifest">manifest for the source folder</param>
        /// <param name="bouncer">the hard link bouncer</param>
        /// <param name="steward">pivot hard link steward to use to resolve inconsistent hard links</param>
        /// <param name="pivotDrafter">pivot drafter</param>
        /// <param name="pathTranslator">path translator</param>
        public virtual void PlaceDirectoryFromManifest(string path, IStreamingManifest manifest, IHardLinkBouncer bouncer, IHardLinkSteward steward, IPivotDrafter pivotDrafter, IPathTranslator pathTranslator) { throw new NotImplementedException(); }

        #endregion rallying from manifest

        #region Appearance

        /// <summary>
        /// Remembers the ids from a hive, for use by the purge and copy methods that follow.
        /// </summary>
        public virtual void RememberOfficeAppIds(string hive) { throw new NotImplementedException(); }

        /// <summary>
        /// Acts on the named hive.
        /// </summary>
        public virtual void PurgeBadOfficeAppIds(string hive) { throw new NotImplementedException(); }

        /// <summary>
        /// Direction is from sourceHive to targetHive. Swapping the arguments reverses the copy.
        /// </summary>
        public virtual void CopyOfficeAppIds(string sourceHive, string targetHive) { throw new NotImplementedException(); }
        #endregion

        #region Assembly cache

        /// <summary>
        /// Factory for the side-by-side assembly cache.
        /// </summary>
        public virtual IAssemblyCache CreateWinSxsAssemblyCache() { throw new NotImplementedException(); }
        #endregion Assembly cache

        #region Offstage

        /// <summary>
        /// realPath is the live location and offstageAreaPath is where its metadata is kept.
        /// </summary>
        public virtual void PreserveOffstageMeta(string realPath, string offstageAreaPath) { throw new NotImplementedException(); }
        #endregion Offstage

        #region AddRemovePrograms

        /// <summary>
        /// Filters the given programs by upgrade code.
        /// </summary>
        public virtual IEnumerable<AddRemoveProgram> ProductWithSameUpgradeCode(IEnumerable<AddRemoveProgram> programs) { throw new NotImplementedException(); }
        #endregion AddRemovePrograms

        #region User profiles

        /// <summary>
        /// Writes the profiles to the file at path.
        /// </summary>
        public virtual void WriteLocalUserMap(UserProfile[] profiles, string path)
        {
            // The base throws before anything is written.
            throw new NotImplementedException();
        }

        #endregion

        #region Client software

        /// <summary>
        /// Checks the given path.
        /// </summary>
        public virtual bool IsOutlook2007AppLauncher(string path) { throw new NotImplementedException(); }

        /// <summary>
        /// Checks the given path.
        /// </summary>
        public virtual bool IsOutlook2010AppLauncher(string path) { throw new NotImplementedException(); }

        /// <summary>
        /// Resolves the shortcut at path to its target.
        /// </summary>
        public virtual string GetShortcutTargetPath(string path) { throw new NotImplementedException(); }

        #endregion Client software

        #region Environment variable

        /// <summary>
        /// Routed through the world so tests do not change real process environment variables.
        /// </summary>
        public virtual void SetEnvironmentVariable(string variable, string value) { throw new NotImplementedException(); }

        #endregion Environment variable

        #region Array wrenching

        /// <summary>
        /// Argument order matters: the result is based on newArray with oldArray taken away, so
        /// swapping them gives a different answer.
        /// </summary>
        public virtual K[] SubtractArrays<K>(K[] newArray, K[] oldArray) { throw new NotImplementedException(); }

        #endregion

        #region File Opening Semantics
        /// <summary>
        /// Returns the opener that XmlDeserializeObject and the signature methods accept.
        /// </summary>
        public virtual IFileOpener GetSimpleFileOpener() { throw new NotImplementedException(); }

        #endregion

        #region Signature Calculation

        /// <summary>
        /// Returns both the data signature and the size in one pass.
        /// </summary>
        public virtual FileDataInfo CalculateDataSignatureAndSize(IFileOpener opener, string filename) { throw new NotImplementedException(); }

        /// <summary>
        /// Per its name, this computes the signature fresh rather than reusing a stored one.
        /// </summary>
        public virtual Signature CalculateSignatureNoCache(IFileOpener opener, string filename) { throw new NotImplementedException(); }
        #endregion

        #region Agent

        /// <summary>
        /// Returns the shared agent.
        /// </summary>
        public virtual IAgent GetAgent() { throw new NotImplementedException(); }
        #endregion

        #region progress percent

        /// <summary>
        /// Returns a percentage as an int.
        /// </summary>
        public virtual int CalculateUsmtProgressPercent() { throw new NotImplementedException(); }

        #endregion

        #region Random

        /// <summary>
        /// Routed through the world so tests can make random values repeatable.
        /// </summary>
        public virtual int Random() { throw new NotImplementedException(); }

        #endregion

        #region Logon wallpaper generation

        /// <summary>
        /// text is rendered for the given OS version into wallpaperDir.
        /// </summary>
        public virtual void GenerateLogonWallpapers(string wallpaperDir, OSVersion osVersion, string text) { throw new NotImplementedException(); }
        #endregion

        #region system disk

        /// <summary>
        /// Returns the system volume as a string.
        /// </summary>
        public virtual string GetSystemVolume() 
        {
            // The base throws.
            throw new NotImplementedException();
        }

        /// <summary>
        /// signature and partitionOffset must be assigned on every normal return. The bool tells
        /// callers whether they are meaningful, and the pair has the same types PatchBcdElement
        /// takes.
        /// </summary>
        public virtual bool GatherSystemDiskSignature(string prefix, out uint signature, out ulong partitionOffset)
        {
            // The base throws, so out values are never observed from it.
            throw new NotImplementedException();
        }
        #endregion

        #region Nukifier

        /// <summary>
        /// Takes a path.
        /// </summary>
        public virtual void NukePath(string path) { throw new NotImplementedException(); }

        /// <summary>
        /// Overload of the path-based NukeRegistryKey. The key stays owned by the caller.
        /// </summary>
        public virtual void NukeRegistryKey(INativeKey key, string subKey) { throw new NotImplementedException(); }

        #endregion

        #region System temp path

        /// <summary>
        /// Separate from GetTempFileName, which returns a file name rather than a directory.
        /// </summary>
        public virtual string GetSystemTempPath() { throw new NotImplementedException(); }

        #endregion Sytem temp path

        #region Process

        /// <summary>
        /// Gets the processes by friendly name
        /// </summary>
        /// <param name="friendlyName">the process friendly name, like "winlogon". No argument, no extensions.</param>
        /// <returns>an array of processes</returns>
        public virtual IProcess[] GetProcessesByName(string friendlyName) { throw new NotImplementedException(); }

        #endregion

        #region Classes

        /// <summary>
        /// Same signature as OpenNativeKey but meant for class keys. The returned key belongs to
        /// the caller.
        /// </summary>
        public virtual INativeKey OpenNativeKeyForClasses(IntPtr key, string path, Win32Defs.RegSAM desiredAccess) { throw new NotImplementedException(); }

        #endregion

        #region Devices

        /// <summary>
        /// Only devices whose hardware id is in allowedHardwareIds are listed.
        /// </summary>
        public virtual List<DeviceProperties> ListEnumRootDeviceProperties(string patchKeyPrefix, IEnumerable<string> allowedHardwareIds) { throw new NotImplementedException(); }

        /// <summary>
        /// Installs from the INF path for one hardware id.
        /// </summary>
        public virtual void InstallVirtualDevice(string infPath, string hardwareId) { throw new NotImplementedException(); }

        /// <summary>
        /// Factory for the setup API wrapper.
        /// </summary>
        public virtual ISetupApi CreateSetupApi() { throw new NotImplementedException(); }

        /// <summary>
        /// True if the device tree contains a service
        /// </summary>
        /// <param name="serviceName">the service name</param>
        /// <returns>true if the device tree contains a service, false otherwise</returns>
        public virtual bool DeviceInstalled(string serviceName) { throw new NotImplementedException(); }
        #endregion

        #region users

        /// <summary>
        /// Creates a local normal user.
        /// </summary>
        /// <param name="username">the username</param>
        public virtual void CreateLocalNormalUser(string username) { throw new NotImplementedException(); }

        /// <summary>
        /// Deletes a user profile from the system, erasing his profile path.
        /// </summary>
        /// <param name="username">the username</param>
        public virtual void DeleteLocalUser(string username) { throw new NotImplementedException(); }
        #endregion
        #region SID Stuff

        /// <summary>
        /// Routed through the world so tests can supply a fixed SID.
        /// </summary>
        public virtual SecurityIdentifier GetMachineSid() { throw new NotImplementedException(); }

        #endregion

        #region new inbox driver subkeys

        /// <summary>
        /// Given a source key path, scans the key for subkeys whose 
        /// hardware ID matches an hardware ID, like this:
        /// HKLM\SYSTEM\DriverDatabase\DriverInfFiles\*\Configurations
        /// 
        /// Such keys with match will be cloned into the destination key
        /// </summary>
        /// <param name="srcKey">source key path</param>
        /// <param name="dstKey">destination key path</param>
        public virtual void CloneNewInboxDriverSubkeys(string srcKey, string dstKey) { throw new NotImplementedException(); }

        #endregion

        #region hive

        /// <summary>
        /// Callbacks receive the path together with each key or value. Keys passed to onKeyVisited
        /// are provided by the visitor, so a callback should not hold them past its return.
        /// </summary>
        public virtual void VisitKey(string keyPath, 
            Action<string, INativeKey> onKeyVisited, 
            Action<string, NativeRegistryValue> onValueVisited) { throw new NotImplementedException(); }
        #endregion

        #region Win8 criticality

        /// <summary>
        /// Takes the root path of the loaded merged system hive.
        /// </summary>
        public virtual HashSet<string> GetWin8CriticalServices(string loadedMergedSystemHiveRootPath) { throw new NotImplementedException(); }
        #endregion

        #region WinRE

        /// <summary>
        /// Paired with UninstallWinRe.
        /// </summary>
        public virtual void InstallWinRe()
        {
            // The base throws.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Counterpart of InstallWinRe.
        /// </summary>
        public virtual void UninstallWinRe()
        {
            // The base throws.
            throw new NotImplementedException();
        }
        #endregion Winre

        #region Drivers

        /// <summary>
        /// Returns an array of devices.
        /// </summary>
        public virtual HWDevice[] GetHWDevices() { throw new NotImplementedException(); }

        #endregion

        #region Device Manager

        /// <summary>
        /// Takes a single PnP id.
        /// </summary>
        public virtual void RemovePnpDevice(string pnpId) { throw new NotImplementedException();
        }

        /// <summary>
        /// The wait timeout is in milliseconds, so 5000 means five seconds.
        /// </summary>
        public virtual void ReenumeratePnpDevices(int waitTimeoutMs) { throw new NotImplementedException(); }

        #endregion

        #region Volatile configurations

        /// <summary>
        /// Sets a volatile configuration bool value
        /// </summary>
        /// <param name="key">the key name</param>
        /// <param name="value">the value</param>
        /// <param name="hivePrefix">the hive prefix</param>
        public virtual void SetVolatileConfigurationBoolValue(string key, bool value, string hivePrefix) { throw new NotImplementedException(); }

        #endregion Volatile configurations

        #region Gofer

        /// <summary>
        /// Factory hook.
        /// </summary>
        public virtual IGofer CreateGofer() { throw new NotImplementedException(); }

        #endregion

        #region Version

        /// <summary>
        /// Routed through the world so tests control the reported version.
        /// </summary>
        public virtual Version GetProductVersion() { throw new NotImplementedException(); }
        #endregion

        #region Installation details

        /// <summary>
        /// Reads from the given hive prefix.
        /// </summary>
        public virtual IInstallationDetails GetInstallationDetails(string hivePrefix) { throw new NotImplementedException(); }
        #endregion

        #region Service conductor

        /// <summary>
        /// Writes under the control set prefix passed in, not necessarily the live one.
        /// </summary>
        public virtual void RegisterService(string currentControlSetPrefix, ServiceConductorParameters serviceConfiguration) { throw new NotImplementedException(); }

        /// <summary>
        /// Uses the same control set prefix convention as RegisterService.
        /// </summary>
        public virtual void DisableService(string currentControlSetPrefix, string serviceName) { throw new NotImplementedException(); }
        #endregion

        #region File deletion

        /// <summary>
        /// Routed through the world so tests avoid deleting real files.
        /// </summary>
        public virtual void DeleteFile(string path) { throw new NotImplementedException(); }
        #endregion

        #region Mcafee disk encryption

        /// <summary>
        /// Answers for the running machine.
        /// </summary>
        public virtual bool IsMcafeeDiskEncryptionActivated() { throw new NotImplementedException(); }

        /// <summary>
        /// Per its name, this does nothing when not needed, so it can be called unconditionally.
        /// </summary>
        public virtual void PreserveMcafeeGptBootFilesIfNeeded() { throw new NotImplementedException(); }

        /// <summary>
        /// Works through the pivot drafter.
        /// </summary>
        public virtual void FixMcafeeGptSystemPartitionIfNeeded(IPivotDrafter pivotDrafter) { throw new NotImplementedException(); }

        #endregion

        #region Windows Product Type

        /// <summary>
        /// Answers for the running OS.
        /// </summary>
        public virtual bool IsServerOs() { throw new NotImplementedException(); }
        #endregion

        #region SCCM

        /// <summary>
        /// Returns a uint while result is an int out parameter. Both carry status, and result must
        /// be assigned by any override.
        /// </summary>
        public virtual uint ResetSccmClientId(string ccmIdDllPath, out int result) { throw new NotImplementedException();
        }

        #endregion

        #region Pre disk commit operations

        /// <summary>
        /// Partition style and future OS family are supplied by the caller.
        /// </summary>
        public virtual void FixDiskLayoutFromWinPe(CommitParameters commitParameters, PartitionStyle partitionStyle, OSVersion futureOsFamily) { throw new NotImplementedException(); }

        /// <summary>
        /// Takes both the future and local OS family. Keep their order, since both are OSVersion
        /// and a swap compiles.
        /// </summary>
        public virtual void FixBootConfigurationForRestore(CommitParameters commitParameters, OSVersion futureOsFamily, OSVersion localOsFamily, PartitionStyle partitionStyle) 
        { throw new NotImplementedException(); }

        /// <summary>
        /// Separate entry point for XP.
        /// </summary>
        public virtual void FixBootConfigurationForXp(CommitParameters commitParameters) { throw new NotImplementedException(); }

        #endregion

        #region System partition creation

        /// <summary>
        /// Chosen by future OS family. The Win7 variant below also takes the OS.
        /// </summary>
        public virtual void SetupSystemPartitionForFutureWin8OrLater(CommitParameters commitParameters, PartitionStyle partitionStyle) { throw new NotImplementedException(); }

        /// <summary>
        /// Win7 counterpart. It takes the future OS explicitly.
        /// </summary>
        public virtual void SetupSystemPartitionForFutureWin7(CommitParameters commitParameters, OSVersion futureOs, PartitionStyle partitionStyle) { throw new NotImplementedException(); }

        /// <summary>
        /// The translator is built from one ImageInfo.
        /// </summary>
        public virtual IPathTranslator CreateSkeletonPathTranslator(ImageInfo imageInfo) { throw new NotImplementedException(); }
        #endregion

        #region Get stable partition parameters

        /// <summary>
        /// Both out values must be assigned by any override.
        /// </summary>
        public virtual void GetPartitionParamsForDriveC(out uint diskNumber, out uint partitionNumber) { throw new NotImplementedException(); }
        #endregion

        #region TIF

        /// <summary>
        /// Acts through the commit parameters.
        /// </summary>
        public virtual void CreateFutureTemporaryInternetFiles(CommitParameters commitParameters) { throw new NotImplementedException(); }
        #endregion

        #region Windows Update

        /// <summary>
        /// Returns the shared Windows Update interviewer.
        /// </summary>
        public virtual IWindowsUpdateInterviewer GetWindowsUpdateInterviewer()
        {
            // The base throws.
            throw new NotImplementedException();
        }
        #endregion

        #region Notifications

        /// <summary>
        /// Returns the notifier callers use for notifications.
        /// </summary>
        public virtual INotifier GetSafeNotifier() { throw new NotImplementedException(); }

        #endregion

        #region Unsafe operations

        /// <summary>
        /// Wraps an action in a safe SEH handler
        /// </summary>
        /// <param name="action">the action to perform</param>
        /// <returns>If true, everything is OK</returns>
        public virtual bool UnsafeRunTillQuit(Action action, TimeSpan timeout) { throw new NotImplementedException(); }
        #endregion

        #region Manifest ops

        /// <summary>
        /// Retrieves an manifest ops instance
        /// </summary>
        /// <returns>a manifest ops instance</returns>
        public virtual IManifestOps CreateManifestOps() { throw new NotImplementedException(); }
        #endregion

        #region Value manipulation

        /// <summary>
        /// Returns a subkey path string and takes no arguments.
        /// </summary>
        public virtual string GetSubKeyPathForValue() { throw new NotImplementedException(); }
        #endregion

        #region List subkeys recursively (fast)

        /// <summary>
        /// Returns the collected subkey names as a List. Only names for which predicate returns
        /// true are included.
        /// </summary>
        public virtual List<string> CollectSubKeyNamesRecursively(string parentKeyPath, Func<string, bool> predicate) { throw new NotImplementedException(); }
        #endregion

        #region Predicates

        /// <summary>
        /// Builds a predicate bound to one task GUID, in the shape CollectSubKeyNamesRecursively
        /// expects.
        /// </summary>
        public virtual Func<string, bool> TaskIdPredicateBuilder(string taskGuid) { throw new NotImplementedException(); }
        #endregion

        #region Ssl

        /// <summary>
        /// Returns an SslProtocols value.
        /// </summary>
        public virtual SslProtocols GetHighestSupportedTlsVersion() { throw new NotImplementedException(); }
        #endregion

        #region  VSS

        /// <summary>
        /// Returns the shared VSS snapshot.
        /// </summary>
        public virtual IVssSnapshot GetVssSnapshot() { throw new NotImplementedException(); }
        #endregion

        #region SQLite DB

        /// <summary>
        /// Opens the SQLite database at the given file path. The caller owns the returned wrapper.
        /// </summary>
        public virtual ISqliteWrapper OpenSqliteDb(string dbFilePath) { throw new NotImplementedException(); }
        #endregion  
    }
}
