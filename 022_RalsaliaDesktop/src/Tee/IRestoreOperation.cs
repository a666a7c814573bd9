/*
 * Restore workflow steps as parameterless calls: actions for restore, rebase, user data and
 * streaming, finish calls for each, and a cancel for pending reboot streaming.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IRestoreOperation
    {
        void RestoreAction();
        void RebaseAction();
        void RestoreUserDataAction();
        void StreamingAction();
        void PendingRebootStreamingAction();
        void FinishRestoreUserData();
        void FinishRestore();
        void FinishRebase();
        void FinishPendingRebootStreaming();
        void CancelPendingRebootStreaming();
        void FinishStreaming();
    }
}
