using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// What a server node needs to collect its own system report: the kind of report and where
    /// to deliver it, as the administrator asked for it.
    /// </summary>
    public class ServerSysreportExcavatorParameters
    {
        public ServerSysreportExcavatorParameters(SysreportCollectionInfo collectionInfo)
        {
            CollectionInfo = collectionInfo;
        }

        public SysreportCollectionInfo CollectionInfo { get; private set; }
    }
}
