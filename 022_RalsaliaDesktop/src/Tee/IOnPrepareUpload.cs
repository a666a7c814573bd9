/*
 * Upload preparation hook that is told whether this is a reference machine.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IOnPrepareUpload
    {
        void OnPrepareUpload(bool isReferenceMachine);
    }
}
