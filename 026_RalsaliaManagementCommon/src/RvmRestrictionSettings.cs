/*
 * Holds the restriction policy applied to an instance: activation and expiration dates, device and
 * file-operation permissions, server polling, warning messages, revocation and wipe flags,
 * certificates and USB rules. The fields are protected so that derived classes such as
 * RvmInstanceBase can read and write them directly when they build grouped views. The KnownType
 * and XmlInclude attributes let data-contract and XML serializers accept the two listed derived
 * types wherever this type is declared. Equality compares a chosen set of policy fields with a
 * one-second tolerance on the two dates, and the hash code mixes a similar set of fields.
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
	[Serializable]
	[DataContract]
    [KnownType(typeof(RvmRestriction))]
    [KnownType(typeof(RvmInstance))]
    [XmlInclude(typeof(RvmRestriction))]
    [XmlInclude(typeof(RvmInstance))]
	public class RvmRestrictionSettings : RvmObject
	{
        /// <summary>
        /// Both dates are compared in Equals to within one second through AreDatesEqual, not
        /// exactly.
        /// </summary>
        protected DateTime expirationDate;
        protected DateTime activationDate;
        protected int usbPorts;
        protected bool allowSharedFoldersSetting;
        protected bool allowChangeMemoryAndCpuSettings;
        protected bool allowFileCopyOperations;
        protected bool allowFileDragDropOperations;
        protected bool allowMultipleInstances;
        protected bool allowOptimizeCpuAndMemory;
        protected bool requirePasswordChange;
        protected bool powerOnPasswordToAd;
        protected long serverPolling;
        /// <summary>
        /// Stored as a short and exposed as TimeUnit through ServerPollingUnits.
        /// </summary>
        protected short serverPollingUnits;
        protected int cacheLifetime;
        protected string serverUrl;
        protected string expirationMsg;
        protected bool showWarningMsg;
        protected string warningMsgText;
        /// <summary>
        /// Null means no warning time is set; Equals treats two nulls as equal, and the hash uses 1
        /// for null.
        /// </summary>
        protected int? warningMsgTime;
        protected int version;
        protected bool revoked;
        /// <summary>
        /// RvmInstanceBase seeds this with its creation time and keeps it whenever an incoming
        /// settings object carries DateTime.MinValue.
        /// </summary>
        protected DateTime lastPolicyUpdateTime;
        /// <summary>
        /// Stored as given here, while RvmInstanceBase.RestrictionSettings reports HasDjoin from
        /// the domain instead of from this field.
        /// </summary>
        protected bool hasDjoin;
        /// <summary>
        /// The certificate and USB-restriction lists start as null; nothing in this class creates
        /// them, and they are not compared, hashed or printed.
        /// </summary>
        protected IList<Certificate> certificates;
        protected bool wiped;
        protected IList<RvmUsbRestriction> usbRestrictions;
        protected bool allowVirtualSwitch;
        protected int connectionType;
        protected Int64? macAddress;

		[DataMember]
		public virtual System.DateTime ExpirationDate {
            get { return expirationDate; }
            set { expirationDate = value; }
        }

        [DataMember]
        public virtual System.DateTime ActivationDate {
            get { return activationDate; }
            set { activationDate = value; }
        }

        [DataMember]
        public virtual int UsbPorts {
            get { return usbPorts; }
            set { usbPorts = value; }
        }

        [DataMember]
        public virtual bool AllowSharedFoldersSetting {
            get { return allowSharedFoldersSetting; }
            set { allowSharedFoldersSetting = value; }
        }

        [DataMember]
        public virtual bool AllowChangeMemoryAndCpuSettings {
            get { return allowChangeMemoryAndCpuSettings; }
            set { allowChangeMemoryAndCpuSettings = value; }
        }

        [DataMember]
        public virtual bool AllowFileCopyOperations {
            get { return allowFileCopyOperations; }
            set { allowFileCopyOperations = value; }
        }

        [DataMember]
        public virtual bool AllowFileDragDropOperations {
            get { return allowFileDragDropOperations; }
            set { allowFileDragDropOperations = value; }
        }

        [DataMember]
        public virtual bool AllowMultipleInstances {
            get { return allowMultipleInstances; }
            set { allowMultipleInstances = value; }
        }

        [DataMember]
        public virtual bool AllowOptimizeCpuAndMemory {
            get { return allowOptimizeCpuAndMemory; }
            set { allowOptimizeCpuAndMemory = value; }
        }

		[DataMember]
		public virtual bool RequirePasswordChange {
            get { return requirePasswordChange; }
            set { requirePasswordChange = value; }
        }

        [DataMember]
        public virtual bool PowerOnPasswordToAd {
            get { return powerOnPasswordToAd; }
            set { powerOnPasswordToAd = value; }
        }

		[DataMember]
		public virtual long ServerPolling {
            get { return serverPolling; }
            set { serverPolling = value; }
        }

		[DataMember]
		public virtual TimeUnit ServerPollingUnits {
            // Casts both ways, so a stored value round-trips even if it has no named TimeUnit
            // member.
            get { return (TimeUnit) serverPollingUnits; }
            set { serverPollingUnits = (short) value; }
        }

		[DataMember]
		public virtual int CacheLifetime {
            get { return cacheLifetime; }
            set { cacheLifetime = value; }
        }
		
		[DataMember]
		public virtual string ServerUrl {
            get { return serverUrl; }
            set { serverUrl = value; }
        }

		[DataMember]
		public virtual string ExpirationMessage {
            get { return expirationMsg; }
            set { expirationMsg = value; }
        }

		[DataMember]
		public virtual bool ShowWarningMessage {
            get { return showWarningMsg; }
            set { showWarningMsg = value; }
        }

		[DataMember]
		public virtual string WarningMessageText {
            get { return warningMsgText; }
            set { warningMsgText = value; }
        }

		[DataMember]
		public virtual int? WarningMessageTime {
            get { return warningMsgTime; }
            set { warningMsgTime = value; }
        }

		[DataMember]
		public virtual int Version { 
            get { return version; } 
            set { version = value; } 
        }

		[DataMember]
		public virtual bool Revoked {
            get { return revoked; }
            set { revoked = value; }
        }

		[DataMember]
		public virtual bool Wiped {
            get { return wiped; }
            set { wiped = value; }
        }

        [DataMember]
        public virtual IList<RvmUsbRestriction> UsbRestrictions {
            get { return usbRestrictions; }
            set { usbRestrictions = value; }
        }

        [DataMember]
        public virtual DateTime LastPolicyUpdateTime {
            get { return lastPolicyUpdateTime; }
            set { lastPolicyUpdateTime = value; }
        }

        [DataMember]
        public virtual bool HasDjoin
        {
            get { return hasDjoin; }
            set { hasDjoin = value; }
        }

        [DataMember]
        public virtual IList<Certificate> Certificates
        {
            get { return certificates; }
            set { certificates = value; }
        }

        [DataMember]
        public bool AllowVirtualSwitch
        {
            get { return allowVirtualSwitch; }
            set { allowVirtualSwitch = value; }
        }

        [DataMember]
        public int ConnectionType
        {
            get { return connectionType; }
            set { connectionType = value; }
        }

        [DataMember]
        public virtual Int64? MacAddress
        {
            get { return macAddress; }
            set { macAddress = value; }
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            // Placeholders are matched by index, not by position in the text. powerOnPasswordToAd
            // is the eighteenth argument, so it prints through {17} even though that placeholder
            // appears seventh in the text.
            sb.AppendFormat("[RvmRestrictionSettings: " +
                            "expirationDate={0}, activationDate={1}, usbPorts={2}, " +
                            "allowFileCopyOperations={3}, allowFileDragDropOperations={4}, " +
                            "allowMultipleInstances={5}, requirePasswordChange={6}, " +
                            "powerOnPasswordToAd={17}, serverPolling={7}, " +
                            "cacheLifetime={8}, serverUrl={9}, expirationMessage={10}, " +
                            "showWarningMessage={11}, warningMessageText={12}, " +
                            "warningMessageTime={13}, version={14}, allowChangeMemoryAndCpuSettings{15}, " +
                            "allowSharedFoldersSetting={16}, allowOptimizeCpuAndMemory={18}" +
                            ", allowVirtualSwitch={19}, connectionType={20}]",
                            expirationDate, activationDate, usbPorts, allowFileCopyOperations,
                            allowFileDragDropOperations, allowMultipleInstances,
                            requirePasswordChange, serverPolling, cacheLifetime,
                            serverUrl, expirationMsg, showWarningMsg, warningMsgText,
                            warningMsgTime, version, allowChangeMemoryAndCpuSettings, allowSharedFoldersSetting,
                            powerOnPasswordToAd,
                            allowOptimizeCpuAndMemory, allowVirtualSwitch, connectionType);
            return sb.ToString();
        }

        public virtual bool Equals(RvmRestrictionSettings other) {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Compares field values, not identity. Dates match within a second, strings use
            // object.Equals so two nulls match, and warningMsgTime matches when both are null.
            // revoked, wiped, hasDjoin, lastPolicyUpdateTime, macAddress, certificates and
            // usbRestrictions take no part, so two settings that differ only in those compare
            // equal.
            return AreDatesEqual(other.expirationDate, expirationDate) &&
                   AreDatesEqual(other.activationDate, activationDate) &&
                   other.usbPorts == usbPorts &&
                   other.allowFileCopyOperations == allowFileCopyOperations &&
                   other.allowSharedFoldersSetting == allowSharedFoldersSetting &&
                   other.allowChangeMemoryAndCpuSettings == allowChangeMemoryAndCpuSettings &&
                   other.allowFileDragDropOperations == allowFileDragDropOperations &&
                   other.allowMultipleInstances == allowMultipleInstances &&
                   other.requirePasswordChange == requirePasswordChange &&
                   other.powerOnPasswordToAd == powerOnPasswordToAd &&
                   other.serverPolling == serverPolling &&
                   other.cacheLifetime == cacheLifetime &&
                   Equals(other.serverUrl, serverUrl) &&
                   other.serverPollingUnits == serverPollingUnits &&
                   Equals(other.expirationMsg, expirationMsg) &&
                   other.showWarningMsg == showWarningMsg &&
                   Equals(other.warningMsgText, warningMsgText) &&
                   other.warningMsgTime == warningMsgTime &&
                   other.allowVirtualSwitch == allowVirtualSwitch &&
                   other.allowVirtualSwitch == allowVirtualSwitch &&
                   other.connectionType == connectionType &&
                   other.connectionType == connectionType &&
                   other.version == version &&
                   other.allowOptimizeCpuAndMemory == allowOptimizeCpuAndMemory;
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Only an exact RvmRestrictionSettings passes. An RvmRestriction or RvmInstance
            // compares unequal here even with matching fields, while the typed overload above
            // would accept them.
            if (obj.GetType() != typeof(RvmRestrictionSettings))
                return false;
            return Equals((RvmRestrictionSettings) obj);
        }

        public override int GetHashCode() {
            // Each step multiplies by 397 and XORs in one field's hash; in an unchecked context
            // the products wrap around on overflow instead of throwing.
            int hashCode = expirationDate.GetHashCode();
            hashCode = (hashCode*397) ^ activationDate.GetHashCode();
            // + binds tighter than ^, so each of these lines XORs hash*397 with the field's hash
            // plus one. A running hash of 10 with usbPorts 2 gives 3970 ^ 3 = 3969; a bool hashes
            // to 1 or 0, so a true flag contributes 2 and a false flag contributes 1.
            hashCode = (hashCode*397) ^ usbPorts.GetHashCode() + 1;
            hashCode = (hashCode*397) ^ allowSharedFoldersSetting.GetHashCode() + 1;
            hashCode = (hashCode*397) ^ allowChangeMemoryAndCpuSettings.GetHashCode() + 1;
            hashCode = (hashCode*397) ^ allowFileCopyOperations.GetHashCode() + 1;
            hashCode = (hashCode*397) ^ allowOptimizeCpuAndMemory.GetHashCode() + 1;
            hashCode = (hashCode*397) ^ connectionType.GetHashCode() + 1;
            hashCode = (hashCode*397) ^ allowVirtualSwitch.GetHashCode() + 1;
            hashCode = (hashCode*397) ^ allowFileDragDropOperations.GetHashCode() + 1;
            hashCode = (hashCode*397) ^ allowMultipleInstances.GetHashCode() + 1;
            hashCode = (hashCode*397) ^ requirePasswordChange.GetHashCode() + 1;
            hashCode = (hashCode*397) ^ powerOnPasswordToAd.GetHashCode() + 1;
            hashCode = (hashCode*397) ^ serverPolling.GetHashCode();
            hashCode = (hashCode*397) ^ serverPollingUnits.GetHashCode();
            // Null strings, like a null warningMsgTime further down, contribute the constant 1
            // instead of a value hash.
            hashCode = (hashCode*397) ^ (serverUrl != null ? serverUrl.GetHashCode() : 1);
            hashCode = (hashCode*397) ^ cacheLifetime.GetHashCode();
            hashCode = (hashCode*397) ^ (expirationMsg != null ? expirationMsg.GetHashCode() : 1);
            hashCode = (hashCode*397) ^ showWarningMsg.GetHashCode();
            hashCode = (hashCode*397) ^ (warningMsgText != null ? warningMsgText.GetHashCode() : 1);
            hashCode = (hashCode*397) ^ (warningMsgTime.HasValue ? warningMsgTime.GetHashCode() : 1);
            hashCode = (hashCode*397) ^ version.GetHashCode();
            return hashCode;
        }

        private bool AreDatesEqual(DateTime compare1, DateTime compare2)
        {
            // Dates count as equal when they are at most one second apart in either direction.
            // 10:00:00.4 and 10:00:01.2 differ by 0.8 s and match, while 10:00:00 and 10:00:02 do
            // not. DateTime subtraction ignores Kind, so UTC and local values with the same ticks
            // also match.
            return Math.Abs((compare1 - compare2).TotalSeconds) <= 1;
        }
	}
}
