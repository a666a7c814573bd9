using Newtonsoft.Json;
using Ralsalia.Management.Common;
using Web.Management.Core.Serializer.Rvm.Ver1_0;

namespace Web.Management.Models.Rvm.Ver1_0
{
    /// <summary>
    /// The policy a newly registered instance runs under, as its policy dictionary.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RestrictionSettingsWrapper : BaseRvmWrapper<RvmRestrictionSettings>
    {
        public RestrictionSettingsWrapper(RvmRestrictionSettings settings) : base(settings)
        {
        }

        [JsonProperty("policy")]
        public string Policy
        {
            get { return RvmConverters.GetPolicyDictionary(wrapped); }
        }
    }
}
