/*
 * Exposes an RvmInstanceInfo to JSON through opt-in properties. Most of them just read fields of
 * the wrapped object. Nested objects (user, status, domain info) come back as new wrapper
 * instances, built on each get. Only Username, Status and Policy can be written, and they change
 * the wrapped object in place. Policy is turned into a string and back through RvmConverters.
 */
using System;
using Ralsalia.Management.Common;
using Newtonsoft.Json;
using Web.Management.Core.Serializer.Rvm.Ver1_0;


namespace Web.Management.Models.Rvm.Ver1_0
{
    [JsonObject(MemberSerialization.OptIn)]
    public class RvmInstanceWrapper:  BaseRvmWrapper<Ralsalia.Management.Common.RvmInstanceInfo>
    {
        public RvmInstanceWrapper(Ralsalia.Management.Common.RvmInstanceInfo instance) :
            base(instance)
        {
        }

        /// <summary>
        /// Gives a new instance a blank status and a user with a freshly generated Sid, so Username
        /// and Status can be read and set without hitting a null User or Status.
        /// </summary>
        public RvmInstanceWrapper()
        {
            wrapped.Status = new RvmInstanceStatus();
            wrapped.User = new ActiveDirectoryEntity();
            wrapped.User.Sid = Guid.NewGuid().ToString();
        }

        [JsonProperty("username")]
        public string Username
        {
            get { return wrapped.User.Username; }
            set { wrapped.User.Username = value; }
        }

        [JsonProperty("user")]
        public ActiveDirectoryEntityWrapper AdEntity
        {
            // Builds a new wrapper on every read; with no setter, "user" is only ever written out,
            // never read in.
            get { return new ActiveDirectoryEntityWrapper(wrapped.User);}
        }

        [JsonProperty("instanceVMID")]
        public Ralsalia.Common.FusionGuid InstanceVmId
        {
            get { return Ralsalia.Common.FusionGuid.FromGuid(wrapped.Guid); }
        }

        [JsonProperty("status")]
        public RvmInstanceStatusWrapper Status
        {
            get
            {
                return new RvmInstanceStatusWrapper(wrapped.Status);
            }
            set
            {
                // Stores the inner object of the given wrapper, so a null value throws here.
                wrapped.Status = value.WrappedObject;
            }
        }

        [JsonProperty("policyId")]
        public Ralsalia.Common.FusionGuid PolicyId
        {
            // Returns null for both policy fields when no Restriction is set, unlike the SourceVm
            // properties, which use SourceVm with no null check.
            get { return wrapped.Restriction != null ? Ralsalia.Common.FusionGuid.FromGuid(wrapped.Restriction.Guid) : null; }

        }

        [JsonProperty("policyName")]
        public string PolicyName
        {
            get { return wrapped.Restriction != null ? wrapped.Restriction.Name : null; }
        }

        [JsonProperty("sourceVMId")]
        public Ralsalia.Common.FusionGuid SourceVmId
        {
            get { return Ralsalia.Common.FusionGuid.FromGuid(wrapped.SourceVm.Guid); }
        }

        [JsonProperty("sourceVMName")]
        public string SourceVmName
        {
            get { return wrapped.SourceVm.Name; }
        }


        [JsonProperty("policy")]
        public string Policy
        {
            get { return RvmConverters.GetPolicyDictionary(wrapped.RestrictionSettings);}
            set
            {
                // Parses the string into a settings object and keeps only its RestrictionSettings;
                // the rest of the parse result is discarded.
                var newSettings = RvmConverters.GetPolicyDictionaryFromString(value);
                wrapped.RestrictionSettings = newSettings.RestrictionSettings;
            }
        }

        [JsonProperty("wiped")]
        public bool Wiped
        {
           get { return ((RvmRestrictionSettings)wrapped).Wiped; }
        }

        [JsonProperty("archived")]
        public bool Archived
        {
            get { return wrapped.Obsolete; }
        }

        [JsonProperty("machineName")]
        public string MachineName
        {
            get { return wrapped.MachineName; }
        }

        [JsonProperty("lastSync")]
        public DateTime? LastSync
        {
            get { return wrapped.LastSync; }
        }

        [JsonProperty("lastPolicyUpdate")]
        public DateTime? LastPolicyUpdate
        {
            get { return ((RvmRestrictionSettings)wrapped).LastPolicyUpdateTime; }
        }

        [JsonProperty("offlineDomainJoinInfo")]
        public RvmInstanceDomainInfoWrapper DomainInfo
        {
            // Hands the whole instance, not a single field, to the domain info wrapper.
            get { return new RvmInstanceDomainInfoWrapper(wrapped); }
        }
    }
}
