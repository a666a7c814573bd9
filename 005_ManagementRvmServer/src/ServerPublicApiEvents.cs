using Ralsalia.Common.Events;

namespace Management.RvmServer
{
    /// <summary>
    /// The event codes the RVM public API reports its validation failures under.
    /// </summary>
    public static class ServerPublicApiEvents
    {
        public const ServerEventMajorCode RvmInstanceNotFound = ServerEventMajorCode.RvmGetInstanceManagement;

        public const ServerEventMajorCode InstanceNotFoundErrorCode = ServerEventMajorCode.RvmGetInstanceManagement;
    }
}
