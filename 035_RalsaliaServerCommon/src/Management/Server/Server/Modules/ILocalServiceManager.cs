/*
 * Contract for checking, starting and stopping a local service by name.
 */
namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface ILocalServiceManager
    {
        bool IsServiceInstalled(string serviceName);
        bool IsServiceRunning(string serviceName);
        void StartService(string serviceName);
        void StopService(string serviceName);
    }
}
