/*
 * Aborts a rebase by putting the container into the PendingRestore state, resuming it and
 * reporting a RESTORE_ABORTED event. It ignores cvdUtils and the image info and always returns
 * Success.
 */
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Server.Database;
using NHibernate;

namespace Ralsalia.Server.Server.Download
{
    public class AbortRebaseHandler : AbortDownloadHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AbortRebaseHandler));

        public override ServerError AbortDownload(IServerEnvironment serverEnvironment, ICvdUtils cvdUtils, string messageStr, ContainerId containerId, Pvd pvd, EndPointImageInfo imageInfo)
        {
            logger.InfoFormat("AbortDownloadHandler Restore rejected, setting device to pending state");
            // The pending state is set before the container is resumed.
            serverEnvironment.ServerStorageAdapter.SetPendingState(containerId, PendingState.PendingRestore);
            serverEnvironment.ServerStorageAdapter.UpdateContainerSuspendState(containerId, ContainerMode.Resumed);
            // No extra text is attached to this event.
            ReportAbortDownloadEvent(serverEnvironment, pvd, messageStr, ServerEventMinorCode.RESTORE_ABORTED, null);
            return ServerError.Success;
        }
    }
}
