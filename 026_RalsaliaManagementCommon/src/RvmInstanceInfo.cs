/*
 * Holds the state of one provisioned instance: its user, download progress, sync and revocation
 * data, images, domain-join values and the restriction settings inherited from
 * RvmRestrictionSettings. Three properties are views over flat fields rather than stored objects.
 * Status and RestrictionSettings build a new object from the fields on each read and spread an
 * incoming object back into them on write. DomainInfo does the same for the domain-join fields.
 * The Status setter also derives Progress, so setting Status after Progress overwrites it.
 * Equality and hashing use only id and guid.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class RvmInstanceInfo : RvmRestrictionSettings
    {
        private long id;
        private Guid guid;
        private ActiveDirectoryEntity user;
        /// <summary>
        /// The download counters are nullable; a null in either byte count makes the derived
        /// progress 0.
        /// </summary>
        private long? bytesDownloaded;

        private long? bytesTotal;

        private long? secondsElapsed;

        /// <summary>
        /// Percentage derived by the Status setter from the byte counters, or set directly through
        /// Progress.
        /// </summary>
        private int progress;
        private int? retries;
        /// <summary>
        /// Instance state; it becomes InvalidData when Status is set to null.
        /// </summary>
        private RvmInstanceState mode;
        private DateTime? lastSync;
        private RvmSourceVm sourceVm;
        /// <summary>
        /// Holds the last object passed to the Status setter; the Status getter does not return it
        /// but builds a new one from the separate fields.
        /// </summary>
        private RvmInstanceStatus status;
        private string revokingUser;
        private DateTime? revokingTime;
        /// <summary>
        /// Last object given to the RestrictionSettings setter, printed by ToString. The getter
        /// builds a fresh object instead of returning this one.
        /// </summary>
        private RvmRestrictionSettings restrictionSettings;
        private BaseImageInfo baseImage;
        private PolicyInfo uploadPolicy;
        private IList<BaseImageInfo> appLayers;
        private string domain;
        private string domainAdmin;
        private string adminPassword;
        private string pattern;
        private string ou;
        private string djoinBlob;
        private string machineName;
        private bool obsolete;
        public DateTime? cacheExpirationDate;
        private RvmRestriction restriction;
        private string policyNames;
        private string certTemplate;
        private bool rootCaCerts;

        /// <summary>
        /// Starts false, unlike the entitlement record, where Reuse starts true.
        /// </summary>
        private bool reuse;

        [DataMember]
        public virtual long ID
        {
            get { return id; } set { id = value; }
        }
        [DataMember]
        public virtual Guid Guid
        {
            get { return guid; } set { guid = value; }
        }

        [DataMember]
        public virtual ActiveDirectoryEntity User
        {
            get { return user; } set { user = value; }
        }

        [DataMember]
        public virtual int Progress
        {
            get { return progress; } set { progress = value; }
        }

        [DataMember]
        public virtual DateTime? LastSync
        {
            get { return lastSync; } set { lastSync = value; }
        }

        [DataMember]
        public virtual RvmSourceVm SourceVm
        {
            get { return sourceVm; } set { sourceVm = value; }
        }

        [DataMember]
        public virtual string RevokingUser
        {
            get { return revokingUser; } set { revokingUser = value; }
        }

        [DataMember]
        public virtual DateTime? RevokingTime
        {
            get { return revokingTime; } set { revokingTime = value; }
        }

        /// <summary>
        /// Unlike the entitlement record, each domain-join field here is a data member in its own
        /// right, while DomainInfo carries no DataMember attribute.
        /// </summary>
        [DataMember]
        public virtual string Domain
        {
            get { return domain; } set { domain = value; }
        }

        [DataMember]
        public virtual string DomainAdmin
        {
            get { return domainAdmin; } set { domainAdmin = value; }
        }
        [DataMember]
        public virtual string AdminPassword
        {
            get { return adminPassword; } set { adminPassword = value; }
        }

        [DataMember]
        public virtual string Pattern
        {
            get { return pattern; } set { pattern = value; }
        }
        [DataMember]
        public virtual string Ou
        {
            get { return ou; } set { ou = value; }
        }

        [DataMember]
        public virtual string DjoinBlob
        {
            get { return djoinBlob; } set { djoinBlob = value; }
        }
        
        [DataMember]
        public virtual string MachineName
        {
            get { return machineName; }
            set { machineName = value; }
        }
        [DataMember]
        public virtual bool Obsolete
        {
            get { return obsolete; } set { obsolete = value; }
        }

        [DataMember]
        public virtual RvmRestriction Restriction
        {
            get { return restriction; } set { restriction = value; }
        }

        [DataMember]
        public virtual string PolicyNames
        {
            get { return policyNames; } set { policyNames = value; }
        }

        [DataMember]
        public virtual string CertTemplate
        {
            get { return certTemplate; } set { certTemplate = value; }
        }
        [DataMember]
        public virtual bool RootCaCerts
        {
            get { return rootCaCerts; } set { rootCaCerts = value; }
        }
        [DataMember]
        public virtual bool Reuse
        {
            get { return reuse; }
            set { reuse = value; }
        }
        
        /// <summary>
        /// Repackages the five domain fields. Example: an empty domain with ou set gives
        /// DomainMember false, DomainName null and OU set.
        /// </summary>
        public virtual DomainInfo DomainInfo
        {
            get
            {
                // A non-empty domain counts as domain membership here, as in RvmInstanceBase, so
                // DomainName is filled only when a domain is stored; the offline join needs no
                // admin user.
                bool isDomainMember = !string.IsNullOrEmpty(domain);
                return new DomainInfo
                {
                    DomainName = isDomainMember ? domain : null,
                    DomainMember = isDomainMember,
                    OU = ou,
                    User = domainAdmin,
                    Password = adminPassword,
                    MachineName = pattern
                };
            }

            set
            {
                // A null value clears the five domain fields. With DomainMember false and OU
                // Sales, both domain and ou become Sales, so a later read reports DomainMember
                // true with DomainName Sales.
                if (value == null)
                {
                    domain = null;
                    domainAdmin = null;
                    adminPassword = null;
                    pattern = null;
                    ou = null;
                    return;
                }
                
                // When DomainMember is false the OU is stored in the domain field, and ou
                // keeps the OU value, which the getter reads.
                domain = value.DomainMember ? value.DomainName : value.OU;
                domainAdmin = value.User;
                adminPassword = value.Password;
                pattern = value.MachineName;
                
                ou = value.OU;
            }
        }

        [DataMember]
        public virtual RvmInstanceStatus Status
        {
            // Each read returns a new status object built from the five separate fields; progress
            // is not part of it.
            get
            {
                return new RvmInstanceStatus
                {
                    BytesDownloaded = bytesDownloaded,
                    BytesTotal = bytesTotal,
                    SecondsElapsed = secondsElapsed,
                    Mode = mode,
                    Retries = retries
                };
            }

            set
            {
                // Keeps the incoming object, then copies its counters, mode and retries into the
                // separate fields.
                status = value;
                if (value == null)
                {
                    bytesDownloaded = null;
                    bytesTotal = null;
                    secondsElapsed = null;
                    // A null status is stored as the InvalidData state with no counters and zero
                    // progress.
                    mode = RvmInstanceState.InvalidData;
                    retries = null;
                    
                    progress = 0;
                    return;
                }

                bytesDownloaded = value.BytesDownloaded;
                bytesTotal = value.BytesTotal;
                secondsElapsed = value.SecondsElapsed;
                mode = value.Mode;
                retries = value.Retries;


                // Progress stays 0 while either byte count is unknown or the total is zero; this
                // also keeps the division below from dividing by zero.
                if (bytesDownloaded == null || bytesTotal == null || bytesTotal == 0)
                {
                    progress = 0;
                    return;
                }

                // Integer arithmetic, truncated toward zero: 1536 of 2048 bytes gives 153600 /
                // 2048 = 75. The cast to int is unbounded, so a downloaded count above the total
                // yields more than 100.
                progress = (int)((bytesDownloaded * 100) / bytesTotal);
            }
            
        }

        [DataMember]
        public virtual RvmRestrictionSettings RestrictionSettings
        {
            // Copies the inherited restriction fields into a new RvmRestrictionSettings and turns
            // the stored short polling unit back into a TimeUnit. It includes revoked, wiped, last
            // policy update time and MAC address, which RvmRestrictionWithEntitlementCount leaves
            // out.
            get
            {
                return new RvmRestrictionSettings
                {
                    ExpirationDate = expirationDate,
                    ActivationDate = activationDate,
                    UsbPorts = usbPorts,
                    AllowSharedFoldersSetting = allowSharedFoldersSetting,
                    AllowChangeMemoryAndCpuSettings = allowChangeMemoryAndCpuSettings,
                    AllowFileCopyOperations = allowFileCopyOperations,
                    AllowOptimizeCpuAndMemory = allowOptimizeCpuAndMemory,
                    AllowFileDragDropOperations = allowFileDragDropOperations,
                    AllowMultipleInstances = allowMultipleInstances,
                    RequirePasswordChange = requirePasswordChange,
                    PowerOnPasswordToAd = powerOnPasswordToAd,
                    CacheLifetime = cacheLifetime,
                    ServerPolling = serverPolling,
                    ServerPollingUnits = (TimeUnit)serverPollingUnits,
                    ServerUrl = serverUrl,
                    ShowWarningMessage = showWarningMsg,
                    ExpirationMessage = expirationMsg,
                    WarningMessageText = warningMsgText,
                    WarningMessageTime = warningMsgTime,
                    Version = version,
                    Revoked = revoked,
                    LastPolicyUpdateTime = lastPolicyUpdateTime,
                    Wiped = wiped,
                    AllowVirtualSwitch = allowVirtualSwitch,
                    ConnectionType = connectionType,
                    MacAddress = macAddress
                };
            }



            set
            {
                // value must not be null. A null value is first stored in restrictionSettings, and
                // the first member read then throws NullReferenceException, leaving the other
                // fields unchanged.
                restrictionSettings = value;
                expirationDate = value.ExpirationDate;
                activationDate = value.ActivationDate;
                usbPorts = value.UsbPorts;
                allowSharedFoldersSetting = value.AllowSharedFoldersSetting;
                allowChangeMemoryAndCpuSettings = value.AllowChangeMemoryAndCpuSettings;
                allowFileCopyOperations = value.AllowFileCopyOperations;
                allowOptimizeCpuAndMemory = value.AllowOptimizeCpuAndMemory;
                allowFileDragDropOperations = value.AllowFileDragDropOperations;
                allowMultipleInstances = value.AllowMultipleInstances;
                requirePasswordChange = value.RequirePasswordChange;
                powerOnPasswordToAd = value.PowerOnPasswordToAd;
                cacheLifetime = value.CacheLifetime;
                serverPolling = value.ServerPolling;
                // TimeUnit is stored as a short and cast back in the getter, so its values must
                // fit in a short.
                serverPollingUnits = (short)value.ServerPollingUnits;
                serverUrl = value.ServerUrl;
                showWarningMsg = value.ShowWarningMessage;
                expirationMsg = value.ExpirationMessage;
                warningMsgText = value.WarningMessageText;
                warningMsgTime = value.WarningMessageTime;
                version = value.Version;
                revoked = value.Revoked;
                lastPolicyUpdateTime = value.LastPolicyUpdateTime;
                wiped = value.Wiped;
                allowVirtualSwitch = value.AllowVirtualSwitch;
                connectionType = value.ConnectionType;
                // Assigns through the inherited MacAddress property rather than a field, so that
                // property's setter runs.
                MacAddress = value.MacAddress;
            }
        }
        

        [DataMember]
        public virtual BaseImageInfo BaseImage
        {
            get { return baseImage; } set { baseImage = value; }
        }

        [DataMember]
        public virtual PolicyInfo UploadPolicy
        {
            get { return uploadPolicy; } set { uploadPolicy = value; }
        }

        [DataMember]
        public virtual IList<BaseImageInfo> AppLayers
        {
            get { return appLayers; } set { appLayers = value; }
        }

        [DataMember]
        public virtual DateTime? CacheExpirationDate
        {
            get { return cacheExpirationDate; } set { cacheExpirationDate = value; }
        }

        #region object overriding

        /// <summary>
        /// Reads Status, which builds a fresh status object, and prints restrictionSettings, the
        /// last object given to RestrictionSettings, rather than the current inherited fields. The
        /// domain credentials are not printed.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.AppendFormat("[id={0}, guid={1}, user={2}, status={3}, progress={4}, lastSync={5} , sourceVm={6}, restriction={7}, revoked={8}, revokingUser={9}, revokingTime={10}, " +
            "baseImage={11}, uploadPolicy={12}, appLayers={13}, wiped={14}, restriction={15} ]", 
            ID, guid, user, Status, progress, lastSync, sourceVm, restrictionSettings, revoked, revokingUser, revokingTime, baseImage, uploadPolicy, appLayers, wiped, restriction);

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Equal when id and guid match; user, status, images and all other fields are ignored.
        /// </summary>
        public virtual bool Equals(RvmInstanceInfo other)
        {
            if (Object.ReferenceEquals(null, other))
            {
                return false;
            }
            if (Object.ReferenceEquals(this, other))
            {
                return true;
            }
            return other.id == id && other.guid == guid;
        }

        public override bool Equals(object obj)
        {
            if (Object.ReferenceEquals(null, obj))
            {
                return false;
            }
            if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact runtime type check, so an object of a derived type never compares equal here.
            if (obj.GetType() != typeof(RvmInstanceInfo))
            {
                return false;
            }
            return Equals((RvmInstanceInfo)obj);
        }

        /// <summary>
        /// Mixes the same two fields that Equals compares: the id hash times 397, XORed with the
        /// guid hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = id.GetHashCode();
            hash = (hash * 397) ^ guid.GetHashCode();
            return hash;
        }

        #endregion
    }
}
