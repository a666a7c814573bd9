using System.ServiceProcess;

namespace Ralsalia.Server.Common.MongoServices
{
    /// <summary>
    /// Every operation has a local and a remote form. The remote form takes the host first.
    /// </summary>
    public interface IManagementServiceManager
    {
        /// <summary>
        /// Checks if the specified service on local machine is disabled
        /// </summary>
        /// <param name="serviceName">the name of the service, e.g. MongoDB or MongoDb_Arbiter</param>
        bool IsDisabled(string serviceName);

        /// <summary>
        /// Checks if the specified service on remote machine is disabled
        /// </summary>
        /// <param name="hostName">host name as string or ip as string ("192.168.1.65")</param>
        /// <param name="serviceName">the name of the service, e.g. MongoDB or MongoDb_Arbiter</param>
        bool IsDisabled(string hostName, string serviceName);

        /// <summary>
        /// Change start mode of specified service on local machine
        /// </summary>
        /// <param name="serviceName"> the name of the service, e.g. MongoDB or MongoDb_Arbiter</param>
        /// <param name="mode">the type of the new start mode: Disabled, Manual, Automatic</param>
        bool ChangeStartMode(string serviceName, string mode);

        /// <summary>
        /// Change start mode of specified service on remote machine
        /// </summary>
        /// <param name="hostName">host name as string or ip as string ("192.168.1.65")</param>
        /// <param name="serviceName">the name of the service, e.g. MongoDB or MongoDb_Arbiter</param>
        /// <param name="mode">the type of the new start mode: Disabled, Manual, Automatic</param>
        bool ChangeStartMode(string hostName, string serviceName, string mode);

        /// <summary>
        /// ServiceControllerStatus is the System.ServiceProcess state, such as Stopped,
        /// StartPending, StopPending, Running or a pause state. A stopped service is not
        /// necessarily disabled, so check that with IsDisabled on its own.
        /// </summary>
        ServiceControllerStatus GetServiceStatus(string serviceName);
        ServiceControllerStatus GetServiceStatus(string host, string serviceName);

        /// <summary>
        /// Start and stop return nothing, unlike ChangeStartMode, which returns a bool.
        /// </summary>
        void StartService(string serviceName);
        void StartService(string hostName, string serviceName);

        void StopService(string serviceName);
        void StopService(string hostName, string serviceName);
    }
}
