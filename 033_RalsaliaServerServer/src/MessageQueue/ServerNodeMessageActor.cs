namespace Ralsalia.Server.Server.MessageQueue
{
    using System.Collections.Generic;
    using Ralsalia.Common.ConfigEnvironments;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Signatures;
    using Ralsalia.Server.Common;
    using Ralsalia.Server.Common.MessageQueue;

    /// <summary>
    /// The messages every server node handles: its logging here, the rest in the node's own actor.
    /// </summary>
    public abstract class ServerNodeMessageActor : IServerNodeMessageActor
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServerNodeMessageActor));

        /// <inheritdoc/>
        public void SetLogLevel(string level)
        {
            logger.InfoFormat("Setting log level to {0}", level);
            LogAdapter.SetLogLevel(level);
        }

        /// <summary>
        /// Applies the configured size and number of the rolling log files.
        /// </summary>
        public void UpdateLogParameters()
        {
            string maximumFileSize = ConfigEnvironment.GetConfigString("log4NetMaximumFileSize");
            int maxSizeRollBackups = (int)ConfigEnvironment.GetConfigNumericLong("log4NetMaxSizeRollBackups");
            logger.InfoFormat("Updating log parameters: file size {0}, file count {1}", maximumFileSize, maxSizeRollBackups);
            LogAdapter.SetRollingFileAppenderRollingParams("RollingFileAppender", maximumFileSize, maxSizeRollBackups);
        }

        public abstract void MountVolume(int volumeId);

        public abstract void UnmountVolume(int volumeId);

        public abstract void FlushSisTransactionLogs();

        public abstract void UpdatePersistentCaches(IDictionary<int, IEnumerable<Signature>> dataSignatures, IDictionary<int, IEnumerable<Signature>> metaSignatures);

        public abstract void RefreshServer();

        public abstract void CollectSysreportOnServer(ServerSysreportExcavatorParameters parameters);

        public abstract void StopServer();
    }
}
