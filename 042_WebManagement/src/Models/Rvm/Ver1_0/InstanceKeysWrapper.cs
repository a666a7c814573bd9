using Newtonsoft.Json;
using Ralsalia.Management.Common;

namespace Web.Management.Models.Rvm.Ver1_0
{
    /// <summary>
    /// An instance's keys; the update request sends them back under the same name.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class InstanceKeysWrapper : BaseRvmWrapper<InstanceKeys>
    {
        public InstanceKeysWrapper(InstanceKeys keys) : base(keys)
        {
        }

        [JsonProperty("keys")]
        public string[] Keys
        {
            get { return wrapped.Keys; }
        }
    }
}
