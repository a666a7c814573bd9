using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Controllers
{
    /// <summary>
    /// The devices to collect system reports from, and where and how to deliver them.
    /// </summary>
    public class CollectReportsRequest
    {
        public long[] DeviceIds { get; set; }
        public SysreportCollectionInfo Info { get; set; }
    }
}
