/*
 * Projects an RvmEntitlementInfo into the JSON view a user sees for an entitled source VM. The
 * view holds the VM's id, name, description, EULA and icon, plus the entitlement's download URL,
 * its policy and its id. Every property has only a getter and reads from the wrapped entitlement
 * at the moment it is serialized.
 */
using Newtonsoft.Json;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using Web.Management.Core.Serializer.Rvm.Ver1_0;

namespace Web.Management.Models.Rvm.Ver1_0
{
  [JsonObject(MemberSerialization.OptIn)]
  public class SourceVMsForUserWrapper : BaseRvmWrapper<RvmEntitlementInfo>
  {
    public SourceVMsForUserWrapper(RvmEntitlementInfo entitlement) : base(entitlement)
    {
    }

    public SourceVMsForUserWrapper()
    {
    }

    [JsonProperty("sourceVMID")]
    public FusionGuid SourceVmId
    {
      get { return FusionGuid.FromGuid(wrapped.SourceVm.Guid); }
    }

    [JsonProperty("name")]
    public string Name
    {
      get { return wrapped.SourceVm.Name; }
    }

    [JsonProperty("description")]
    public string Description
    {
      get { return wrapped.SourceVm.Description; }
    }

    [JsonProperty("downloadURL")]
    public string DownloadUrl
    {
      get { return wrapped.Url; }
    }

    [JsonProperty("icon")]
    public RvmSourceVmImageWrapper Icon
    {
      // A new image wrapper is built on each read, over the source VM's current Image.
      get { return new RvmSourceVmImageWrapper(wrapped.SourceVm.Image); }
    }

    [JsonProperty("EULA")]
    public string Eula
    {
      get { return wrapped.SourceVm.EULA; }
    }

    [JsonProperty("policy")]
    public string Policy
    {
      get
      {
        // Converts the restriction's settings into the policy string with the same converter that
        // RvmEntitlementWrapper uses.
        return RvmConverters.GetPolicyDictionary(wrapped.Restriction.RestrictionSettings);
      }
    }

    [JsonProperty("entitlementID")]
    public FusionGuid EntitlementId
    {
      get { return FusionGuid.FromGuid(wrapped.Guid); }
    }
  }
}
