namespace Ralsalia.Server.Common.Volumes
{
    using System;
    using Ralsalia.Common;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// A volume kept on a share of another machine is available when its root can be reached and
    /// the volume id file there (VolumeIdSerializer) names this volume.
    /// </summary>
    public class RemoteStorageUtils : IRemoteStorageUtils
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RemoteStorageUtils));

        public bool CheckIfAvailable(IVolumeMounter mounter, Volume volume)
        {
            try
            {
                return new VolumeIdSerializer().Deserialize(mounter.MountRawFileSystem(volume)) == volume.Id;
            }
            catch (Exception ex)
            {
                logger.InfoFormat("Volume {0} at {1} is not available: {2}", volume.Id, volume.Path, ex.Message);
                return false;
            }
        }
    }
}
