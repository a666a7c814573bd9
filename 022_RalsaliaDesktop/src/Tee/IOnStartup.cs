/*
 * Startup hook that is handed an IStartupReport and returns nothing.
 */
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Tee
{
    public interface IOnStartup
    {
        void OnStartup(IStartupReport startupReport);
    }
}
