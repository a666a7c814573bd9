/*
 * Declares a single completion callback that receives the ServerError status of a file restore.
 */
using Ralsalia.Common;

namespace Ralsalia.Desktop.Service
{
    public interface IFileRestoreHandler
    {
        void OnRestoreFileComplete(ServerError status);
    }
}
