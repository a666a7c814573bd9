using Newtonsoft.Json;
using Ralsalia.Common;
using Ralsalia.Management.Common;

namespace Web.Management.Models.Rvm.Ver1_0
{
    /// <summary>
    /// A source VM as the REST API reads and writes it: its id, name, description, download URL,
    /// EULA and icon.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SourceVmWrapper : BaseRvmWrapper<RvmSourceVm>
    {
        public SourceVmWrapper(RvmSourceVm sourceVm) : base(sourceVm)
        {
        }

        public SourceVmWrapper()
        {
        }

        [JsonProperty("_id")]
        public FusionGuid Id
        {
            get { return FusionGuid.FromGuid(wrapped.Guid); }
            set { wrapped.Guid = FromFusionGuid(value); }
        }

        [JsonProperty("name")]
        public string Name
        {
            get { return wrapped.Name; }
            set { wrapped.Name = value; }
        }

        [JsonProperty("description")]
        public string Description
        {
            get { return wrapped.Description; }
            set { wrapped.Description = value; }
        }

        [JsonProperty("url")]
        public string Url
        {
            get { return wrapped.Url; }
            set { wrapped.Url = value; }
        }

        [JsonProperty("EULA")]
        public string Eula
        {
            get { return wrapped.EULA; }
            set { wrapped.EULA = value; }
        }

        [JsonProperty("icon")]
        public RvmSourceVmImageWrapper Icon
        {
            get { return new RvmSourceVmImageWrapper(wrapped.Image); }
            set { wrapped.Image = value == null ? null : value.WrappedObject; }
        }
    }
}
