/*
 * Holds one machine's record: identity strings, hardware and OS summary fields, transfer progress
 * counters, proxy and branch-reflector settings, and two XML payloads. Setting Characteristics
 * caches the object and writes its XML into containerObjects. It then stamps
 * CharacteristicsUpdateTime and copies selected values into plain summary fields. Reading
 * Characteristics deserializes from containerObjects once and keeps the result until
 * ContainerObjects is replaced. AgentInfo is kept only as XML text and is rebuilt on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    public class Container
    {
        /// <summary>
        /// Creates containerObjects up front because the Characteristics getter and
        /// UpdateCharacteristics dereference it without a null check. It also sets both collections
        /// to empty sets and stamps the update time in UTC; the identity strings stay null.
        /// </summary>
        public Container()
        {
            containerObjects = new ContainerObjects();
            characteristicsUpdateTime = DateTime.UtcNow;
            adGroups = new HashSet<AdGroup>();
            subnetInfos = new HashSet<SubnetInfo>();
        }

        public virtual String MachineGUID
        {
            // Both the getter and the setter pass the value through
            // BasicStringUtils.NullifyTrimmedEmptyString, so the result is normalized whether the
            // field was filled here or by a constructor. MachineBIOS below follows the same
            // pattern.
            get { return BasicStringUtils.NullifyTrimmedEmptyString(guid); }
            set { guid = BasicStringUtils.NullifyTrimmedEmptyString(value); }
        }

        public virtual String MachineBIOS
        {
            get { return BasicStringUtils.NullifyTrimmedEmptyString(bios); }
            set { bios = BasicStringUtils.NullifyTrimmedEmptyString(value); }
        }

        public virtual String MachineUniqueId
        {
            // Unlike MachineGUID and MachineBIOS, this setter stores the value unchanged; only the
            // three-argument constructor normalizes agn.
            get { return agn; }
            set { agn = value; }
        }

        public virtual String RvmInstanceId
        {
            get { return rvmInstanceId; }
            set { rvmInstanceId = value; }
        }

        public virtual int OSVersion
        {
            get { return osVersion; }
            set { osVersion = value; }
        }

        public virtual String OSLicenseType
        {
            get { return osLicenseType; }
            set { osLicenseType = value; }
        }

        public virtual Boolean Laptop
        {
            get { return laptop; }
            set { laptop = value; }
        }

        public virtual String OSServicePack
        {
            // Has no setter; the value changes only when UpdateCharacteristics reads it from the
            // characteristics. MachineVersion and MachineHAL work the same way.
            get { return osServicePack; }
        }

        public virtual String MachineName
        {
            get { return machineName; }
            set { machineName = value; }
        }

        public virtual String MachineVendorName
        {
            get { return vendor; }
            set { vendor = value; }
        }

        public virtual String MachineModelName
        {
            get { return model; }
            set { model = value; }
        }

        public virtual String Username
        {
            get { return username; }
            set { username = value; }
        }

        public virtual String MachineVersion
        {
            get { return version; }
        }

        public virtual String MachineHAL
        {
            get { return hal; }
        }

        /// <summary>
        /// UpdateCharacteristics compares the incoming UserName with this marker, so a placeholder
        /// user name never replaces a stored one.
        /// </summary>
        public const string MISSING_FIELD = "*Missing Field";

        public virtual ContainerId ContainerId
        {
            // The getter builds a new ContainerId wrapper on each read, so two reads are separate
            // objects. The setter keeps only the numeric Id and dereferences value, so assigning
            // null throws.
            get { return new ContainerId(id); }
            set { id = value.Id; }
        }

        public virtual PvdId PvdId
        {
            // Maps the nullable long to a wrapper and back. For example, assigning a PvdId whose
            // Id is 42 stores 42L, and a later read returns new PvdId(42). A null field reads back
            // as null.
            get { return pvdId == null ? null : new PvdId((long) pvdId); }
            set { pvdId = value == null ? (long?) null : value.Id; }
        }

        public virtual ContainerObjects ContainerObjects
        {
            get { return containerObjects; }
            set
            {
                // Clearing the cached characteristics makes the next read deserialize from the new
                // objects. Summary fields such as machineName, vendor and laptop are not
                // recomputed here; they keep the values from the last UpdateCharacteristics.
                containerObjects = value;
                characteristics = null;
            }
        }

        public virtual ContainerCharacteristics Characteristics
        {
            get
            {
                // Deserializes lazily and caches the result. If containerObjects.Characteristics
                // is null, the result is null and nothing is cached, so every later read tries
                // again. If containerObjects itself was set to null, this line throws.
                if (characteristics == null)
                    characteristics = DeserializeCharacteristics(containerObjects.Characteristics);
                return characteristics;
            }
            set
            {
                // A null assignment is ignored, so this setter cannot clear the cached or
                // serialized characteristics.
                if (value == null)
                    return;
                UpdateCharacteristics(value);
            }
        }

        public virtual DateTime CharacteristicsUpdateTime
        {
            get { return characteristicsUpdateTime; }
            set { characteristicsUpdateTime = value; }
        }

        /// <summary>
        /// The order matters: the cache, the XML copy in containerObjects and the timestamp are
        /// updated first, and then the summary fields are derived from the same value. A later read
        /// of Characteristics therefore returns this same object.
        /// </summary>
        private void UpdateCharacteristics(ContainerCharacteristics value)
        {
            characteristics = value;
            containerObjects.Characteristics = SerializeCharacteristics(value);
            CharacteristicsUpdateTime = DateTime.UtcNow;

            // machine name may not exist - keep the previous one in that case
            string newMachineName = value.SingleCharacteristic == null
                ? value.MachineName
                : ContainerCharacteristics.ExtractCharacteristics(value, "win32_ComputerSystem.Name");
            // The new name applies only when it is non-empty; otherwise the previous machineName
            // stays. The name comes from MachineName when SingleCharacteristic is null, and from
            // the "win32_ComputerSystem.Name" entry otherwise.
            if (!String.IsNullOrEmpty(newMachineName))
                machineName = newMachineName;

            // Vendor, model, version, HAL and the BIOS fields below take whatever
            // ExtractCharacteristics returns, with no empty check. This differs from machineName
            // and username, which keep their earlier values.
            vendor = ContainerCharacteristics.ExtractCharacteristics(value, "Win32_ComputerSystemProduct.Vendor");
            model = ContainerCharacteristics.ExtractCharacteristics(value, "Win32_ComputerSystemProduct.Name");
            // For example, a UserName of "*Missing Field" or "" leaves username unchanged, while
            // "alice" replaces it.
            if (!String.IsNullOrEmpty(value.UserName) && !value.UserName.Equals(Container.MISSING_FIELD))
                username = value.UserName;
            version = ContainerCharacteristics.ExtractCharacteristics(value, "Win32_ComputerSystemProduct.Version");
            hal = ContainerCharacteristics.ExtractCharacteristics(value, "Win32_PNPEntity.Caption");

            osVersion = GetOsVersion(value);
            // The license type changes only when both ValidationData and WindowsLicense are
            // present; otherwise the previous value stays.
            if (value.ValidationData != null && value.ValidationData.WindowsLicense != null)
            {
                osLicenseType = value.ValidationData.WindowsLicense.License;
            }
            // Tries the plain key first and falls back to the indexed "[0]" form. The ?? operator
            // falls back only on null, so an empty string from the first lookup is kept.
            var battery = ContainerCharacteristics.ExtractCharacteristics(value, "Win32_Battery.Name") ??
                        ContainerCharacteristics.ExtractCharacteristics(value, "Win32_Battery[0].Name");
            // For example, a null result gives false, a name such as "Internal Battery" gives
            // true, and any text containing "*No instances" gives false.
            laptop = battery != null && !battery.Contains("*No instances");
            osServicePack = ContainerCharacteristics.ExtractCharacteristics(value, "CIM_OperatingSystem.CSDVersion");
            // Copied straight from the characteristics, replacing any ProductVersion set earlier,
            // even when the new value is null.
            productVersion = value.ProductVersion;

            identifyingNumber = ContainerCharacteristics.ExtractCharacteristics(value, "Win32_ComputerSystemProduct.IdentifyingNumber");
            biosCaption = ContainerCharacteristics.ExtractCharacteristics(value, "Win32_BIOS.Caption");
            biosDescription = ContainerCharacteristics.ExtractCharacteristics(value, "Win32_BIOS.Description");
            biosVersion = ContainerCharacteristics.ExtractCharacteristics(value, "Win32_BIOS.Version");
            biosName = ContainerCharacteristics.ExtractCharacteristics(value, "Win32_BIOS.Name");
            biosManufacturer = ContainerCharacteristics.ExtractCharacteristics(value, "Win32_BIOS.Manufacturer");
        }

        /// <summary>
        /// Casts the result of OSUtil.GetOs to short and then widens it to int, so the returned
        /// value lies between -32768 and 32767.
        /// </summary>
        public static int GetOsVersion(ContainerCharacteristics characteristics)
        {
            var osVer = OSUtil.GetOs(characteristics);
            return (short) osVer;
        }

        public virtual ICollection<AdGroup> AdGroups
        {
            // The setter replaces the collection reference itself and accepts null, so the empty
            // set created by the constructors is not guaranteed to remain. SubnetInfos behaves the
            // same way.
            get { return adGroups; }
            set { adGroups = value; }
        }

        public virtual ICollection<SubnetInfo> SubnetInfos
        {
            get { return subnetInfos; }
            set { subnetInfos = value; }
        }

        public virtual Pvd Pvd
        {
            get { return pvd; }
            set { pvd = value; }
        }

        public virtual ContainerServiceStatus Status
        {
            get { return status; }
            set { status = value; }
        }

        public virtual Boolean IsExternal
        {
            get { return isExternal; }
            set { isExternal = value; }
        }

        public virtual ContainerMode State
        {
            // Stored as an int and cast to and from the enum, so any int, including one with no
            // named ContainerMode member, round-trips unchanged.
            get { return (ContainerMode) state; }
            set { state = (int) value; }
        }

        public virtual ContainerState Attributes
        {
            // The backing field is a long, but the setter casts the enum to int before storing it,
            // and the getter casts the long back to ContainerState.
            get { return (ContainerState) attributes; }
            set { attributes = (int) value; }
        }

        public virtual long UploadTotalCount
        {
            get { return uploadTotalCount; }
            set { uploadTotalCount = value; }
        }

        public virtual long UploadTotalDone
        {
            get { return uploadTotalDone; }
            set { uploadTotalDone = value; }
        }

        public virtual long UploadTotalByteCount
        {
            get { return uploadTotalByteCount; }
            set { uploadTotalByteCount = value; }
        }

        public virtual long UploadTotalByteDone
        {
            get { return uploadTotalByteDone; }
            set { uploadTotalByteDone = value; }
        }

        public virtual long DownloadTotalByteDone
        {
            get { return downloadTotalByteDone; }
            set { downloadTotalByteDone = value; }
        }

        public virtual long DownloadTotalCount
        {
            get { return downloadTotalCount; }
            set { downloadTotalCount = value; }
        }

        public virtual long DownloadTotalDone
        {
            get { return downloadTotalDone; }
            set { downloadTotalDone = value; }
        }

        public virtual long DownloadTotalByteCount
        {
            get { return downloadTotalByteCount; }
            set { downloadTotalByteCount = value; }
        }

        public virtual long DownloadTotalPercentage
        {
            get { return downloadTotalPercentage; }
            set { downloadTotalPercentage = value; }
        }

        public virtual long UploadTotalPercentage
        {
            get { return uploadTotalPercentage; }
            set { uploadTotalPercentage = value; }
        }

        public virtual long OperationProgress
        {
            get { return operationProgress; }
            set { operationProgress = value; }
        }

        public virtual long NetRate
        {
            get { return netRate; }
            set { netRate = value; }
        }

        public virtual long? IpAddressV4
        {
            get { return ipAddressV4; }
            set { ipAddressV4 = value; }
        }

        public virtual DateTime? ConnectTime
        {
            get { return connectTime; }
            set { connectTime = value; }
        }

        public virtual DateTime? OperationTime
        {
            get { return operationTime; }
            set { operationTime = value; }
        }


        public virtual DateTime? LastDownloadTime
        {
            get { return lastDownloadTime; }
            set { lastDownloadTime = value; }
        }

        public virtual Boolean Rejected
        {
            get { return rejected; }
            set { rejected = value; }
        }

        public virtual PendingState PendingState
        {
            // Stored as an int in the same way as State, so the enum value round-trips through the
            // integer field.
            get { return (PendingState)pendingState; }
            set { pendingState = (int)value; }
        }

        public virtual Boolean PendingServerAction
        {
            get { return pendingServerAction; }
            set { pendingServerAction = value; }
        }

        public virtual string ProductVersion
        {
            get { return productVersion; }
            set { productVersion = value; }
        }

        public virtual Boolean Obsolete
        {
            get { return obsolete; }
            set { obsolete = value; }
        }

        public virtual Boolean Proxy
        {
            get { return proxy; }
            set { proxy = value; }
        }

        public virtual Boolean ProxyPause
        {
            get { return proxyPause; }
            set { proxyPause = value; }
        }

        public virtual int? MaxConnections
        {
            get { return maxConnections; }
            set { maxConnections = value; }
        }

        public virtual int? ActuallyConnected 
        {
            get { return actuallyConnected; }
            set { actuallyConnected = value; }
        }

        public virtual int? WaitingClients
        {
            get { return waitingClients; }
            set { waitingClients = value; }
        }

        public virtual int? BranchReflectorCacheSize
        {
            get { return branchReflectorCacheSize; }
            set { branchReflectorCacheSize = value; }
        }

        public virtual string BranchReflectorCacheDrive
        {
            get { return branchReflectorCacheDrive; }
            set { branchReflectorCacheDrive = value; }
        }


        /// <summary>
        /// For example, Proxy true with ProxyPause false gives true; if either Proxy is false or
        /// ProxyPause is true, the result is false.
        /// </summary>
        public virtual Boolean IsProxyActive()
        {
            return Proxy && !ProxyPause;
        }

        public virtual Container BranchReflector
        {
            // The object reference and BranchReflectorId are independent fields; setting one does
            // not update the other.
            get { return branchReflector; }
            set { branchReflector = value; }
        }

        public virtual long? BranchReflectorId
        {
            get { return branchReflectorId; }
            set { branchReflectorId = value; }
        }

        public virtual int? ServerID
        {
            get { return serverID; }
            set { serverID = value; }
        }

        public virtual ServerNode ServerNode
        {
            get { return serverNode; }
            set { serverNode = value; }
        }

        public virtual String IdentifyingNumber
        {
            get { return identifyingNumber; }
            set { identifyingNumber = value; }
        }

        public virtual String BiosManufacturer
        {
            get { return biosManufacturer; }
            set { biosManufacturer = value; }
        }

        public virtual String BiosVersion
        {
            get { return biosVersion; }
            set { biosVersion = value; }
        }

        public virtual String BiosCaption
        {
            get { return biosCaption; }
            set { biosCaption = value; }
        }

        public virtual String BiosDescription
        {
            get { return biosDescription; }
            set { biosDescription = value; }
        }

        public virtual String BiosName
        {
            get { return biosName; }
            set { biosName = value; }
        }

        public virtual Boolean OperationInProgress
        {
            get { return operationInProgress; }
            set { operationInProgress = value; }
        }

        public virtual long? SysreportToken
        {
            get { return sysreportToken; }
            set { sysreportToken = value; }
        }

        public virtual long? Token
        {
            get { return token; }
            set { token = value; }
        }

        public virtual AgentInformation AgentInfo
        {
            get
            {
                // Returns null when no XML has been stored. Otherwise it deserializes a new
                // AgentInformation on each read, so changes to the returned object are lost unless
                // it is assigned back.
                if (agentInfo == null)
                    return null;

                return (AgentInformation)XmlDeserializeObject<AgentInformation>(agentInfo);
            }

            set
            {
                // A null assignment is ignored, so once agent information is stored it cannot be
                // cleared through this setter.
                if (value == null)
                    return;
                agentInfo = XmlSerializeObjectToString(value);
            }
        }

        /// <summary>
        /// Serializes with the runtime type from obj.GetType(), so a derived object is written with
        /// its own members. A null obj throws at GetType. A new XmlSerializer is built on each
        /// call.
        /// </summary>
        public static string XmlSerializeObjectToString(object obj)
        {
            using (StringWriter writer = new StringWriter())
            {
                XmlSerializer serializer = new XmlSerializer(obj.GetType());
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public virtual Guid VmId
        {
            get { return vmId; }
            set { vmId = value; }
        }
       
        /// <summary>
        /// Same setup as the default constructor, except that all three identity strings are
        /// normalized, including agn, which the MachineUniqueId setter leaves as given.
        /// </summary>
        public Container(string guid, string bios, string agn)
        {
            this.guid = BasicStringUtils.NullifyTrimmedEmptyString(guid);
            this.bios = BasicStringUtils.NullifyTrimmedEmptyString(bios);
            this.agn = BasicStringUtils.NullifyTrimmedEmptyString(agn);
            containerObjects = new ContainerObjects();

            characteristicsUpdateTime = DateTime.UtcNow;
            adGroups = new HashSet<AdGroup>();
            subnetInfos = new HashSet<SubnetInfo>();
        }

        public override String ToString()
        {
            // Goes through the properties, so MachineGUID and MachineBIOS appear normalized and
            // ContainerId is a new wrapper. String.Format prints a null PvdId as empty text.
            return String.Format("[id={0},name={1},pvd={2},status={3},state=({4}),upload count=({5}),upload done=({6}),download count=({7}),download done=({8}),guid={9},bios={10},pending={11}]",
                                ContainerId,
                                MachineName,
                                PvdId,
                                Status,
                                Attributes,
                                UploadTotalCount,
                                UploadTotalDone,
                                DownloadTotalCount,
                                DownloadTotalDone,
                                MachineGUID,
                                MachineBIOS,
                                PendingState
                                );
        }

        public virtual Boolean IsAutoSuspended()
        {
            // The suspension rule lives in ContainerModeUtils; this method only passes it the
            // current State.
            return ContainerModeUtils.IsAutoSuspended(State);
        }

        private static string SerializeCharacteristics(object obj)
        {
            // Returns null instead of letting XmlSerializeObjectToString throw on a null object.
            if (obj == null)
                return null;
            return XmlSerializeObjectToString(obj);
        }

        private static ContainerCharacteristics DeserializeCharacteristics(string xmlString)
        {
            // A null XML string gives null, which the Characteristics getter treats as "nothing to
            // cache".
            if (xmlString == null)
                return null;
            return (ContainerCharacteristics)XmlDeserializeObject<ContainerCharacteristics>(xmlString);
        }

        /// <summary>
        /// Returns object, so callers cast to T themselves; AgentInfo and
        /// DeserializeCharacteristics do so. XmlSerializer throws InvalidOperationException when
        /// the text does not match T's shape.
        /// </summary>
        public static object XmlDeserializeObject<T>(string str)
        {
            TextReader textReader = new StringReader(str);
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            // Turning off CheckCharacters lets the reader accept characters that XML otherwise
            // rejects, such as control characters in captured strings, instead of failing.
            XmlReaderSettings settings = new XmlReaderSettings() { CheckCharacters = false };
            XmlReader reader = XmlReader.Create(textReader, settings);

            return serializer.Deserialize(reader);
        }

        #region Private fields

        
        /// <summary>
        /// Raw numeric id; ContainerId wraps and unwraps it.
        /// </summary>
        private long id;
        private ContainerObjects containerObjects;
        /// <summary>
        /// Cached deserialized form of containerObjects.Characteristics. Null means it has not been
        /// read yet, or that the ContainerObjects setter cleared it.
        /// </summary>
        private ContainerCharacteristics characteristics;
        private DateTime characteristicsUpdateTime;
        private Pvd pvd;
        private Guid vmId;
        /// <summary>
        /// Created with the object, so Status is non-null unless it is later assigned null.
        /// </summary>
        private ContainerServiceStatus status = new ContainerServiceStatus();
        private int state;
        private Boolean isExternal;
        /// <summary>
        /// Held as a long, although the Attributes setter only ever writes int-sized values.
        /// </summary>
        private long attributes;
        private long uploadTotalCount;
        private long uploadTotalDone;
        private long uploadTotalByteCount;
        private long uploadTotalByteDone;
        private long downloadTotalCount;
        private long downloadTotalDone;
        private long downloadTotalByteCount;
        private long downloadTotalByteDone;
        private long uploadTotalPercentage;
        private long downloadTotalPercentage;
        private long operationProgress;
        private DateTime? connectTime;
        private DateTime? operationTime;
        private DateTime? lastDownloadTime;
        private Boolean rejected;
        private int pendingState;
        private Boolean pendingServerAction;
        private String machineName;
        private String vendor;
        private String model;
        private String username;
        private String version;
        private String hal;
        private int osVersion;
        private String osLicenseType;
        private Boolean laptop;
        private String osServicePack;
        /// <summary>
        /// Backing fields for MachineGUID, MachineBIOS and MachineUniqueId; the first two are
        /// normalized on each access.
        /// </summary>
        private String guid;
        private String bios;
        private String agn;
        private String rvmInstanceId;
        private String productVersion;
        private Boolean obsolete;
        private Boolean proxy;
        private int? serverID;
        private ServerNode serverNode;
        private String identifyingNumber;
        private String biosManufacturer;
        private String biosVersion;
        private String biosCaption;
        private String biosDescription;
        private String biosName;
        private Boolean operationInProgress;
        private long? sysreportToken;
        private long? pvdId;
        private ICollection<AdGroup> adGroups;
        private ICollection<SubnetInfo> subnetInfos;
        private long? token;
        private Boolean proxyPause;
        /// <summary>
        /// AgentInformation kept as XML text, written by the AgentInfo setter and parsed again on
        /// each read.
        /// </summary>
        private string agentInfo;
        private int? maxConnections;
        private int? actuallyConnected;
        private int? waitingClients;
        private int? branchReflectorCacheSize;
        private string branchReflectorCacheDrive;
        private Container branchReflector;
        private long? branchReflectorId;
        private long netRate;
        private long? ipAddressV4;


        #endregion
    }
}
