/*
 * Declares subscribing to a cancel-transfer event, cancelling or pausing transfers, aborting and
 * login handling. It also covers batch prefetch with a ServerError completion handler, cancelling
 * a pending boot, verification with an action, releasing snapshot objects, and enabling sleep and
 * the throttler.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public interface ISteadyState
    {
        void SubscribeForCancelTransferEvent(EventHandler subscribingFunction);
        /// <summary>
        /// Default arguments are compiled into callers, so changing CancelSource.Undefined here requires
        /// rebuilding the callers.
        /// </summary>
        void CancelTransfer(CancelSource source = CancelSource.Undefined);
        /// <summary>
        /// CommonCancelTransfer also defaults to CancelSource.Undefined, so the same caller-rebuild
        /// rule applies to changing its default.
        /// </summary>
        void CommonCancelTransfer(CancelSource source = CancelSource.Undefined);
        void PauseTransfer();
        void Abort(bool graceful);
        void OnLogin();

        void StartBatchPrefetch(bool urgent, Action<ServerError> completionHandler);
        void CancelPendingBoot();
        void StartVerification(Action action);
        void ReleaseSnapshotObjects();
        void EnableSleepAndThrottler();
    }
}
