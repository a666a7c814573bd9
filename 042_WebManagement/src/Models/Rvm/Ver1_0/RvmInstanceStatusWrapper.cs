using Newtonsoft.Json;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;

namespace Web.Management.Models.Rvm.Ver1_0
{
    /// <summary>
    /// An instance's state and download progress, as the REST API reads and writes it.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RvmInstanceStatusWrapper : BaseRvmWrapper<RvmInstanceStatus>
    {
        public RvmInstanceStatusWrapper(RvmInstanceStatus status) : base(status)
        {
        }

        public RvmInstanceStatusWrapper()
        {
        }

        [JsonProperty("mode")]
        public RvmInstanceState Mode
        {
            get { return wrapped.Mode; }
            set { wrapped.Mode = value; }
        }

        [JsonProperty("bytesDownloaded")]
        public long? BytesDownloaded
        {
            get { return wrapped.BytesDownloaded; }
            set { wrapped.BytesDownloaded = value; }
        }

        [JsonProperty("bytesTotal")]
        public long? BytesTotal
        {
            get { return wrapped.BytesTotal; }
            set { wrapped.BytesTotal = value; }
        }

        [JsonProperty("secondsElapsed")]
        public long? SecondsElapsed
        {
            get { return wrapped.SecondsElapsed; }
            set { wrapped.SecondsElapsed = value; }
        }

        [JsonProperty("retries")]
        public int? Retries
        {
            get { return wrapped.Retries; }
            set { wrapped.Retries = value; }
        }
    }
}
