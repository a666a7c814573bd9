using System;
using System.Collections.Generic;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Management.Server.Server;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// What the management server does with the messages queued for it. A stop message restarts
    /// it; the management server keeps no SIS transaction logs or persistent caches, so those
    /// messages are only logged.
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
            logger.Info("The management server keeps no SIS transaction logs to flush");
        }

        public void UpdatePersistentCaches(IDictionary<int, IEnumerable<Signature>> dataSignatures, IDictionary<int, IEnumerable<Signature>> metaSignatures)
        {
            logger.Info("The management server keeps no persistent caches to update");
        }

        public void RefreshServer()
        {
            ManagementEnvironment.CreateServerEnvironment().CentralizedConfigRefreshNotifier.OnConfigurationRefresh();
        }

        public void CollectSysreportOnServer(ServerSysreportExcavatorParameters parameters)
        {
            throw new NotSupportedException("The sysreport excavator is not part of this build");
        }

        public void StopServer()
        {
            restartServer();
        }

        public void ScheduleCvdIntegrityReport(long cvdId, string cvdName, CvdIntegrityMode mode)
        {
            throw new NotSupportedException("ReportsStore is not part of this build");
        }

        public void ScheduleLayerIntegrityReport(ImageIdentifier layerId, string layerName, int volumeId, int protocolVersion)
        {
            throw new NotSupportedException("ReportsStore is not part of this build");
        }
    }
}
