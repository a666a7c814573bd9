/*
 * Upload start hook that is told the reference machine status and whether a capture is in
 * progress.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IOnStartUpload
    {
        void OnStartUpload(bool isReferenceMachine, bool captureInProgress);
    }
}
