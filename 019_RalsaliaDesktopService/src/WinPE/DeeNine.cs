using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service.WinPE
{
    /// <summary>
    /// Readies a bare machine for the first download: the disk is partitioned, Windows' volume
    /// gets its letter, a page file is made there and the logs move onto it. The environment is
    /// then marked ready, so the next pre-boot start leaves the letters as they are.
    /// </summary>
    public class DeeNine
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DeeNine));

        public void Go()
        {
            logger.Info("Setting up the bare metal environment for download");
            T.Self.RepartitionDisk();
            if (!T.Self.AssignLetterToFutureOsVolume())
            {
                logger.Warn("No volume got the letter of Windows");
            }
            T.Self.CreatePageFile();
            T.Self.ReassignLogsToSystemVolume(T.Self.UtcNow());
            T.Self.GetVolatileConfiguration().SetBoolValue(VolatileConfigurationKeys.BareMetalEnvironmentReady, true);
        }
    }
}
