/*
 * Base for the ways a download can be aborted. Subclasses decide what to undo and return a
 * ServerError. The shared helpers report the abort as a DOWNLOAD_ABORTED event and turn an image
 * version into text for that event.
 */
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Server.Database;
using NHibernate;

namespace Ralsalia.Server.Server.Download
{
    public abstract class AbortDownloadHandler
    {
        public abstract ServerError AbortDownload(IServerEnvironment serverEnvironment, ICvdUtils cvdUtils, string messageStr, ContainerId containerId, Pvd pvd, EndPointImageInfo imageInfo);

        protected static void ReportAbortDownloadEvent(IServerEnvironment serverEnvironment, Pvd pvd, string messageStr, ServerEventMinorCode minorError, string extraParam)
        {
            // Logged at Info severity and keyed by the container id, the Pvd id and the pending
            // base image id, with the minor code and extra text chosen by the subclass.
            serverEnvironment.EventLogger.ReportAndLogEvent(pvd.Container.ContainerId.Id, pvd.PvdId.Id, pvd.PendingBaseImageID, null, pvd.Name, EventSeverity.Info, messageStr, ServerEventMajorCode.DOWNLOAD_ABORTED, minorError, extraParam);
        }

        protected static string GetVersionStr(ImageIdentifier version)
        {
            // A null version yields an empty string rather than null.
            return version == null ? "" : version.Format();
        }
    }
}
