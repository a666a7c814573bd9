/*
 * Hook that receives the CommitParameters before a commit.
 */
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Tee
{
    public interface IOnPreCommit
    {
        void OnPreCommit(CommitParameters commitParameters);
    }
}
