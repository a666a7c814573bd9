using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Server;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// What the management server does with the messages queued for it. A stop message restarts
    /// it; as a server does, it flushes the SIS transaction logs of the volumes it mounts, hands
    /// the persistent caches to its volume mounter and collects its own system report. An integrity
    /// run a server asks for is scheduled as a report under the system user.
    /// </summary>
    public class ManagementMessageActor : IManagementMessageActor
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ManagementMessageActor));
        private readonly Action restartServer;

        public ManagementMessageActor(Action restartServer)
        {
            this.restartServer = restartServer;
        }

        public void SetLogLevel(string level)
        {
            logger.InfoFormat("Setting log level to {0}", level);
            LogAdapter.SetLogLevel(level);
        }

        public void UpdateLogParameters()
        {
            string maximumFileSize = ConfigEnvironment.GetConfigString("log4NetMaximumFileSize");
            int maxSizeRollBackups = (int)ConfigEnvironment.GetConfigNumericLong("log4NetMaxSizeRollBackups");
            LogAdapter.SetRollingFileAppenderRollingParams("RollingFileAppender", maximumFileSize, maxSizeRollBackups);
        }

        public void MountVolume(int volumeId)
        {
            ManagementEnvironment.CreateServerEnvironment().LoadVolumes();
        }

        public void UnmountVolume(int volumeId)
        {
            ManagementEnvironment.GetVolumeMounter().UnmountVolumes(new List<int> {volumeId});
        }

        public void FlushSisTransactionLogs()
        {
            logger.Info("Flushing SIS transaction logs");
            try
            {
                IServerCommonEnvironment environment = ManagementEnvironment.CreateServerEnvironment();
                IList<Volume> volumes = environment.Storage.RunQuery(session => environment.CommonStorageOperations.GetMountedVolumeList(session, false, false));
                foreach (Volume volume in volumes)
                {
                    environment.VolumeMounter.SyncSis(volume);
                }
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.Warn("Unable to process FlushSisTransactionLogs message", ex);
            }
        }

        public void UpdatePersistentCaches(IDictionary<int, IEnumerable<Signature>> dataSignatures, IDictionary<int, IEnumerable<Signature>> metaSignatures)
        {
            logger.Info("Updating persistent caches");
            ManagementEnvironment.GetVolumeMounter().UpdatePersistentCaches(dataSignatures, metaSignatures);
        }

        public void RefreshServer()
        {
            ManagementEnvironment.CreateServerEnvironment().CentralizedConfigRefreshNotifier.OnConfigurationRefresh();
        }

        public void CollectSysreportOnServer(ServerSysreportExcavatorParameters parameters)
        {
            logger.Info("CollectSysreportOnServer request");
            IServerCommonEnvironment environment = ManagementEnvironment.CreateServerEnvironment();
            new ServerSysreportExcavator(environment.VolumeMounter, environment.DefaultVolume, ManagementEnvironment.CreateProcessRunner(), parameters).Collect(false);
        }

        public void StopServer()
        {
            restartServer();
        }

        /// <summary>
        /// The report bears the system user's name and the CVD's, the name a later check of the
        /// CVD's last integrity report looks for.
        /// </summary>
        public void ScheduleCvdIntegrityReport(long cvdId, string cvdName, CvdIntegrityMode mode)
        {
            logger.InfoFormat("Scheduling a {0} integrity report of CVD {1}", mode, cvdId);
            ManagementEnvironment.GetReportsStore().GenerateCvdIntegrityReport(ManagementStrings.CvdIntegrityReport(ManagementStrings.System(), cvdName),
                                                                               new PvdId(cvdId), mode, ManagementStrings.System(), false);
        }

        public void ScheduleLayerIntegrityReport(ImageIdentifier layerId, string layerName, int volumeId, int protocolVersion)
        {
            logger.InfoFormat("Scheduling an integrity report of layer {0} on volume {1}", layerId, volumeId);
            ManagementEnvironment.GetReportsStore().GenerateLayerIntegrityReport(ManagementStrings.LayerIntegrityReport(ManagementStrings.System(), layerName),
                                                                                 layerId, volumeId, ManagementStrings.System(), protocolVersion);
        }
    }
}
