/*
 * Declares a per-item download callback returning a bool, plus Wait, Abort and a progress token
 * setter.
 */
using Ralsalia.Agent;

namespace Ralsalia.Desktop.Service
{
    public interface IRegistryPrep
    {
        bool OnDownloadItemComplete(string path);
        void Wait();
        void Abort(bool graceful);
        void SetProgressToken(IProgressToken progressToken);
    }
}
