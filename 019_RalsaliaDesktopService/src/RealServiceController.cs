using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// IServiceController over System.ServiceProcess.ServiceController; Delete removes the service
    /// from the service control manager.
    /// </summary>
    public class RealServiceController : IServiceController
    {
        private readonly ServiceController inner;

        public RealServiceController(string serviceName)
        {
            inner = new ServiceController(serviceName);
        }

        public static string LookupServiceDisplayName(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                return controller.DisplayName;
            }
        }

        public void Start()
        {
            inner.Start();
        }

        public void Stop()
        {
            inner.Stop();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            inner.WaitForStatus(desiredStatus, timeout);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                inner.Refresh();
                return inner.Status;
            }
        }

        public void Delete()
        {
            if (!DeleteService(inner.ServiceHandle.DangerousGetHandle()))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        public void Dispose()
        {
            inner.Dispose();
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr hService);
    }
}
