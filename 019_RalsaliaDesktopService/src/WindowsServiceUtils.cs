using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Tells the service control manager how the service's start and stop progress, through the
    /// service's status handle (advapi32 SetServiceStatus). Without a handle (a host with no
    /// service control manager) there is no one to tell.
    /// </summary>
    public static class WindowsServiceUtils
    {
        private const int SERVICE_WIN32_OWN_PROCESS = 0x10;
        private const int SERVICE_START_PENDING = 2;
        private const int SERVICE_STOP_PENDING = 3;
        private const int SERVICE_RUNNING = 4;
        private const int SERVICE_ACCEPT_STOP = 0x1;
        private const int SERVICE_ACCEPT_SHUTDOWN = 0x4;
        private const int SERVICE_ACCEPT_SESSIONCHANGE = 0x80;
        private const int SERVICE_ACCEPT_PRESHUTDOWN = 0x100;
        private const int PendingWaitHintMs = 60 * 1000;

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public int serviceType;
            public int currentState;
            public int controlsAccepted;
            public int win32ExitCode;
            public int serviceSpecificExitCode;
            public int checkPoint;
            public int waitHint;
        }

        private static int checkPoint;

        public static void MarkServiceAsStartPending(IntPtr serviceHandle)
        {
            SetState(serviceHandle, SERVICE_START_PENDING, 0, PendingWaitHintMs);
        }

        public static void MarkServiceAsStarted(IntPtr serviceHandle)
        {
            SetState(serviceHandle, SERVICE_RUNNING,
                SERVICE_ACCEPT_STOP | SERVICE_ACCEPT_SHUTDOWN | SERVICE_ACCEPT_SESSIONCHANGE | SERVICE_ACCEPT_PRESHUTDOWN, 0);
        }

        public static void MarkServiceAsStopPending(IntPtr serviceHandle)
        {
            SetState(serviceHandle, SERVICE_STOP_PENDING, 0, PendingWaitHintMs);
        }

        private static void SetState(IntPtr serviceHandle, int state, int controlsAccepted, int waitHint)
        {
            if (serviceHandle == IntPtr.Zero)
            {
                return;
            }
            bool pending = state == SERVICE_START_PENDING || state == SERVICE_STOP_PENDING;
            var status = new SERVICE_STATUS
            {
                serviceType = SERVICE_WIN32_OWN_PROCESS,
                currentState = state,
                controlsAccepted = controlsAccepted,
                checkPoint = pending ? ++checkPoint : 0,
                waitHint = waitHint
            };
            SetServiceStatus(serviceHandle, ref status);
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr serviceStatusHandle, ref SERVICE_STATUS serviceStatus);
    }
}
