/*
 * Contract that starts, stops and queries a service by integer id, returning a ServerNode or a
 * ServiceControllerStatus.
 */
using System.ServiceProcess;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IServiceManager
    {
        ServerNode StartService(int id);

        ServerNode StopService(int id);

        ServiceControllerStatus ServiceStatus(int id);
    }
}
