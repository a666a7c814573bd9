/*
 * Holds one managed instance's state as a data-contract object: identity (id and guid), owner,
 * download progress, sync and revocation details, domain-join data, images and encryption key. All
 * of this sits on top of the restriction fields inherited from RvmRestrictionSettings. Four
 * wrapper properties (DomainInfo, Status, RestrictionSettings and PvdId) build a fresh object from
 * a group of backing fields on each get and copy the values back on set. Callers therefore
 * exchange grouped views while the fields stay the single store. Setting Status also recomputes
 * progress as a download percentage, and equality and hashing depend only on id and guid.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Web.Services;
using System.Xml.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
	/// <summary>
	/// Abstract, so only derived types are created; the protected constructor below seeds their
	/// defaults.
	/// </summary>
	[Serializable]
	[DataContract]
    public abstract class RvmInstanceBase : RvmRestrictionSettings
    {
		private long id;
		private Guid guid;
		private ActiveDirectoryEntity user;
		private long? bytesDownloaded;
		private long? bytesTotal;
		private long? secondsElapsed;
		private int progress;
		private int? retries;
		/// <summary>
		/// Stored as an int and exposed as RvmInstanceState through both Mode and Status; a null
		/// Status resets it to 0.
		/// </summary>
		private int mode;
		private DateTime? lastSync;
		private DateTime? cacheExpirationDate;
		private RvmSourceVm sourceVm;
		private string revokingUser;
		private DateTime? revokingTime;
		/// <summary>
		/// Holds the last object passed to the RestrictionSettings setter and is read only by
		/// ToString; the RestrictionSettings getter builds a new object from the inherited fields
		/// instead of returning this.
		/// </summary>
		private RvmRestrictionSettings restrictionSettings;
        private BaseImage baseImage;
        private Policy uploadPolicy;
        private ICollection<BaseImage> appLayers;
		/// <summary>
		/// Raw id behind the PvdId wrapper; null means the instance has no PvdId.
		/// </summary>
		private long? pvdId;
		private string domain;
		private string domainAdmin;
		private string adminPassword;
		private string pattern;
		private string ou;
		private string policyNames;
        /// <summary>
        /// Defaults to true for every new instance.
        /// </summary>
        private bool reuse = true;
		private string certTemplate;
		private bool rootCaCerts;
        private string djoinBlob;
		private bool obsolete;
		private string encryptionKey;
		private string machineName;
		private long macAddressRangeStart;
		private long macAddressRangeEnd;
    	private RvmRestriction restriction;

		[DataMember]
		public virtual long ID {
		    get { return id; }
		    set { id = value; }
		}

		[DataMember]
		public virtual Guid Guid {
		    get { return guid; }
		    set { guid = value; }
		}

		[DataMember]
		public virtual ActiveDirectoryEntity User {
		    get { return user; }
		    set { user = value; }
		}
		
		[DataMember]
		public virtual int Progress {
		    get { return progress; }
		    set { progress = value; }
		}

		[DataMember]
		public virtual DateTime? LastSync {
		    get { return lastSync; }
		    set { lastSync = value; }
		}

		[DataMember]
		public virtual DateTime? CacheExpirationDate {
		    get { return cacheExpirationDate; }
		    set { cacheExpirationDate = value; }
		}

		[DataMember]
		public virtual RvmSourceVm SourceVm {
		    get { return sourceVm; }
		    set { sourceVm = value; }
		}

		[DataMember]
		public virtual string RevokingUser {
		    get { return revokingUser; }
		    set { revokingUser = value; }
		}

		[DataMember]
		public virtual DateTime? RevokingTime {
		    get { return revokingTime; }
		    set { revokingTime = value; }
		}

		[DataMember]
		public virtual bool Obsolete { 
			get { return obsolete; } 
			set { obsolete = value; } 
		}

		/// <summary>
		/// Domain, DomainAdmin, AdminPassword, Pattern, Ou, PolicyNames, Reuse, CertTemplate and
		/// RootCaCerts carry no DataMember, so a DataContractSerializer leaves them out; the domain
		/// values can also be read and written as a group through DomainInfo.
		/// </summary>
		public virtual string Domain { 
			get { return domain; } 
			set { domain = value; } 
		}

		public virtual string DomainAdmin {
            get { return domainAdmin; }
            set { domainAdmin = value; }
        }

		public virtual string AdminPassword {
            get { return adminPassword; }
            set { adminPassword = value; }
        }

		public virtual string Pattern {
            get { return pattern; }
            set { pattern = value; }
        }

		public virtual string Ou {
            get { return ou; }
            set { ou = value; }
        }

		public virtual string PolicyNames {
            get { return policyNames; }
            set { policyNames = value; }
        }

		public virtual bool Reuse {
            get { return reuse; }
            set { reuse = value; }
        }

		public virtual string CertTemplate {
            get { return certTemplate; }
            set { certTemplate = value; }
        }

		public virtual bool RootCaCerts {
            get { return rootCaCerts; }
            set { rootCaCerts = value; }
        }

		[DataMember]
		public virtual string DjoinBlob {
			get { return djoinBlob; }
			set { djoinBlob = value; }
		}

		[DataMember]
		public virtual RvmRestriction Restriction {
			get { return restriction; }
			set { restriction = value; }
		}

    	[DataMember]
    	public virtual long? BytesDownloaded {
    		get { return bytesDownloaded; }
    		set { bytesDownloaded = value; }
    	}

    	[DataMember]
    	public virtual long? BytesTotal {
    		get { return bytesTotal; }
    		set { bytesTotal = value; }
    	}

    	[DataMember]
    	public virtual long? SecondsElapsed {
    		get { return secondsElapsed; }
    		set { secondsElapsed = value; }
    	}

    	[DataMember]
    	public virtual int? Retries {
    		get { return retries; }
    		set { retries = value; }
    	}

    	[DataMember]
    	public virtual Ralsalia.Common.Web.RvmInstanceState Mode {
    		// Casts the stored int both ways, so any int round-trips unchanged, even one with no
    		// named RvmInstanceState member.
    		get { return (Ralsalia.Common.Web.RvmInstanceState) mode; }
    		set { mode = (int) value; }
    	}

        [DataMember]
        public virtual string MachineName {
            get { return machineName; }
            set { machineName = value; }
        }

        [DataMember]
        public virtual Int64 MacAddressRangeStart {
            get { return macAddressRangeStart; }
            set { macAddressRangeStart = value; }
        }

        [DataMember]
        public virtual Int64 MacAddressRangeEnd
        {
            get { return macAddressRangeEnd; }
            set { macAddressRangeEnd = value; }
        }
        #region Wrapped properties for specific objects
        /// <summary>
        /// Each get returns a new DomainInfo, so changing its properties does not change this
        /// instance until it is assigned back. MachineName maps to the pattern field, and
        /// DomainMember is derived: true whenever domain is non-empty.
        /// </summary>
        public virtual DomainInfo DomainInfo
		{
			get
			{
				return new DomainInfo()
				{
					DomainName = domain,
					MachineName = pattern,
					User = domainAdmin,
					Password = adminPassword,
					DomainMember = !String.IsNullOrEmpty(domain),
					OU = ou
				};

			}
			set
			{
				// A null value clears all five domain fields, which makes a later get report
				// DomainMember as false.
				if (null == value)
				{
					domain = null;
					domainAdmin = null;
					adminPassword = null;
					pattern = null;
					ou = null;
					return;
				}
				// DomainMember on the incoming object is ignored; membership follows only from
				// DomainName.
				domain = value.DomainName;
				pattern = value.MachineName;
				domainAdmin = value.User;
				adminPassword = value.Password;
				ou = value.OU;
			}
		}
		
		/// <summary>
		/// A snapshot built from the backing fields. The properties BytesDownloaded, BytesTotal,
		/// SecondsElapsed, Retries and Mode above share these same fields.
		/// </summary>
		[DataMember]
		public virtual RvmInstanceStatus Status
		{
			get 
			{
				// Progress is not part of the snapshot; it is kept only in this class.
				return new RvmInstanceStatus() 
				{ 
					BytesDownloaded = bytesDownloaded,
					BytesTotal = bytesTotal,
					SecondsElapsed = secondsElapsed,
					Mode = (Ralsalia.Common.Web.RvmInstanceState) mode,
					Retries = retries
				};
			}
			set
			{
				// Null resets the counters and retries to null and resets mode and progress to 0.
				if (null == value)
				{
					bytesDownloaded = null;
					bytesTotal = null;
					secondsElapsed = null;
					mode = 0;
					retries = null;
					progress = 0;
				} else 
				{
					bytesDownloaded = value.BytesDownloaded;
					bytesTotal = value.BytesTotal;
					secondsElapsed = value.SecondsElapsed;
					mode = (int) value.Mode;
					retries = value.Retries;
					// These cases give a progress of 0: either count is unknown, or the total is 0
					// and would divide by zero.
					if (!bytesDownloaded.HasValue || !bytesTotal.HasValue || 
                        bytesTotal == 0) 
					{
						progress = 0;
					}
				    else
				    {
					    // Integer percent, truncated: 250 of 1000 bytes gives 25000/1000 = 25, and
					    // 999 of 1000 gives 99. Multiplying before dividing keeps precision, and a
					    // downloaded count above the total yields more than 100.
					    progress = (int) ((bytesDownloaded*100)/bytesTotal);
				    }
				}
			}
		}

    	[DataMember]
		public virtual RvmRestrictionSettings RestrictionSettings
		{
			get
			{
				
				// Builds a new settings object from the inherited fields on each call, so edits to
				// it do not reach this instance. Revoked is true if either revoked or Wiped is
				// set. HasDjoin is true when domain is non-empty, rather than being taken from the
				// hasDjoin field. Certificates and UsbRestrictions are not copied into it.
				return new RvmRestrictionSettings()
				{
					ExpirationDate = expirationDate,
					ActivationDate = activationDate,
					UsbPorts = usbPorts,
					AllowSharedFoldersSetting = allowSharedFoldersSetting,
					AllowChangeMemoryAndCpuSettings = allowChangeMemoryAndCpuSettings,
					AllowFileCopyOperations = allowFileCopyOperations,
					AllowFileDragDropOperations = allowFileDragDropOperations,
					AllowOptimizeCpuAndMemory = this.AllowOptimizeCpuAndMemory,
					AllowMultipleInstances = allowMultipleInstances,
					RequirePasswordChange = requirePasswordChange,
					PowerOnPasswordToAd = powerOnPasswordToAd,
					CacheLifetime = cacheLifetime,
					ServerPolling = serverPolling,
					ServerPollingUnits = (TimeUnit) serverPollingUnits,
					ServerUrl = serverUrl,
					ShowWarningMessage = showWarningMsg,
					ExpirationMessage = expirationMsg,
					WarningMessageText = warningMsgText,
					WarningMessageTime = warningMsgTime,
					Version = version,
					Revoked = revoked || Wiped,
                    LastPolicyUpdateTime = this.LastPolicyUpdateTime,
					HasDjoin = !String.IsNullOrEmpty(domain),
					Wiped = Wiped,
                    AllowVirtualSwitch = allowVirtualSwitch,
                    ConnectionType = connectionType,
                    MacAddress = macAddress
				};
			}

			set
			{
				// value must not be null, because the next line dereferences it. The object is
				// kept for ToString, and then each field is copied from it.
				restrictionSettings = value;
				expirationDate = value.ExpirationDate;
				activationDate = value.ActivationDate;
				usbPorts = value.UsbPorts;
				allowSharedFoldersSetting = value.AllowSharedFoldersSetting;
				allowChangeMemoryAndCpuSettings = value.AllowChangeMemoryAndCpuSettings;
				allowFileCopyOperations = value.AllowFileCopyOperations;
				allowFileDragDropOperations = value.AllowFileDragDropOperations;
				allowOptimizeCpuAndMemory = value.AllowOptimizeCpuAndMemory;
				allowMultipleInstances = value.AllowMultipleInstances;
				requirePasswordChange = value.RequirePasswordChange;
				powerOnPasswordToAd = value.PowerOnPasswordToAd;
				cacheLifetime = value.CacheLifetime;
				serverPolling = value.ServerPolling;
				serverPollingUnits = (short) value.ServerPollingUnits;
				serverUrl = value.ServerUrl;
				showWarningMsg = value.ShowWarningMessage;
				expirationMsg = value.ExpirationMessage;
				warningMsgText = value.WarningMessageText;
				warningMsgTime = value.WarningMessageTime;
				version = value.Version;
				// Revoked is stored as given. Writing back a settings object read from a wiped
				// instance therefore sets revoked to true, because the getter reported revoked ||
				// Wiped.
				revoked = value.Revoked;
				// DateTime.MinValue in the incoming object counts as unset and keeps the current
				// time, which the constructor seeds with UtcNow; any other value replaces it.
				LastPolicyUpdateTime = value.LastPolicyUpdateTime.Equals(DateTime.MinValue)? LastPolicyUpdateTime : value.LastPolicyUpdateTime;
                Wiped = value.Wiped;
                AllowVirtualSwitch = value.AllowVirtualSwitch;
                ConnectionType = value.ConnectionType;
                macAddress = value.MacAddress;
            }
		}
    
    	[DataMember]
        public virtual BaseImage BaseImage {
            get { return baseImage; }
            set { baseImage = value; }
        }

        [DataMember]
        public virtual Policy UploadPolicy {
            get { return uploadPolicy; }
            set { uploadPolicy = value; }
        }

        [DataMember]
        public virtual ICollection<BaseImage> AppLayers {
            get { return appLayers; }
            set { appLayers = value; }
        }

        [DataMember]
        public virtual PvdId PvdId {
            // Wraps the raw id in a new PvdId on each get; null means no value in both directions,
            // and the setter keeps only value.Id.
            get { 
				if (pvdId.HasValue)
				{
					return new PvdId(pvdId.Value); 	
				}
				return null;
			}
            set { pvdId = (null == value) ? null : (long?)value.Id; }
        }
        #endregion
		
		[DataMember]
		public virtual string EncryptionKey { 
			get { return encryptionKey; } 
			set { encryptionKey = value; } 
		}

        protected RvmInstanceBase() {
            // Starts AppLayers as an empty set so callers can add to it without a null check, and
            // stamps lastPolicyUpdateTime with the current UTC time.
            appLayers = new HashSet<BaseImage>();
            lastPolicyUpdateTime = DateTime.UtcNow;
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            // Status here is the freshly built snapshot, so it prints through
            // RvmInstanceStatus.ToString; the restriction settings print the last object passed to
            // the RestrictionSettings setter, or empty text if it was never set.
            sb.AppendFormat("[id={0}, guid={1}, user={2}, status={3}, progress={4}, " + 
                "lastSync={5} , sourceVm={6}, restriction={7}, revoked={8}, " + 
                "revokingUser={9}, revokingTime={10}, baseImage={11}, uploadPolicy={12}, " + 
                "appLayers={13}, cacheExpirationDate={14}, wiped:{15}, restriction={16}, macAddress={17}]", 
                ID, guid, user, Status, progress,
                lastSync, sourceVm, restrictionSettings, revoked,
                revokingUser, revokingTime, baseImage, uploadPolicy,
                appLayers, cacheExpirationDate, wiped, restriction, macAddress);
            return sb.ToString();
        }

        public virtual bool Equals(RvmInstanceBase other) {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Identity is the pair of id and guid; no other field takes part.
            return other.id == id && other.guid == guid;
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The exact runtime type must be RvmInstance; any other type, including other
            // subclasses of this class, compares unequal.
            if (obj.GetType() != typeof(RvmInstance))
                return false;
            return Equals((RvmInstanceBase) obj);
        }

        public override int GetHashCode() {
            // Combines the same two fields that Equals compares, so equal instances get equal hash
            // codes.
            int hashCode = id.GetHashCode();
            hashCode = (hashCode*397) ^ guid.GetHashCode();
            return hashCode;
        }
	}
}
