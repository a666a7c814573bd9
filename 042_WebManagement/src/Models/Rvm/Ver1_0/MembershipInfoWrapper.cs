using Newtonsoft.Json;
using Ralsalia.Management.Common;

namespace Web.Management.Models.Rvm.Ver1_0
{
    /// <summary>
    /// How a ready instance joins its network: a workgroup, or the offline domain join blob.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MembershipInfoWrapper : BaseRvmWrapper<MembershipInfo>
    {
        public MembershipInfoWrapper(MembershipInfo membershipInfo) : base(membershipInfo)
        {
        }

        [JsonProperty("workgroup")]
        public Workgroup Workgroup
        {
            get { return wrapped.Workgroup; }
        }

        [JsonProperty("domainJoin")]
        public DomainJoin DomainJoin
        {
            get { return wrapped.DomainJoin; }
        }
    }
}
