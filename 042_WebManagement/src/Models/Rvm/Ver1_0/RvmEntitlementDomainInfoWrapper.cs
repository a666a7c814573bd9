using Newtonsoft.Json;
using Ralsalia.Management.Common;

namespace Web.Management.Models.Rvm.Ver1_0
{
    /// <summary>
    /// An entitlement's offline domain join settings, without the password.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RvmEntitlementDomainInfoWrapper : BaseRvmWrapper<RvmEntitlementInfo>
    {
        public RvmEntitlementDomainInfoWrapper(RvmEntitlementInfo entitlement) : base(entitlement)
        {
        }

        [JsonProperty("domainMember")]
        public bool DomainMember
        {
            get { return wrapped.DomainInfo.DomainMember; }
        }

        [JsonProperty("domainName")]
        public string DomainName
        {
            get { return wrapped.DomainInfo.DomainName; }
        }

        [JsonProperty("ou")]
        public string Ou
        {
            get { return wrapped.DomainInfo.OU; }
        }

        [JsonProperty("user")]
        public string User
        {
            get { return wrapped.DomainInfo.User; }
        }

        [JsonProperty("machineName")]
        public string MachineName
        {
            get { return wrapped.DomainInfo.MachineName; }
        }
    }
}
