/*
 * Adapts an RvmEntitlementInfo to and from JSON. With opt-in serialization only JsonProperty
 * members are written, and most of them read or write straight through to the wrapped entitlement.
 * An incoming policy string is kept aside in PolicyDictionay and becomes a restriction only when
 * ToRvmEntitlement is called, so that call must come after the JSON has been applied.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using Web.Management.Core.Serializer.Rvm.Ver1_0;

namespace Web.Management.Models.Rvm.Ver1_0
{
  [JsonObject(MemberSerialization.OptIn)]
  public class RvmEntitlementWrapper : BaseRvmWrapper<RvmEntitlementInfo>
  {
    public RvmEntitlementWrapper(RvmEntitlementInfo entitlement) : base(entitlement)
    {
    }

    public RvmEntitlementWrapper()
    {
    }

    [JsonIgnore]
    public string PolicyDictionay { get; set; }

    [JsonProperty("sourceVMID")]
    public FusionGuid SourceVmId
    {
      get { return FusionGuid.FromGuid(wrapped.SourceVm.Guid); }
      // Setting the id replaces the whole SourceVm with a new object holding only the Guid, so
      // SourceVmName read afterwards comes from that new object.
      set {wrapped.SourceVm = new RvmSourceVm() {Guid = FromFusionGuid(value)}; }
    }

    [JsonProperty("sourceVMName")]
    public string SourceVmName
    {
      get { return wrapped.SourceVm.Name; }
    }


    [JsonProperty("policy")]
    public string Policy
    {
      get
      {
        // Restriction may be null here, giving a null policy; PolicyId and PolicyName below apply
        // the same guard.
        return wrapped.Restriction != null 
          ? RvmConverters.GetPolicyDictionary(wrapped.Restriction.RestrictionSettings)
          : null;
      }
      // The setter leaves the wrapped restriction alone; the string waits in PolicyDictionay until
      // ToRvmEntitlement uses it.
      set { PolicyDictionay = value; }
    }

    [JsonProperty("policyId")]
    public FusionGuid PolicyId
    {
      get { return wrapped.Restriction != null ? FusionGuid.FromGuid(wrapped.Restriction.Guid) : default(FusionGuid); }
    }

    [JsonProperty("policyName")]
    public string PolicyName
    {
      get { return wrapped.Restriction != null ? wrapped.Restriction.Name : null; }
    }

    [JsonProperty("_id")]
    public FusionGuid Id
    {
      get { return FusionGuid.FromGuid(wrapped.Guid); }
      set { wrapped.Guid = FromFusionGuid(value); }
    }

    [JsonProperty("members")]
    public IEnumerable<ActiveDirectoryEntityWrapper> AdEntities
    {
      // Select is deferred, so each enumeration builds fresh wrappers over the current ADEntities.
      get { return wrapped.ADEntities.Select(ad => new ActiveDirectoryEntityWrapper(ad)); }
    }

    [JsonProperty("offlineDomainJoinInfo")]
    public RvmEntitlementDomainInfoWrapper DomainInfo
    {
      get { return new RvmEntitlementDomainInfoWrapper(wrapped); }
    }

    [JsonProperty("macAddressRangeStart")]
    public long MacAddressRangeStart
    {
      get { return wrapped.MacAddressRangeStart; }
      set { wrapped.MacAddressRangeStart = value; }
    }

    [JsonProperty("macAddressRangeEnd")]
    public long MacAddressRangeEnd
    {
      get { return wrapped.MacAddressRangeEnd; }
      set { wrapped.MacAddressRangeEnd = value; }
    }

    public RvmEntitlementInfo ToRvmEntitlement()
    {
      // Overwrites any existing Restriction with one rebuilt from the stored policy string, then
      // returns the same wrapped instance.
      wrapped.Restriction = RvmConverters.GetPolicyDictionaryFromString(PolicyDictionay);
      return wrapped;
    }
  }
}
