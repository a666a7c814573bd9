/*
 * Parameterless void hook for commit cancellation.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IOnCancelCommit
    {
        void OnCancelCommit();
    }
}
