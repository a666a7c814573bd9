/*
 * Cancels a device provisioning download, using the same image match check as the base image
 * rollback. On a match it reports DEVICE_PROVISIONING_FAILED with the container id as extra text,
 * then rejects the assignment. It then returns the container to conditional pending activation and
 * queues removal of the Pvd. On a mismatch or null info it returns BadImageVersion and changes
 * nothing.
 */
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.v3;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Server.Database;

namespace Ralsalia.Server.Server.Download
{
    public class AbortProvisioningHandler : AbortDownloadHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AbortDownloadImageHandler));

        public override ServerError AbortDownload(IServerEnvironment serverEnvironment, ICvdUtils cvdUtils, string messageStr, ContainerId containerId, Pvd pvd, EndPointImageInfo imageInfo)
        {
            var requestedImageId = pvd.PendingBaseImage.GetImageIdentifier();
            if (imageInfo != null && imageInfo.ActualBaseImageIdentifier.Equals(requestedImageId))
            {
                logger.InfoFormat("AbortDownloadHandler for provisioning of {0} - cleaning up CVD", imageInfo);
                // Here the event is reported before any state change, unlike the base image
                // rollback, which reports last.
                ReportAbortDownloadEvent(serverEnvironment, pvd, messageStr, ServerEventMinorCode.DEVICE_PROVISIONING_FAILED, containerId.ToString());
                cvdUtils.SetAssignmentStatus(pvd, imageInfo, null, AssignmentStatus.Rejected);
                RevertToPending(serverEnvironment, containerId, pvd);
                return ServerError.Success;
            }
            else
            {
                logger.InfoFormat("AbortDownloadHandler for provisioning of {0} is not available: {0} does not match the current pending BI {1}", imageInfo, requestedImageId);
                return ServerError.BadImageVersion;
            }
        }

        /// <summary>
        /// The database marks are written synchronously, while the actual removal is deferred to a
        /// background work task.
        /// </summary>
        private void RevertToPending(IServerEnvironment env, ContainerId containerId, Pvd pvd)
        {
            env.ServerStorageAdapter.SetConditionalPendingActivationState(containerId);
            env.ServerStorageAdapter.MarkCvdAndContainersForRemoval(pvd.PvdId);
            // A single-element array, used both as the task's target list and as the ids passed to
            // the queue.
            PvdId[] pvdIdArr = new[] { pvd.PvdId };

            var task = new RemoveCvdWorkTask(pvdIdArr, null, env.ServerCommonEnvironment);
            env.WorkQueue.EnqueueTask(task, 0, pvdIdArr);
        }
    }
}
