/*
 * Restriction policy record with an id, guid, name, description and entitlement and instance
 * counts, beside the restriction fields it inherits from RvmRestrictionSettings.
 * RestrictionSettings is a view over those inherited fields. Reading it builds a new settings
 * object, and writing copies a given object's values into them while keeping that object for
 * ToString. Equality and hashing rest on id and guid only.
 */
using System;
using System.Runtime.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class RvmRestrictionWithEntitlementCount : RvmRestrictionSettings
    {
        private long id;
        private Guid guid;
        private string name;
        private string description;
        /// <summary>
        /// Last object passed to the RestrictionSettings setter; within this class only ToString
        /// reads it.
        /// </summary>
        private RvmRestrictionSettings restrictionSettings;
        private int entitlementCount;
        private int instanceCount;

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
        public virtual string Name
        {
            get { return name; } set { name = value; }
        }

        [DataMember]
        public virtual string Description
        {
            get { return description; } set { description = value; }
        }

           
        [DataMember]
        public virtual RvmRestrictionSettings RestrictionSettings
        {
            // Copies a subset of the inherited fields. Unlike RvmInstanceInfo, it does not set
            // revoked, wiped, last policy update time or MAC address on the returned object.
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
                    AllowVirtualSwitch = allowVirtualSwitch,
                    ConnectionType = connectionType
                };
            }
            

            // value must not be null. A null value is stored in restrictionSettings, and the first
            // member read then throws NullReferenceException. The polling unit is narrowed to
            // short, matching the getter's cast back to TimeUnit.
            set
            {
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
                serverPollingUnits = (short)value.ServerPollingUnits;
                serverUrl = value.ServerUrl;
                showWarningMsg = value.ShowWarningMessage;
                expirationMsg = value.ExpirationMessage;
                warningMsgText = value.WarningMessageText;
                warningMsgTime = value.WarningMessageTime;
                version = value.Version;
                allowVirtualSwitch = value.AllowVirtualSwitch;
                connectionType = value.ConnectionType;
            }
        }

      
        /// <summary>
        /// Entitlement and instance counts are plain stored numbers that nothing in this class
        /// computes or checks.
        /// </summary>
        [DataMember]
        public virtual int EntitlementCount
        {
            get { return entitlementCount; } set { entitlementCount = value; }
        }

        [DataMember]
        public virtual int InstanceCount
        {
            get { return instanceCount; }
            set { instanceCount = value; }
        }

        #region object overriding

        /// <summary>
        /// Prints the stored restrictionSettings reference, not the current inherited fields, so
        /// changes made after the last RestrictionSettings assignment do not show.
        /// </summary>
        public override string ToString()
        {
            return String.Format("[id={0}, guid={1}, name={2}, description={3}, restrictionSettings={4}, entitlementCount={5}, instanceCount = {6}]",
                id, guid, name, description, restrictionSettings, entitlementCount, instanceCount);
        }

        /// <summary>
        /// Equal when id and guid match. Name, description and counts are ignored, so two snapshots
        /// of one policy with different counts compare equal.
        /// </summary>
        public virtual bool Equals(RvmRestrictionWithEntitlementCount other)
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
            // Requires the exact runtime type, so an object of a derived type is never equal
            // through this overload.
            if (obj.GetType() != typeof(RvmRestrictionWithEntitlementCount))
            {
                return false;
            }
            return Equals((RvmRestrictionWithEntitlementCount)obj);
        }

        /// <summary>
        /// Uses the same fields as Equals. Example: id 5 gives long hash 5, and 5 * 397 = 1985,
        /// which is then XORed with the guid hash.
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
