/*
 * Rolls back a pending base image download, but only if the image the endpoint reports matches the
 * Pvd's pending base image. On a match it rejects the assignment, drops the pending layers, closes
 * the container's operation in progress and reports a ROLLBACK_BASE_IMAGE event, in that order. On
 * a mismatch or null info it changes nothing and returns BadImageVersion.
 */
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Logging;

using NHibernate;

namespace Ralsalia.Server.Server.Download
{
    public class AbortDownloadImageHandler : AbortDownloadHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (AbortDownloadImageHandler));

        public override ServerError AbortDownload(IServerEnvironment serverEnvironment, ICvdUtils cvdUtils, string messageStr, ContainerId containerId, Pvd pvd, EndPointImageInfo imageInfo)
        {
            var requestedImageId = pvd.PendingBaseImage.GetImageIdentifier();
            // For example, if the pending image is version 5 and the endpoint reports 5, the
            // rollback proceeds; if it reports 4, or reports nothing at all, no state is touched.
            if (imageInfo != null && imageInfo.ActualBaseImageIdentifier.Equals(requestedImageId))
            {
                logger.InfoFormat("AbortDownloadHandler rollback to previous BI {0}, removing from pending list", imageInfo);
                cvdUtils.SetAssignmentStatus(pvd, imageInfo, null, AssignmentStatus.Rejected);
                cvdUtils.RemovePendingLayers(pvd);
                CompleteOperationInProgress(serverEnvironment, containerId);
                // The event's extra text is the rolled-back version, taken from the endpoint info.
                ReportAbortDownloadEvent(serverEnvironment, pvd, messageStr, ServerEventMinorCode.ROLLBACK_BASE_IMAGE, GetVersionStr(imageInfo.ActualBaseImageIdentifier));
                return ServerError.Success;
            }
            else
            {
                logger.InfoFormat("AbortDownloadHandler rollback to previus BI failed: {0} does not match the current pending BI {1}", imageInfo, requestedImageId);
                return ServerError.BadImageVersion;
            }
        }

        private void CompleteOperationInProgress(IServerEnvironment serverEnvironment, ContainerId containerId)
        {
            // Runs inside a storage update, so the completion happens within that session's
            // transaction.
            serverEnvironment.Storage.RunUpdate(s => serverEnvironment.CommonStorageOperations.CompleteOperationInProgress(s, containerId));
        }
    }
}
