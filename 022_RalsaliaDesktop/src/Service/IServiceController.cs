/*
 * Declares disposable control of a service using ServiceControllerStatus: start, stop, wait for a
 * status within a TimeSpan, read the status, and delete.
 */
using System;
using System.ServiceProcess;

namespace Ralsalia.Desktop.Service
{
    public interface IServiceController : IDisposable
    {
        void Start();
        void Stop();
        void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout);
        ServiceControllerStatus Status { get; }
        void Delete();
    }
}
