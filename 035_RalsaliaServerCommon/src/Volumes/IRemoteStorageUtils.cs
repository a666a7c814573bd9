/*
 * Declares a yes-or-no availability check for a volume, given a volume mounter.
 */
namespace Ralsalia.Server.Common.Volumes
{
    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;

    public interface IRemoteStorageUtils
    {
        bool CheckIfAvailable(IVolumeMounter mounter, Volume volume);
    }
}
