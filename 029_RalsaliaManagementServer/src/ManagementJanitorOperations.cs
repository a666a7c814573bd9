using Ralsalia.Common;
using Ralsalia.Server.Common.DownCleanup;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// The janitor operations of the management server, which keeps the volume table with the
    /// management's volume mounter and serializer.
    /// </summary>
    public class ManagementJanitorOperations : JanitorOperations
    {
        public ManagementJanitorOperations(IServerCommonEnvironment environment, IVolumeMounter volumeMounter,
                                           IVolumeTableSerializer volumeTableSerializer)
            : base(environment, volumeMounter, volumeTableSerializer)
        {
        }
    }
}
