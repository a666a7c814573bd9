/*
 * Server-management messages are handled by logging each request and passing it on, either to the
 * local server or to the server environment. Device actions keyed by a ContainerId mostly call one
 * ILocalServer method. Disconnect, suspend and auto-suspend all go through DisconnectClient and
 * differ only in termination source and completion callback. Auto-suspend adds a storage update
 * that runs from that callback. Volume, configuration, cache, sysreport and stop handlers override
 * the ServerNodeMessageActor base and go to the environment, the volume mounter or the server. The
 * only state is the two references set in the constructor.
 */
namespace Ralsalia.Server.Server.MessageQueue
{
    using System;
    using System.Collections.Generic;
    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Signatures;
    using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
    using Ralsalia.Server.Common;
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Logging;
    using Ralsalia.Server.Common.MessageQueue;
    using Ralsalia.Server.Common.Server;
    using Ralsalia.Net.DataTransfer;
    ///<inheritdoc cref="IServerMessageActor"/>
    public class ServerMessageActor : ServerNodeMessageActor, IServerMessageActor
    {
        /// <summary>
        /// Logger for ServerMessageActor class.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServerMessageActor));

        /// <summary>
        /// Handle on the actual server.
        /// </summary>
        private readonly ILocalServer server;

        /// <summary>
        /// Server environment provider.
        /// </summary>
        private readonly IServerEnvironment serverEnvironment;

        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="server">The server is the service under.</param>
        /// <param name="serverEnvironment">Server environment provider.</param>
        public ServerMessageActor(ILocalServer server, IServerEnvironment serverEnvironment)
        {
            // Neither reference is null-checked here, and every handler below dereferences one of
            // them.
            this.server = server;
            this.serverEnvironment = serverEnvironment;
        }

        /// <inheritdoc/>
        public void DisconnectDevice(ContainerId containerId)
        {
            logger.InfoFormat("DisconnectDevice: Container {0}", containerId.ToString());
            // Disconnect uses the CancelByUser source with an empty completion callback, so
            // nothing runs once the disconnect finishes.
            this.server.DisconnectClient(containerId, TerminationSource.CancelByUser, () => { /* noop */ });
        }

        /// <inheritdoc/>
        public void RejectDevice(ContainerId containerId)
        {
            logger.InfoFormat("RejectDevice request, containerId=[{0}]", containerId);
            this.server.RejectContainer(containerId);
        }

        /// <inheritdoc/>
        public void RemoveDevice(ContainerId containerId)
        {
            logger.InfoFormat("RemoveDevice request, containerId=[{0}]", containerId);
            this.server.RemoveDevice(containerId);
        }

        /// <inheritdoc/>
        public void SuspendDevice(ContainerId containerId)
        {
            logger.InfoFormat("SuspendDevice: Container {0}", containerId.ToString());
            // Disconnect uses the Suspend source with a no-op callback. Unlike AutoSuspendDevice,
            // no storage update follows.
            this.server.DisconnectClient(containerId, TerminationSource.Suspend, () => { /* noop */ });
        }

        /// <inheritdoc/>
        public void WakeupDevice(ContainerId containerId)
        {
            logger.InfoFormat("WakeupClient request, containerId=[{0}]", containerId);
            this.server.WakeupClient(containerId);
        }

        /// <inheritdoc/>
        public void BroadcastWakeOnLan(string macs)
        {
            logger.InfoFormat("BroadcastWakeOnLan request, macs=[{0}]", macs);
            // The macs string is logged and forwarded unchanged, with no parsing or validation
            // here.
            this.server.BroadcastWakeOnLan(macs);
        }

        /// <inheritdoc/>
        public void CollectSysreportOnDevice(ContainerId containerId)
        {
            logger.InfoFormat("CollectSysreportOnDevice request, containerId=[{0}]", containerId);
            this.server.CollectDesktopSysReport(containerId);
        }

        /// <inheritdoc/>
        public void AutoSuspendDevice(ContainerId containerId)
        {
            logger.InfoFormat("AutoSuspendDevice: Container {0}", containerId.ToString());
            // The same Suspend disconnect is used as in SuspendDevice. Here the callback captures
            // containerId, so the follow-up storage update targets the same container.
            this.server.DisconnectClient(containerId, TerminationSource.Suspend, () => this.OnDisconnectAfterAutoSuspend(containerId));
        }

        /// <summary>
        /// Finishes the background auto suspend job.
        /// </summary>
        /// <param name="containerId">
        /// The container id.
        /// </param>
        private void OnDisconnectAfterAutoSuspend(ContainerId containerId)
        {
            // The conditional auto-suspend update runs inside a storage session supplied by
            // RunUpdate. A StorageException is reported through the event logger and swallowed.
            // Any other exception type propagates to whatever invoked the disconnect callback.
            try
            {
                IStorage storage = this.serverEnvironment.ServerCommonEnvironment.Storage;
                // The condition itself is evaluated by ConditionalAutoSuspend within the session,
                // not in this class.
                storage.RunUpdate(session => this.serverEnvironment.ServerCommonEnvironment.CommonStorageOperations.ConditionalAutoSuspend(session, containerId));
            }
            catch (StorageException ex)
            {
                this.serverEnvironment.ServerCommonEnvironment.EventLogger.ReportAndLogEvent(ex);
            }
        }

        /// <inheritdoc/>
        public void CancelDownload(ContainerId containerId)
        {
            // The cancellation event is reported before the server is asked to cancel, so it is
            // recorded even if CancelClientDownload throws. The container id goes in as the first
            // argument and as the trailing text, with three null arguments in between.
            this.serverEnvironment.ServerCommonEnvironment.EventLogger.ReportAndLogEvent(
                            containerId.Id,
                            null,
                            null,
                            null,
                            EventSeverity.Warning,
                            ServerEventMajorCode.TASK_CANCELLED,
                            ServerEventMinorCode.TASK_ALREADY_CANCELED,
                            containerId.ToString());

            logger.InfoFormat("CancelDownload: Container {0}", containerId.ToString());
            this.server.CancelClientDownload(containerId);
        }

        /// <inheritdoc/>
        public void CancelBiCaching(ImageIdentifier biIdentifier)
        {
            logger.InfoFormat("CancelBICaching: BI {0}", biIdentifier.ToString());
            this.server.CancelBiCaching(biIdentifier);
        }

        /// <inheritdoc/>
        public void CancelActiveDownloads()
        {
            logger.InfoFormat("CancelActiveDownloads");
            this.server.CancelActiveDownloads();
        }

        /// <inheritdoc/>
        public void DumpInfo(string dumpArgs)
        {
            logger.InfoFormat("Server info dump requested with '{0}'.", dumpArgs);
            this.server.DumpInfo(dumpArgs);
            // This line is logged only after DumpInfo returns normally. If DumpInfo throws, the
            // completion line is skipped.
            logger.Info("Dump completed.");
        }

        /// <inheritdoc/>
        public void GetProbHanlderMeasures(ContainerId containerId)
        {
            logger.InfoFormat("Geting ProbHanlder measures");
            // Nothing is returned to the caller here, since GetProbeResultAsync is called for its
            // effect only.
            this.server.GetProbeResultAsync(containerId);
        }

        /// <inheritdoc/>
        public void RestartDevice(ContainerId containerId)
        {
            logger.InfoFormat("RestartDevice: Device {0}", containerId.ToString());
            this.server.RestartClient(containerId);
        }

        /// <inheritdoc/>
        public void DumpQueuesContents()
        {
            logger.InfoFormat("Dumping all active queues contents");
            this.server.DumpQueuesContents();
        }

        /// <inheritdoc/>
        public override void MountVolume(int volumeId)
        {
            logger.InfoFormat("Mounting volume: {0}", volumeId);
            // volumeId is used only in the log message. LoadVolumes is called without it.
            this.serverEnvironment.ServerCommonEnvironment.LoadVolumes();
        }

        /// <inheritdoc/>
        public override void UnmountVolume(int volumeId)
        {
            logger.InfoFormat("Unmounting volume: {0}", volumeId);
            // Volumes are reloaded first. Then only the requested id is unmounted, passed as a
            // one-element list.
            this.serverEnvironment.ServerCommonEnvironment.LoadVolumes();
            this.serverEnvironment.VolumeMounter.UnmountVolumes(new List<int> { volumeId });
        }

        /// <inheritdoc/>
        public override void RefreshServer()
        {
            logger.InfoFormat("Refreshing server configuration");
            // The server's configuration is refreshed before the common environment reloads its
            // own config.
            this.server.RefreshConfiguration();
            this.serverEnvironment.ServerCommonEnvironment.ReloadConfig();
        }

        /// <inheritdoc/>
        public override void FlushSisTransactionLogs()
        {
            logger.InfoFormat("Flushing SIS transaction logs");
            try
            {
                // Fatal exceptions are rethrown with their stack intact. Any other failure is
                // logged as a warning and swallowed, so this handler returns normally.
                this.server.SyncVolumes();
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

        /// <inheritdoc/>
        public override void UpdatePersistentCaches(IDictionary<int, IEnumerable<Signature>> dataSignatures, IDictionary<int, IEnumerable<Signature>> metaSignatures)
        {
            logger.InfoFormat("Updating persistent caches");
            // Both dictionaries, keyed by int, are forwarded unchanged to the volume mounter.
            this.serverEnvironment.VolumeMounter.UpdatePersistentCaches(dataSignatures, metaSignatures);
        }

        /// <inheritdoc/>
        public override void CollectSysreportOnServer(ServerSysreportExcavatorParameters parameters)
        {
            logger.InfoFormat("CollectSysreportOnServer request");
            this.server.CollectServerSysReport(parameters);
        }

        /// <inheritdoc/>
        public override void StopServer()
        {
            logger.InfoFormat("Stopping Mirage server");
            this.server.TryRestartServer();
        }
    }
}
