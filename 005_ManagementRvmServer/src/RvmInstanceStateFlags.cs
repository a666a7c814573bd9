using Ralsalia.Common.Web;

namespace Management.RvmServer
{
    /// <summary>
    /// The instance states that end an instance's claim on its VM: removed from the server, or
    /// failed to download or to join the domain.
    /// </summary>
    public static class RvmInstanceStateFlags
    {
        public const RvmInstanceState Removed = RvmInstanceState.Deleted;

        public const RvmInstanceState Failed = RvmInstanceState.Download_Failed | RvmInstanceState.Djoin_Failed;
    }
}
