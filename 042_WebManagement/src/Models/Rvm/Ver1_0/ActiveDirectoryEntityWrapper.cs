using Newtonsoft.Json;
using Ralsalia.Management.Common;

namespace Web.Management.Models.Rvm.Ver1_0
{
    /// <summary>
    /// A directory user or group as the REST API shows it.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ActiveDirectoryEntityWrapper : BaseRvmWrapper<ActiveDirectoryEntity>
    {
        public ActiveDirectoryEntityWrapper(ActiveDirectoryEntity entity) : base(entity)
        {
        }

        [JsonProperty("name")]
        public string Name
        {
            get { return wrapped.Name; }
        }

        [JsonProperty("username")]
        public string Username
        {
            get { return wrapped.Username; }
        }

        [JsonProperty("sid")]
        public string Sid
        {
            get { return wrapped.Sid; }
        }

        [JsonProperty("domainName")]
        public string DomainName
        {
            get { return wrapped.DomainName; }
        }

        [JsonProperty("isGroup")]
        public bool IsGroup
        {
            get { return wrapped.IsGroup; }
        }
    }
}
