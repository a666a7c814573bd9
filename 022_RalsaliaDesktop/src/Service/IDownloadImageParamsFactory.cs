/*
 * Declares the desktop service contract, which extends IDesktopServiceActions. It exposes
 * operation objects for image download, migration, restore, upload, sysreport, driver library,
 * layer recording and live app delivery. It also has methods to enqueue stop, shutdown, reboot and
 * arbitrary actions, snooze, pause or cancel transfers, run delayed actions and log state.
 */
using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public interface IDesktopService : IDesktopServiceActions
    {
        IDownloadImageOperation DownloadImageOperation { get; }
        Tee.IMigrationOperation MigrationOperation { get; }
        Tee.IRestoreOperation RestoreOperation { get; }
        IUploadOperation UploadOperation { get; }
        Common.ISysreportOperation SysreportOperation { get; }
        ISetDriverLibraryOperation SetDriverLibraryOperation { get; }
        ILayerRecordingOperation LayerRecordingOperation { get; }
        ILiveAppDeliveryOperation LiveAppDeliveryOperation { get; }

        void SafeLoop();
        void EnqueueStop();
        void EnqueueShutdown(ShutdownType enqueueShutdownType);
        void UploadNow();
        void Snooze(int snoozeMs, string username);
        void UncleanShutDown();
        void EnqueueRebootMachine();
        void OnLogin();
        void ExternalAuthenticate(string userName, string password);
        void NormalRestart(Notification.RebootRequestType rebootRequestType);
        void RestartDesktopService();
        /// <summary>
        /// EnqueueAction accepts any Action delegate. RunDelayedAction below pairs such a delegate
        /// with an int interval.
        /// </summary>
        void EnqueueAction(Action action);
        void PauseTransferAndConnect();
        void PauseTransferAndConnect(int interval);
        void RunDelayedAction(int interval, Action function);

        /// <summary>
        /// The second LogState overload lets the logged state carry a ServerError alongside the
        /// action name.
        /// </summary>
        void LogState(string action);
        void LogState(string action, Ralsalia.Common.ServerError error);
    }

    /// <summary>
    /// IDesktopServiceActions groups parameterless actions plus interval overloads of
    /// CancelTransferAndConnect. IDesktopService inherits it, so every desktop service
    /// implementation must provide both sets.
    /// </summary>
    public interface IDesktopServiceActions
    {
        void CancelTransferAndConnect();
        void CancelTransferAndConnect(int interval);
        void CancelCommitAndConnect();
        void WaitForInputIdleAction();
        void SelfUpgradeAction();
        void SelectNextActionOffline();
        void StartSync();
        void NoOperationAction();
    }
}
