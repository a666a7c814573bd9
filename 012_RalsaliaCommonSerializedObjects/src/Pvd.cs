using System;
using System.Collections.Generic;


namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Contains the details of the image that the PVD should have when 
    /// when it completed enforcing. Additional metadata, 
    /// such as the time of the enforce command
    /// </summary>
    public class Pvd
    {
        // A unique identifier for this class
        private long id;
	    
        // Represents the Unique Pvd Name seen across the system
        private string name;

        // The policy (label) which was assigned to this PVD
        private Policy policy;

        /// <summary>
        /// The BaseImage that this PVD currently has (last enforce)
        /// </summary>
        private BaseImage pendingBaseImage;

        /// <summary>
        /// The BaseImage that this PVD is enforced with now
        /// </summary>
        private BaseImage actualBaseImage;

        /// <summary>
        /// The time when the enforce command was issued
        /// </summary>
        private DateTime? enforceTimestamp;

        private Container container;

        // The version of the machine LayerCache;
        private int machineVersionMajor;
        
        /// <summary>
        /// Kept apart from the major part so each can be set through its own property.
        /// MachineVersion combines the two.
        /// </summary>
        private int machineVersionMinor;

        // The last upload commit which was successfully uploaded
        private UploadCommit uploadCommit;

        // The last uplad commit time for this PVD;
        private DateTime? lastUploadTime;

        // number of files in the pvd
        private long pvdFileCount;

        // total space which the pvd takes 
        private long pvdByteCount;

        // total actual space taken by all files in efs refrenced by layers in the pvd 
        private long pvdEfsByteCount;

        // number of files in efs refrenced by layers in the pvd 
        private long pvdEfsFileCount;

        // Whether this PVD is going to be removed
        private bool pendingRemoval;

        // Whether this PVD is a reference PVD
        private bool reference;

        // How many times there were uploads from this PVD during the whole process of enforcement.
        // When the enforcement is not allow to complete, and the number of uploaded files were huge, this one will
        // take enormous values, because the enforcement eventually fails, and never started new enforcement for this PVD.
        private int uploadCounter;

        /// <summary>
        /// Contains all the collections that this PVD is member of 
        /// </summary>
        private ICollection<Collection> collections;
        // Fixed length of 26. indicates which drives letters are monitor inside this PVD
        private string pvdDriveLetters;

        // Representing the MACHINE's(VM) OS (XP or Windows7)
        private int osVersion;

        // Keep OS License type
        private string osLicenseType;

        // Vendor, as reported by WMI with no postfix parsing. Partial, and comes from sysmon file for now
        private string vendor;

        // Is this machine a laptop, from sysmon file
        private bool? laptop;

        // Info as seen in SPS client
        // This info is part of the SPS MONITORING, thus Reference members
        private string domainInfo;
        private string securityProducts;
        private DateTime? minimalSetTime;
        private DateTime? pendingDriversTime;

        /// <summary>
        /// Plain IDs held beside the PendingBaseImage, ActualBaseImage and Policy references.
        /// Setting one side does not update the other. ToString, Equals and GetHashCode read only
        /// these IDs.
        /// </summary>
        private int pendingBaseImageID;
        private int actualBaseImageID;

        private int policyID;

        /// <summary>
        /// Raw value behind PendingBiRulesId. A null BIRulesId is stored as BIRulesId.InvalidId.Id.
        /// </summary>
        private int pendingBiRulesId;

        private int actualBiRulesId;

        // an addition to the database used
        // for displaying the compliance with the policy statistic
        private int compliance;

        /// <summary>
        /// Held as a long and exposed as the ActionFlags enum. ToString prints this raw number, not
        /// the flag names.
        /// </summary>
        private long actionFlags;

        private Volume volume;
        
        private ICollection<Assignment> assignments;
        private ICollection<CvdBaseImageRelation> appLayers;
        private string pendingRestoreToken;
        private string confirmedRestoreToken;

        // comment in the pvd
        private string comment;
        // Comment time
        private DateTime? commentDate;
        private string commentName;

        private ICollection<CvdUserProfile> users;

        private bool blockWebAccess;

        private DateTime? assignDate; // used at client side only
        private DateTime? archiveDate;
        private string lastUser;
        private string guid;
        private string bios;

        // This field represents the machine unique ID (Accelops GUID, or VM Id).
        // It is generated in the client just like the Guid member and is supposed to be unique in the world.
        // Usually when duplicate machines are stored in the DB, they share the same GUID, but not the UniqueId.
        // The AccelOps GUID is supposed to be unique, and is provided on every upload
        private string agn;

        // Backup 2.0 - Instance Id for RVM machines, identifies the machine instance for CVDs to backup to.
        private string rvmInstanceId;

        private DateTime? lastScanTime;
        private DateTime? lastScanTryTime;
        private bool pendingIntegrityCheck;
        private bool pendingScanCheck;
        private int lastCvdUpdateProtocolVersion;
        private bool alarmTriggered;

        /// <summary>
        /// This is the BaseImage version that the machine has (None for invalid machine)
        /// </summary>
        public virtual ImageVersion MachineVersion
        {
            // Builds a new ImageVersion on every read. To change the stored version, assign
            // through the setter.
            get { return new ImageVersion(machineVersionMajor, machineVersionMinor); }
            set
            {
                // The value must be non-null. Only Major and Minor are kept.
                machineVersionMajor = value.Major;
                machineVersionMinor = value.Minor;
            }
        }

        public virtual BIRulesId PendingBiRulesId
        {
            // Never returns null. An unset id still comes back wrapped.
            get { return new BIRulesId(pendingBiRulesId); }
            // Null is stored as the InvalidId value, so a later read yields a wrapper around
            // InvalidId.Id, not null.
            set { pendingBiRulesId = value == null ? BIRulesId.InvalidId.Id : value.Id; }
        }

        public virtual BIRulesId ActualBiRulesId
        {
            get { return new BIRulesId(actualBiRulesId); }
            set { actualBiRulesId = value == null ? BIRulesId.InvalidId.Id : value.Id; }
        }

        public Pvd()
        {
            // Start from ImageVersion.DefaultVersion instead of the zeroed field values, so a new
            // Pvd reports the default machine version until one is set.
            machineVersionMajor = ImageVersion.DefaultVersion.Major;
            machineVersionMinor = ImageVersion.DefaultVersion.Minor;
            alarmTriggered = false;
        }

        /// <summary>
        /// Compliance - the result of the database call GetBaseImageCompliance
        /// </summary>
        public virtual int Compliance
        {
            get { return compliance; }
            set { compliance = value; }
        }
        /// <summary>
        /// The ID of the BaseImage this PVD should currently have
        /// </summary>
        public virtual int PendingBaseImageID
        {
            get { return pendingBaseImageID; }
            set { pendingBaseImageID = value; }
        }

        /// <summary>
        /// The ID of the BaseImage which was assigned during the last successful enforce
        /// </summary>
        public virtual int ActualBaseImageID
        {
            get { return actualBaseImageID; }
            set { actualBaseImageID = value; }
        }

        /// <summary>
        /// The PolicyID which was associated with this machine at the last enforcement
        /// </summary>
        public virtual int PolicyID
        {
            get { return policyID; }
            set { policyID = value; }
        }

        /// <summary>
        /// Represents the unique PVD Name across the system in this format:
        /// <MAC or IP>_<MD4 of NetBios Name>_<HDD Serial Number>
        /// </summary>
        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// The PolicyID which needs to be enforced on this PVD. ("pending" poli)
        /// </summary>
        public virtual Policy Policy
        {
            get { return policy; }
            set { policy = value; }
        }

        /// <summary>
        /// Designates the OS version, as transmitted by the client.
        /// </summary>
        public virtual int OSVersion
        {
            get { return osVersion; }
            set { osVersion = value; }
        }

        /// <summary>
        /// Designates the OS license type, if the os support W7 , else null.
        /// </summary>
        public virtual string OSLicenseType
        {
            get { return osLicenseType; }
            set { osLicenseType = value; }
        }

        /// <summary>
        /// True - if the machine is a laptop (from sysmon), false for desktop, and null for unknown value (or non supported desktop).
        /// </summary>
        public virtual bool? Laptop
        {
            get { return laptop; }
            set { laptop = value; }
        }

        /// <summary>
        /// Writable Layer Container which this PVD wants to get attached
        /// The local Container contains the identifier for Writable layer that backs this instance PVD
        /// </summary>
        public virtual Container Container
        {
            get { return container; }
            set { container = value; }
        }

        /// <summary>
        /// Get the BaseImage object which is (should be after enforce) assigned to this PVD
        /// </summary>
        public virtual BaseImage PendingBaseImage
        {
            get { return pendingBaseImage; }
            set { pendingBaseImage = value; }
        }

        /// <summary>
        /// The base image this PVD is actually enforced with
        /// </summary>
        public virtual BaseImage ActualBaseImage
        {
            get { return actualBaseImage; }
            set { actualBaseImage = value; }
        }

        /// <summary>
        /// Timestamp of the last enforcement command
        /// </summary>
        public virtual DateTime? EnforceTimestamp
        {
            get { return enforceTimestamp; }
            set { enforceTimestamp = value; }
        }
     
        /// <summary>
        /// Get/Sets the major part of the machine LayerCache version 
        /// </summary>
        public virtual int MachineVersionMajor
        {
            get { return machineVersionMajor; }
            set { machineVersionMajor = value; }
        }

        /// <summary>
        /// Gets/Sets the minor part of the machine LayerCache version 
        /// </summary>
        public virtual int MachineVersionMinor
        {
            get { return machineVersionMinor; }
            set { machineVersionMinor = value; }
        }

        /// <summary>
        /// The last successful upload Commit  
        /// </summary>
        public virtual UploadCommit UploadCommit
        {
            get { return uploadCommit; }
            set { uploadCommit = value; }
        }

        public virtual PvdId PvdId
        {
            // Wraps the long id in a new PvdId on each read. The setter reads value.Id, so it
            // needs a non-null value.
            get { return new PvdId(id); }
            set { id = value.Id; }
        }

        /// <summary>
        /// Returns the collection which this Pvd is part of
        /// </summary>
        public virtual ICollection<Collection> Collections
        {
            get { return collections; }
            set { collections = value; }
        }

        public virtual ICollection<Assignment> Assignments
        {
            get { return assignments; }
            set { assignments = value; }
        }

        public virtual ICollection<CvdBaseImageRelation> AppLayers
        {
            get { return appLayers; }
            set { appLayers = value; }
        }

        public virtual int UploadCounter
        {
            get { return uploadCounter; }
            set { uploadCounter = value; }
        }

        /// <summary>
        /// Helper method which creates a PolicyIdentifier object from the 
        /// Policy member
        /// </summary>
        public virtual PolicyIdentifier PolicyIdentifier
        {
            get
            {
                if (policy != null)
                {
                    return policy.GetPolicyIdentifier();
                }

                // No Policy attached means no identifier.
                return null;
            }
            set
            {
                // A missing Policy is created here, so setting a PolicyIdentifier always leaves a
                // Policy behind.
                if (policy == null)
                {
                    policy = new Policy();
                }

                // The value must be non-null. Only PolicyId and the major/minor version are
                // copied; the Policy's ID and FactoryVersion keep their previous values (0 on a
                // newly created one). Clone shares the Policy object, so setting this on a clone
                // also changes the source Pvd's policy.
                policy.PolicyId = value.ID;
                policy.MajorVersion = value.Version.Major;
                policy.MinorVersion = value.Version.Minor;
            }
        }

        /// <summary>
        /// Get/Sets the last upload time (when contained was committed to cache)
        /// </summary>
        public virtual DateTime? LastUploadTime
        {
            get { return lastUploadTime; }
            set { lastUploadTime = value; }
        }

        /// <summary>
        /// Gets/Sets the drive letters which are being monitored on the client machine
        /// </summary>
        public virtual string PvdDriveLetters
        {
            get { return pvdDriveLetters; }
            set { pvdDriveLetters = value; }
        }

        /// <summary>
        /// Gets/sets the vendor, as reported by WMI with no Windows name postfix.
        /// </summary>
        public virtual string MachineVendorName
        {
            get { return vendor; }
            set { vendor = value; }
        }

        public virtual long PvdFileCount
        {
            get { return pvdFileCount; }
            set { pvdFileCount = value; }
        }

        public virtual long PvdByteCount
        {
            get { return pvdByteCount; }
            set { pvdByteCount = value; }
        }

        public virtual long PvdEfsByteCount
        {
            get { return pvdEfsByteCount; }
            set { pvdEfsByteCount = value; }
        }

        public virtual long PvdEfsFileCount
        {
            get { return pvdEfsFileCount; }
            set { pvdEfsFileCount = value; }
        }

        public virtual bool PendingRemoval
        {
            get { return pendingRemoval; }
            set { pendingRemoval = value; }
        }

        public virtual bool Reference
        {
            get { return reference; }
            set { reference = value; }
        }

        public virtual ActionFlags ActionFlags
        {
            get { return (ActionFlags)actionFlags; }
            set { actionFlags = (int)value; }
        }

        public virtual Volume Volume
        {
            get { return volume;}
            set { volume = value;}
        }

        public virtual string PendingRestoreToken
        {
            get { return pendingRestoreToken; }
            set { pendingRestoreToken = value; }
        }

        public virtual string ConfirmedRestoreToken
        {
            get { return confirmedRestoreToken; }
            set { confirmedRestoreToken = value; }
        }

        /// <summary>
        /// Pvd's Comment (up to 120 chars)
        /// </summary>
        public virtual string Comment
        {
            get { return comment; }
            set { comment = value; }
        }
        /// <summary>
        /// Pvd's Comment Date
        /// </summary>
        public virtual DateTime? CommentDate
        {
            get { return commentDate; }
            set { commentDate = value; }
        }
        /// <summary>
        /// Pvd's comment's username
        /// </summary>
        public virtual string CommentName
        {
            get { return commentName; }
            set { commentName = value; }
        }
        /// <summary>
        /// The profiles of the users which are logged in the machine
        /// </summary>
        public virtual ICollection<CvdUserProfile> Users
        {
            get { return users; }
            set { users = value; }
        }

        /// <summary>
        /// Block the CVD from web access, true - block web access, false - allowing web access to the CVD
        /// </summary>
        public virtual bool BlockWebAccess
        {
            get { return blockWebAccess; }
            set { blockWebAccess = value; }
        }

        /// <summary>
        /// Machine domain information
        /// </summary>
        public virtual string DomainInfo
        {
            get { return domainInfo; }
            set { domainInfo = value; }
        }
        /// <summary>
        /// Security Products running on the machine
        /// </summary>
        public virtual string SecurityProducts
        {
            get { return securityProducts; }
            set { securityProducts = value; }
        }

        /// <summary>
        /// Last time that the minimal set was download completely
        /// </summary>
        public virtual DateTime? MinimalSetTime
        {
            get { return minimalSetTime; }
            set { minimalSetTime = value; }
        }

        public virtual DateTime? PendingDrivers
        {
            // Holds a timestamp, backed by pendingDriversTime.
            get { return pendingDriversTime; }
            set { pendingDriversTime = value; }
        }

        public virtual DateTime? AssignDate
        {
            get { return assignDate; }
            set { assignDate = value; }
        }

        public virtual DateTime? ArchiveDate
        {
            get { return archiveDate; }
            set { archiveDate = value; }
        }

        public virtual string LastUser
        {
            get { return lastUser; }
            set { lastUser = value; }
        }

        public virtual string Guid
        {
            get { return guid; }
            set { guid = value; }
        }

        public virtual string Bios
        {
            get { return bios; }
            set { bios = value; }
        }

        public virtual string UniqueId
        {
            // Backed by agn. See that field's comment for how it differs from Guid.
            get { return agn; }
            set { agn = value; }
        }

        /// <summary>
        /// Backup 2.0 Instance Id, valid only for RVM CVDs
        /// </summary>
        public virtual string RvmInstanceId
        {
            get { return rvmInstanceId;}
            set { rvmInstanceId = value; }
        }


        /// <summary>
        /// Time of last anti virus scan
        /// </summary>
        public virtual DateTime? LastScanTime
        {
            get { return lastScanTime; }
            set { lastScanTime = value; }
        }

        /// <summary>
        /// Last try to scan time
        /// </summary>
        public virtual DateTime? LastScanTryTime
        {
            get { return lastScanTryTime; }
            set { lastScanTryTime = value; }
        }

        public virtual bool PendingIntegrityCheck
        {
            get { return pendingIntegrityCheck; }
            set { pendingIntegrityCheck = value; }
        }

        public virtual bool PendingScanCheck
        {
            get { return pendingScanCheck; }
            set { pendingScanCheck = value; }
        }

        public virtual int LastCvdUpdateProtocolVersion
        {
            get { return lastCvdUpdateProtocolVersion; }
            set { lastCvdUpdateProtocolVersion = value; }
        }

        /// <summary>
        /// Does the pvd have triggered backup alrem.
        /// </summary>
        public virtual bool AlarmTriggered
        {
            get { return alarmTriggered; }
            set { alarmTriggered = value; }
        }

        public override string ToString()
        {
            string pendingBaseImageIDStr, actualBaseImageIDStr, policyIDStr;
            // Uses the stored IDs rather than the referenced objects, so formatting needs only
            // this object's own fields.
            pendingBaseImageIDStr = PendingBaseImageID.ToString();
            actualBaseImageIDStr = ActualBaseImageID.ToString();
            policyIDStr = PolicyID.ToString();
            return string.Format("[id={0},policy={1},bi={2},actualBI={3},machine={4},actionFlags={5}]",PvdId,policyIDStr,pendingBaseImageIDStr,actualBaseImageIDStr,MachineVersion,actionFlags);
        }

        /// <summary>
        /// A Pvd's identity is only the id, the pending and actual base image IDs, the machine
        /// version and the policy ID. Names, counters, timestamps and references are ignored. PvdId
        /// and MachineVersion are new objects on each read, so the comparison relies on their own
        /// Equals.
        /// </summary>
        private bool Equals(Pvd obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            return Equals(obj.PvdId, PvdId) && Equals(obj.PendingBaseImageID, PendingBaseImageID) && Equals(obj.ActualBaseImageID, ActualBaseImageID) && Equals(obj.MachineVersion, MachineVersion) && Equals(obj.PolicyID, PolicyID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // The is check accepts derived types too, so a subclass instance with the same key
            // fields compares equal.
            if (!(obj is Pvd))
            {
                return false;
            }
            return Equals((Pvd)obj);
        }

        /// <summary>
        /// Hashes the same five values that Equals compares, so a field added to one must be added
        /// to the other. int.GetHashCode returns the value itself, so with a PvdId hash h and
        /// PendingBaseImageID 5 the second step is h*397 ^ 5.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int result = PvdId.GetHashCode();
                result = (result * 397) ^ PendingBaseImageID.GetHashCode();
                result = (result * 397) ^ ActualBaseImageID.GetHashCode();
                result = (MachineVersion != null) ? ((result * 397) ^ MachineVersion.GetHashCode()) : result;
                result = (result * 397) ^ PolicyID.GetHashCode();
                return result;
            }
        }

        /// <summary>
        /// Shallow copy: Policy, the base images, Container, UploadCommit and Volume are shared
        /// with the source, not duplicated. The defaults set by the constructor are overwritten by
        /// the copied fields.
        /// </summary>
        public virtual Pvd Clone()
        {
            // The initializer sets private fields directly, so no property setter logic runs
            // during the copy.
            return new Pvd
                       {
                           id = id,
                           name= name,
                           policy = policy,
                           pendingBaseImage = pendingBaseImage,
                           actualBaseImage = actualBaseImage,
                           enforceTimestamp = enforceTimestamp,
                           container = container,
                           machineVersionMajor = machineVersionMajor,
                           machineVersionMinor = machineVersionMinor,
                           uploadCommit = uploadCommit,
                           lastUploadTime = lastUploadTime,
                           pvdFileCount = pvdFileCount,
                           pvdByteCount = pvdByteCount,
                           pvdEfsByteCount = pvdEfsByteCount,
                           pvdEfsFileCount = pvdEfsFileCount,
                           pendingRemoval = pendingRemoval,
                           reference = reference,
                           uploadCounter = uploadCounter,
                           pvdDriveLetters = pvdDriveLetters,
                           osVersion = osVersion,
                           osLicenseType = osLicenseType,
                           vendor = vendor,
                           laptop = laptop,
                           domainInfo = domainInfo,
                           securityProducts = securityProducts,
                           minimalSetTime = minimalSetTime,
                           pendingDriversTime = pendingDriversTime,
                           pendingBaseImageID = pendingBaseImageID,
                           actualBaseImageID = actualBaseImageID,
                           policyID = policyID,
                           pendingBiRulesId = pendingBiRulesId,
                           actualBiRulesId = actualBiRulesId,
                           compliance = compliance,
                           actionFlags = actionFlags,
                           volume = volume,
                           pendingRestoreToken = pendingRestoreToken,
                           confirmedRestoreToken = confirmedRestoreToken,
                           comment = comment,
                           commentDate = commentDate,
                           commentName = commentName,
                           blockWebAccess = blockWebAccess,
                           assignDate = assignDate,
                           archiveDate = archiveDate,
                           lastUser = lastUser,
                           guid = guid,
                           bios = bios,
                           lastCvdUpdateProtocolVersion = lastCvdUpdateProtocolVersion,
                           alarmTriggered = alarmTriggered,
                           agn = agn,
                           rvmInstanceId = rvmInstanceId,
                           lastScanTime = lastScanTime,
                           lastScanTryTime = lastScanTryTime,
                           pendingIntegrityCheck = pendingIntegrityCheck,
                           pendingScanCheck = pendingScanCheck,
                           collections = collections
                           
                       };
        }

        }
}
