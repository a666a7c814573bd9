/*
 * Builds a snapshot of this machine and its last logged-on user as a ContainerCharacteristics
 * object, and keeps the latest snapshot in a cache. The constructor starts the WMI service and
 * reloads saved identifiers, BIOS/UUID values and user and group strings from volatile
 * configuration. Each fetch queries WMI classes into a flat list of name/value pairs and appends
 * OS and identifier entries. It then reconciles the BIOS serial and UUID against the last valid
 * values, making a new local container id when either one changes. Locks are always taken in the
 * order lockForCache, lockObject, containerIdLockObject.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class ContainerCharacteristicsFetcher : IContainerCharacteristicsFetcher
    {
        /// <summary>
        /// Names of the OS entries that AddExtraChars appends after the WMI results.
        /// </summary>
        private const string OsVersionFieldName = "OsVersion";
        private const string OsLicenseTypeFieldName = "OsLicenseType";
        private const string SizeOfPointerFieldName = "SizeOfPointer";

        private readonly ILogger logger = LogFactory.GetLogger(typeof(ContainerCharacteristicsFetcher));

        /// <summary>
        /// Null means the next FetchCharacteristicsUseCached must rebuild the snapshot; it is
        /// written only under lockForCache and is cleared by SetContainerId.
        /// </summary>
        private volatile ContainerCharacteristics cachedCharacteristics;

        /// <summary>
        /// Created once and passed to every query made by FetchWMI.
        /// </summary>
        private ManagementScope scope = T.Self.CreateManagementScope();
        /// <summary>
        /// Recreated at the start of each Extract and filled by the WMI and extra-entry helpers; it
        /// is only touched while SafeCharacteristics holds lockObject.
        /// </summary>
        private List<SingleCharacteristic> allChars;
        /// <summary>
        /// Stays null until a stored value is read or SetContainerId runs; it is copied into each
        /// snapshot under containerIdLockObject.
        /// </summary>
        private ContainerId containerId;
        /// <summary>
        /// Loaded or generated in the constructor, persisted under "LocalContainerId", and replaced
        /// whenever the BIOS serial or UUID changes to a different valid value.
        /// </summary>
        private Guid localContainerId = Guid.Empty;
        /// <summary>
        /// These three strings default to empty, are reloaded from configuration at startup, and
        /// are replaced by the matching setters.
        /// </summary>
        private string userName = "";
        private string userGroups = "";
        private string computerGroups = "";

        /// <summary>
        /// Last valid normalized UUID and BIOS serial, persisted under "LastUuid" and "LastBios";
        /// null when nothing is stored.
        /// </summary>
        private string lastValidUUID;
        private string lastValidBiosId;

        private IVolatileConfiguration volatileConfiguration = T.Self.GetVolatileConfiguration();
        /// <summary>
        /// Set by ReadVmToolsIds; its InstanceId and SourceId become the RvmInstanceId and
        /// RvmSourceId entries.
        /// </summary>
        private IVmInstanceIdentifier instanceIdentifier;

        private IUserDrawer userDrawer = T.Self.CreateUserDrawer();

        /// <summary>
        /// lockObject guards user data and the characteristic list; lockForCache guards the cache;
        /// containerIdLockObject guards containerId.
        /// </summary>
        private object lockObject = new object();
        private object lockForCache = new object();
        private object containerIdLockObject = new object();

        /// <summary>
        /// Maps each WMI class to the properties read from it; FetchFromWMI queries every key after
        /// the UUID and serial number queries.
        /// </summary>
        private Dictionary<string, string[]> propertyToFields =
            // interesting fields who we want to get out of certain properties.
            // feel free to add interesting fields from the msdn documentation
            // about key properties found in WMI.
            // see: http://msdn.microsoft.com/en-us/library/aa394084(VS.85).aspx
            new Dictionary<string, string[]> {
                {"Win32_ComputerSystemProduct",
                    new [] {"IdentifyingNumber", "Vendor", "Name", "Version"}},
                {"Win32_BIOS",
                    new [] {"SMBIOSBIOSVersion", "Manufacturer", "Version", "Caption", "Description", "Name"}},                    
                {"CIM_Processor",
                    new [] {"Name"}},
                {"win32_ComputerSystem",
                    new [] {"NumberOfLogicalProcessors", "NumberOfProcessors", "TotalPhysicalMemory", "Name", "PartOfDomain", "Domain", "CurrentTimeZone", "DaylightInEffect"}}, 
                {"Win32_TimeZone",
                    new [] {"StandardName", "DaylightName"}},
                {"CIM_OperatingSystem",
                    new [] {"Name", "Version", "Locale", "CSDVersion", "SuiteMask", "SerialNumber"}},                    
                {"Win32_VideoController",
                    new [] {"Caption"}},
                {"Win32_IDEController",
                    new [] {"Caption"}},
                {"Win32_SCSIController",
                    new [] {"Caption"}},
                {"Win32_SoundDevice",
                    new [] {"Caption"}},
                {"Win32_NetworkAdapter",
                    new [] {"Caption", "MACAddress"}},
                {"Win32_Battery",
                    new [] {"Name"}},
                {"Win32_OperatingSystem",
                    new [] {"ProductType"}},
            };

        /// <summary>
        /// The winmgmt service is started before any state is read. ReadBiosAndUuid runs before any
        /// fetch, so the first Extract compares against the persisted last valid values.
        /// ReadLocalContainerId may already write a new id to configuration.
        /// </summary>
        public ContainerCharacteristicsFetcher()
        {
            StartWmiService();
            ReadContainerId();
            ReadLocalContainerId();
            ReadVmToolsIds();
            ReadBiosAndUuid();
            ReadUserName();
            ReadUserGroups();
            ReadComputerGroups();
        }

        private void ReadVmToolsIds()
        {
            instanceIdentifier = T.Self.GetVmInstanceIdentifier();
            instanceIdentifier.ReadVmtoolsIds();
        }

        /// <summary>
        /// Persists the id and drops the cached snapshot so the next cached fetch picks up the new
        /// id.
        /// </summary>
        public void SetContainerId(long containerId)
        {
            // Checked without locks; setting the current id again keeps the cache as it is.
            if (SameContainerId(containerId))
                return;

            lock (lockForCache)
            {
                lock (containerIdLockObject)
                {
                    volatileConfiguration.SetInt32Value("ContainerId", (int) containerId);
                    this.containerId = new ContainerId(containerId);
                    cachedCharacteristics = null;
                }
            }
        }

        /// <summary>
        /// False while no id is known, so the first call always persists.
        /// </summary>
        private bool SameContainerId(long containerId)
        {
            return this.containerId != null && this.containerId.Id == containerId;
        }

        /// <summary>
        /// Profiles go into the drawer and are read by SafeCharacteristics. These setters do not
        /// clear the cache, so FetchCharacteristicsUseCached keeps returning the older values until
        /// a full fetch or a container id change.
        /// </summary>
        public void SetUserProfile(UserProfile userProfile)
        {
            lock (lockObject)
            {
                logger.DebugFormat("SetUserProfile of {0}", userProfile.Sid);
                userDrawer.AddUserProfile(userProfile);
            }
        }

        /// <summary>
        /// Also saved as "LastLoggedOnUser" so ReadUserName restores it after a restart.
        /// </summary>
        public void SetUserName(string userName)
        {
            lock (lockObject)
            {
                logger.DebugFormat("SetUserName with user name {0}", userName);
                volatileConfiguration.SetStringValue("LastLoggedOnUser", userName);
                this.userName = userName;
            }
        }

        /// <summary>
        /// Also saved as "LastLoggedOnGroups" for ReadUserGroups at the next startup.
        /// </summary>
        public void SetUserGroups(string userGroups)
        {
            lock (lockObject)
            {
                logger.DebugFormat("SetUserGroups with user groups {0}", userGroups);
                volatileConfiguration.SetStringValue("LastLoggedOnGroups", userGroups);
                this.userGroups = userGroups;
            }

        }

        /// <summary>
        /// Also saved as "LastComputerGroups" for ReadComputerGroups at the next startup.
        /// </summary>
        public void SetComputerGroups(string computerGroups)
        {
            lock (lockObject)
            {
                logger.DebugFormat("SetComputerGroups with computer groups {0}", computerGroups);
                volatileConfiguration.SetStringValue("LastComputerGroups", computerGroups);
                this.computerGroups = computerGroups;
            }
        }

        /// <summary>
        /// Always rebuilds the snapshot and replaces the cache with it; exceptions from Extract
        /// reach the caller and leave the cache unchanged.
        /// </summary>
        public ContainerCharacteristics FetchCharacteristics()
        {
            lock (lockForCache)
            {
                return (cachedCharacteristics = SafeCharacteristics());
            }
        }

        /// <summary>
        /// Builds the snapshot only when the cache is null, for example on the first call or after
        /// SetContainerId.
        /// </summary>
        public ContainerCharacteristics FetchCharacteristicsUseCached()
        {
            lock (lockForCache)
            {
                return cachedCharacteristics ?? (cachedCharacteristics = SafeCharacteristics());
            }
        }

        /// <summary>
        /// Taking only lockObject, a direct call builds a snapshot without storing it in the cache.
        /// User name, groups and profiles are added after Extract, so they show current values
        /// rather than persisted ones.
        /// </summary>
        public ContainerCharacteristics SafeCharacteristics()
        {
            lock (lockObject)
            {
                logger.DebugFormat("Fetching characteristics");
                ContainerCharacteristics chars = Extract();
                logger.DebugFormat("Done fetching characteristics");
                chars.UserName = userName;
                chars.ActiveDirectoryGroups = userGroups;
                chars.ComputerActiveDirectoryGroups = computerGroups;
                chars.UserProfiles = userDrawer.GetAllUserProfiles();
                chars.TimeZoneId = T.Self.GetTimeZoneId();
                T.Self.LogObjectFixedName("ContainerCharacteristics", chars, "CVDObject-Characteristics.xml");
                return chars;
            }
        }

        public IUserDrawer UserDrawer
        {
            get { return userDrawer; }
        }

        private void StartWmiService()
        {
            T.Self.StartService("winmgmt");
        }

        /// <summary>
        /// Any failure, such as no stored value, leaves containerId null, and snapshots then carry
        /// a null ContainerId.
        /// </summary>
        private void ReadContainerId()
        {
            try
            {
                long containerIdValue = volatileConfiguration.GetInt32Value("ContainerId");
                containerId = new ContainerId(containerIdValue);
                logger.DebugFormat("Using container id: {0}", containerIdValue);
            }
            catch (Exception)
            {
                logger.Debug("No containerId available");
            }
        }

        /// <summary>
        /// Any failure, including a stored string that is not a valid Guid, makes and persists a
        /// fresh id.
        /// </summary>
        private void ReadLocalContainerId()
        {
            try
            {
                var storedLocalIdString = volatileConfiguration.GetStringValue("LocalContainerId");
                localContainerId = new Guid(storedLocalIdString);
                logger.DebugFormat("ReadLocalContainerId Reading local container id: {0}", storedLocalIdString);
            }
            catch (Exception exception)
            {
                GenerateNewLocalContainerId();
                logger.DebugFormat("ReadLocalContainerId Couldn't read LocalContainerId: {0} generating new one", exception.Message);
            }
        }

        /// <summary>
        /// Both reads default to null; if one throws, the fields stay null and count as having no
        /// last valid value.
        /// </summary>
        private void ReadBiosAndUuid()
        {
            try
            {
                lastValidUUID = volatileConfiguration.GetStringValue("LastUuid", null);
                lastValidBiosId = volatileConfiguration.GetStringValue("LastBios", null);
            }
            catch (Exception exception)
            {
                logger.DebugFormat(
                    "ReadBiosAndUuid Couldn't read last valid BIOS or UUID: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Used at startup and by HandleChangeInValidBiosOrUuid; the new id is persisted at once so
        /// it survives restarts.
        /// </summary>
        private void GenerateNewLocalContainerId()
        {
            localContainerId = T.Self.CreateGuid();
            volatileConfiguration.SetStringValue("LocalContainerId", localContainerId.ToString());
            logger.DebugFormat("ReadLocalContainerId Generating new local container id: {0}", localContainerId.ToString());
        }

        /// <summary>
        /// On failure the field is reset to empty so it is never left unset.
        /// </summary>
        private void ReadUserName()
        {
            try
            {
                userName = volatileConfiguration.GetStringValue("LastLoggedOnUser");
                logger.DebugFormat("UserName: {0}", userName);

            }
            catch (Exception)
            {
                logger.Debug("Last LoggedOn UserName not available");
                userName = "";
            }
        }

        /// <summary>
        /// On failure the field is reset to empty.
        /// </summary>
        private void ReadUserGroups()
        {
            try
            {
                userGroups = volatileConfiguration.GetStringValue("LastLoggedOnGroups");
                logger.DebugFormat("UserGroups: {0}", userGroups);

            }
            catch (Exception)
            {
                logger.Debug("Last LoggedOn UserGroups not available");
                userGroups = "";
            }
        }

        /// <summary>
        /// On failure the field is reset to empty.
        /// </summary>
        private void ReadComputerGroups()
        {
            try
            {
                computerGroups = volatileConfiguration.GetStringValue("LastComputerGroups");
                logger.DebugFormat("computerGroups: {0}", computerGroups);

            }
            catch (Exception)
            {
                logger.Debug("Last Computer Groups not available");
                computerGroups = "";
            }
        }

        /// <summary>
        /// The order matters: HandleInvalidChars needs the UUID and serial entries from WMI and the
        /// ClientGeneratedContainerId and Rvm entries from AddExtraChars. StoreMachineId then reads
        /// the reconciled values from the finished array. Every failure is logged and rethrown, and
        /// a quit event is logged only at debug level.
        /// </summary>
        private ContainerCharacteristics Extract()
        {
            try
            {
                allChars = new List<SingleCharacteristic>();
                var chars = new ContainerCharacteristics();
                FetchFromWMI();
                AddExtraChars();
                HandleInvalidChars();
                // The array copies the list, but the elements are the same objects that
                // HandleInvalidChars has already updated.
                chars.SingleCharacteristic = allChars.ToArray();
                chars.ProductVersion = T.Self.GetProductVersion().ToString();
                // With the recording layer on, delta inventory and validation data are collected;
                // otherwise the full versions are.
                if (T.Self.GetMarquee().RecordingLayer)
                {
                    chars.MachineInventory = T.Self.CollectDeltaMachineInventory();
                    chars.ValidationData = T.Self.CollectDeltaValidationData();
                }
                else
                {
                    chars.MachineInventory = T.Self.CollectMachineInventory();
                    chars.ValidationData = T.Self.CollectValidationData();
                }
                chars.SecurityProducts = T.Self.CollectSecurityProducts();

                StoreMachineId(chars);
                // Copied under its own lock because SetContainerId can replace it from another
                // thread.
                lock (containerIdLockObject)
                {
                    chars.ContainerId = containerId;
                }
                return chars;
            }
            catch (QuitEventException exception)
            {
                logger.DebugFormat("Failed to extract characteristics (due to quit event), throwing exception: {0}",
                                exception.Message);
                throw;
            }
            catch (Exception exception)
            {
                logger.WarnFormat("Failed to extract characteristics, throwing exception: {0}", exception);
                throw;
            }
        }

        /// <summary>
        /// When a name appears more than once, the last matching entry wins.
        /// </summary>
        private void HandleInvalidChars()
        {
            SingleCharacteristic biosCharacteristic = null;
            SingleCharacteristic uuidCharacteristic = null;
            SingleCharacteristic localContainerIdCharacteristic = null;
            SingleCharacteristic rvmInstanceIdCharacteristic = null;
            SingleCharacteristic rvmSourceIdCharacteristic = null;

            foreach (var characteristic in allChars)
            {
                if (characteristic.Name == "Win32_ComputerSystemProduct.UUID")
                {
                    uuidCharacteristic = characteristic;
                }
                if (characteristic.Name == "Win32_BIOS.SerialNumber")
                {
                    biosCharacteristic = characteristic;
                }
                if (characteristic.Name == "ClientGeneratedContainerId")
                {
                    localContainerIdCharacteristic = characteristic;
                }
                if (characteristic.Name == "RvmInstanceId")
                {
                    rvmInstanceIdCharacteristic = characteristic;
                }
                if (characteristic.Name == "RvmSourceId")
                {
                    rvmSourceIdCharacteristic = characteristic;
                }
            }

            // These entries always exist because AddExtraChars adds them, so the current
            // identifier values are written in place.
            UpdateCharacteristicCreateIfNeeded(rvmInstanceIdCharacteristic, "RvmInstanceId", instanceIdentifier.InstanceId.ToString());
            UpdateCharacteristicCreateIfNeeded(rvmSourceIdCharacteristic, "RvmSourceId", instanceIdentifier.SourceId.ToString());

            // handle changes in UUId or BIOS ID.
            HandleChangeInBiosOrUuid(biosCharacteristic, uuidCharacteristic, localContainerIdCharacteristic);
        }

        /// <summary>
        /// Example: last BIOS "A", UUID "U"; now BIOS "B", UUID "U". The change step makes a new
        /// local id and stores B and U, and the later steps do nothing. On a first run with nothing
        /// stored and BIOS "B", UUID "U", no new id is made and the first-non-empty steps store
        /// both values.
        /// </summary>
        private void HandleChangeInBiosOrUuid(SingleCharacteristic biosCharacteristic,
            SingleCharacteristic uuidCharacteristic, SingleCharacteristic localContainerIdCharacteristic)
        {
            var newBiosId = NormalizeBios(biosCharacteristic);
            var newUuid = NormalizeHardwareId(uuidCharacteristic);

            HandleChangeInValidBiosOrUuid(newBiosId, newUuid, localContainerIdCharacteristic);

            HandleCrossChangeBetweenBiosAndUuid(newBiosId, newUuid);

            HandleFirstNonEmptyBios(newBiosId);
            HandleFirstNonEmptyUuid(newUuid);

            UpdateBiosAndUuidCharacteristics(biosCharacteristic, uuidCharacteristic, localContainerIdCharacteristic);
        }

        /// <summary>
        /// The reported UUID and serial are the last valid values, not the raw WMI ones. If WMI now
        /// returns an empty serial, the report still carries the stored one. If a query failed, the
        /// missing entry is created, possibly with a null value.
        /// </summary>
        private void UpdateBiosAndUuidCharacteristics(
            SingleCharacteristic biosCharacteristic,
            SingleCharacteristic uuidCharacteristic,
            SingleCharacteristic localContainerIdCharacteristic)
        {
            UpdateCharacteristicCreateIfNeeded(uuidCharacteristic, "Win32_ComputerSystemProduct.UUID", lastValidUUID);
            UpdateCharacteristicCreateIfNeeded(biosCharacteristic, "Win32_BIOS.SerialNumber", lastValidBiosId);

            logger.DebugFormat("FetchCharacteristics BIOS={0}", lastValidBiosId);
            logger.DebugFormat("FetchCharacteristics UUID={0}", lastValidUUID);
            // Never null here, because AddExtraChars always adds ClientGeneratedContainerId before
            // this runs.
            logger.DebugFormat("FetchCharacteristics LocalContainerId={0}", localContainerIdCharacteristic.Value);
        }

        /// <summary>
        /// Overwrites the entry found in allChars in place, or appends a new entry when there was
        /// none.
        /// </summary>
        private void UpdateCharacteristicCreateIfNeeded(SingleCharacteristic characteristic, string fieldName,
                                                        string fieldValue)
        {
            if (UpdateExistingCharacteristic(characteristic, fieldValue)) return;
            AddCharacteristic(fieldName, fieldValue);
        }

        private bool UpdateExistingCharacteristic(SingleCharacteristic characteristic, string fieldValue)
        {
            if (characteristic != null)
            {
                characteristic.Value = fieldValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The last values are captured first, so clearing the BIOS in the first test does not
        /// affect the second. Example: last BIOS "A", last UUID null; now BIOS empty and UUID "U".
        /// The last BIOS becomes empty, and HandleFirstNonEmptyUuid then stores "U".
        /// </summary>
        private void HandleCrossChangeBetweenBiosAndUuid(string newBiosId, string newUuid)
        {
            var lastUuid = lastValidUUID;
            var lastBiosId = lastValidBiosId;

            if (BothAreEmpty(newBiosId, lastUuid) && BothAreValid(newUuid, lastBiosId))
            {
                UpdateLastValidBios(newBiosId);
            }

            if (BothAreEmpty(newUuid, lastBiosId) && BothAreValid(newBiosId, lastUuid))
            {
                UpdateLastValidUuid(newUuid);
            }
        }

        /// <summary>
        /// IsNullOrEmpty treats null and "" the same.
        /// </summary>
        private static bool BothAreValid(string val1, string val2)
        {
            return !String.IsNullOrEmpty(val1) &&
                   !String.IsNullOrEmpty(val2);
        }

        private static bool BothAreEmpty(string val1, string val2)
        {
            return String.IsNullOrEmpty(val1) &&
                   String.IsNullOrEmpty(val2);
        }

        /// <summary>
        /// A value counts only when both its new and last forms are non-empty. When it fires, both
        /// last values are replaced, so a BIOS change that comes with a null new UUID also sets the
        /// last UUID to null.
        /// </summary>
        private void HandleChangeInValidBiosOrUuid(string newBiosId, string newUuid,
            SingleCharacteristic localContainerIdCharacteristic)
        {
            // if both new values are valid (not <<EMPTY>> or null) and
            //    one or both values are newer (different than the last valid ones)
            //  --> generate a new LocalContainerId and update the fields
            if (ValuesAreValidAndDifferent(newBiosId, lastValidBiosId) ||
                ValuesAreValidAndDifferent(newUuid, lastValidUUID))
            {
                GenerateNewLocalContainerId();
                localContainerIdCharacteristic.Value = localContainerId.ToString();
                UpdateLastValidBios(newBiosId);
                UpdateLastValidUuid(newUuid);
            }
        }

        /// <summary>
        /// Examples: ("B","A") gives true; ("B",null) gives false; ("A","A") gives false.
        /// </summary>
        private static bool ValuesAreValidAndDifferent(string val1, string val2)
        {
            return !String.IsNullOrEmpty(val1) &&
                   !String.IsNullOrEmpty(val2) &&
                   val1 != val2;
        }

        /// <summary>
        /// A missing entry or a null value yields null, which later steps treat as empty.
        /// </summary>
        private static string NormalizeHardwareId(SingleCharacteristic uuidCharacteristic)
        {
            return uuidCharacteristic?.Value == null ?
                null :
                ContainerCharacteristicsUtils.NormalizeHardwareId(uuidCharacteristic.Value);
        }


        /// <summary>
        /// Same null handling as NormalizeHardwareId, but uses the BIOS normalizer.
        /// </summary>
        private static string NormalizeBios(SingleCharacteristic biosCharacteristic)
        {
            return biosCharacteristic == null || biosCharacteristic.Value == null ?
                null :
                ContainerCharacteristicsUtils.NormalizeBiosFrom(biosCharacteristic.Value);
        }

        /// <summary>
        /// Runs after the change and cross-change steps, so it only fills a UUID that is still
        /// empty at that point.
        /// </summary>
        private void HandleFirstNonEmptyUuid(string newUuid)
        {
            // Handling a case where the UUID was empty 
            // and now we have a valid UUID --> update the UUID
            if (!String.IsNullOrEmpty(newUuid) && String.IsNullOrEmpty(lastValidUUID))
            {
                UpdateLastValidUuid(newUuid);
            }
        }

        /// <summary>
        /// Runs after the cross-change step, so a BIOS cleared there stays empty in this pass when
        /// the new BIOS is empty.
        /// </summary>
        private void HandleFirstNonEmptyBios(string newBiosId)
        {
            // Handling a case where the BIOS was empty 
            // and now we have a valid BIOS --> update the BIOS
            if (!String.IsNullOrEmpty(newBiosId) && String.IsNullOrEmpty(lastValidBiosId))
            {
                UpdateLastValidBios(newBiosId);
            }
        }

        /// <summary>
        /// Memory and configuration are updated together so ReadBiosAndUuid restores the same value
        /// after a restart.
        /// </summary>
        private void UpdateLastValidUuid(string newUuid)
        {
            lastValidUUID = newUuid;
            volatileConfiguration.SetStringValue("LastUuid", newUuid);
        }

        /// <summary>
        /// Memory and configuration are updated together, as in UpdateLastValidUuid.
        /// </summary>
        private void UpdateLastValidBios(string newBiosId)
        {
            lastValidBiosId = newBiosId;
            volatileConfiguration.SetStringValue("LastBios", newBiosId);
        }

        /// <summary>
        /// The key is the hardware id followed by the BIOS id, read from the reconciled snapshot.
        /// For example, "U" and "B" give "UB". String.Format turns null arguments into empty text,
        /// so when both are missing the result is "" and the stored value is deleted.
        /// </summary>
        private void StoreMachineId(ContainerCharacteristics chars)
        {
            logger.TraceFormat("StoreMachineId");

            string hardwareId = ContainerCharacteristicsUtils.GetHardwareIdFrom(chars);
            string biosId = ContainerCharacteristicsUtils.GetBiosFrom(chars);

            var machineId = string.Format("{0}{1}", hardwareId, biosId);
            if (machineId != "")
            {
                volatileConfiguration.SetStringValue("MachineId", machineId);
            }
            else
            {
                volatileConfiguration.DeleteValue("MachineId");
            }
        }

        /// <summary>
        /// UUID and SerialNumber are queried on their own, before the mapped classes, and a failed
        /// query only drops that class's entries.
        /// </summary>
        private void FetchFromWMI()
        {
            logger.Debug("Fetching ContainerCharacteristics from WMI");

            SafeFetchWMI("Win32_ComputerSystemProduct", new[] { "UUID" });
            SafeFetchWMI("Win32_BIOS", new[] { "SerialNumber" });

            foreach (var propertyName in propertyToFields.Keys)
                SafeFetchWMI(propertyName, propertyToFields[propertyName]);

            // The only query with a where clause; it passes a class GUID filter to
            // Win32_PNPEntity.
            SafeFetchWMI("Win32_PNPEntity", "where ClassGuid = '{4D36E966-E325-11CE-BFC1-08002BE10318}'", new[] { "Caption" });
        }

        /// <summary>
        /// Runs after the WMI queries, so these entries follow the WMI results in the list.
        /// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one.
        /// </summary>
        private void AddExtraChars()
        {
            AddCharacteristic(OsVersionFieldName, T.Self.FilterInvalidSurrogateCharacters(T.Self.GetOsVersion().Version.ToString()));
            AddCharacteristic(OsLicenseTypeFieldName,T.Self.FilterInvalidSurrogateCharacters(T.Self.GetOsLicenseType()));
            AddCharacteristic(SizeOfPointerFieldName, T.Self.FilterInvalidSurrogateCharacters(string.Format("{0}", IntPtr.Size)));
            AddCharacteristic("OsWinPeVersion", T.Self.FilterInvalidSurrogateCharacters(T.Self.GetWinPeVersion()));
            AddCharacteristic("ClientGeneratedContainerId", localContainerId.ToString());
            AddCharacteristic("RvmInstanceId", instanceIdentifier.InstanceId.ToString());
            AddCharacteristic("RvmSourceId", instanceIdentifier.SourceId.ToString());
        }

        private void AddCharacteristic(string fieldName, string value)
        {
            var oneChar = new SingleCharacteristic
                              {
                                  Name = fieldName,
                                  Value = value
                              };
            allChars.Add(oneChar);
        }

        /// <summary>
        /// Passes a null query suffix.
        /// </summary>
        private void SafeFetchWMI(string propertyName, string[] fieldNames)
        {
            SafeFetchWMI(propertyName, null, fieldNames);
        }

        /// <summary>
        /// Only WMIQueryException is caught, and the quit event is checked before the failure is
        /// logged. Other exceptions go up to Extract and fail the whole fetch.
        /// </summary>
        private void SafeFetchWMI(string propertyName, string querySuffix, string[] fieldNames)
        {
            try
            {
                FetchWMI(propertyName, querySuffix, fieldNames);
            }
            catch (WMIQueryException wmiException)
            {
                T.Self.GetQuitEvent().CheckQuitEvent();
                logger.DebugFormat("Failed to query: {0} Exception: {1}", propertyName, wmiException);
            }
        }

        /// <summary>
        /// Values are filtered before they join allChars, so every WMI value in the snapshot has
        /// been passed through FilterInvalidSurrogateCharacters.
        /// </summary>
        private void FetchWMI(string propertyName, string querySuffix, string[] fieldNames)
        {
            List<SingleCharacteristic> singleCharacteristics = T.Self.GetWMIProperty(scope, propertyName, fieldNames, querySuffix);
            XmlSanitizeCharacteristics(singleCharacteristics);
            allChars.AddRange(singleCharacteristics);
        }

        /// <summary>
        /// Replaces each value in place on the objects returned by the query.
        /// </summary>
        private void XmlSanitizeCharacteristics(List<SingleCharacteristic> characteristics)
        {
            foreach (SingleCharacteristic characteristic in characteristics)
                characteristic.Value = T.Self.FilterInvalidSurrogateCharacters(characteristic.Value);
        }
    }
}
