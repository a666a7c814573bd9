using Newtonsoft.Json;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using Web.Management.Core.Serializer.Rvm.Ver1_0;

namespace Web.Management.Models.Rvm.Ver1_0
{
    /// <summary>
    /// An RVM policy as the REST API shows it: its id, name, description and policy dictionary.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RvmPolicyWrapper : BaseRvmWrapper<RvmRestriction>
    {
        public RvmPolicyWrapper(RvmRestriction restriction) : base(restriction)
        {
        }

        [JsonProperty("_id")]
        public FusionGuid Id
        {
            get { return FusionGuid.FromGuid(wrapped.Guid); }
        }

        [JsonProperty("name")]
        public string Name
        {
            get { return wrapped.Name; }
        }

        [JsonProperty("description")]
        public string Description
        {
            get { return wrapped.Description; }
        }

        [JsonProperty("policy")]
        public string Policy
        {
            get { return RvmConverters.GetPolicyDictionary(wrapped.RestrictionSettings); }
        }
    }
}
