/*
 * Hook that receives CommitParameters for a user data restore.
 */
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Tee
{
    public interface IOnRestoreUserData
    {
        void OnRestoreUserData(CommitParameters commitParameters);
    }
}
