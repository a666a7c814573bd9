/*
 * Shows progress on the current process's taskbar button through a taskbar COM object created
 * once, when the class is first used. On systems older than Windows 7, or when creating or
 * initialising that object throws, the object stays null. Each public call checks the OS version
 * again, then logs and swallows any exception, so progress updates never throw to callers.
 */
using System;
using System.Diagnostics;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Notification.Win7;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    ///     Wrapper for the Windows 7 taskbar using the ITaskbarList4 API
    ///     https://msdn.microsoft.com/en-us/library/windows/desktop/dd391692(v=vs.85).aspx
    ///     This class is not thread safe.
    /// </summary>
    public class Win7Taskbar
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (Win7Taskbar));

        /// <summary>
        /// Set during static initialisation, where HrInit runs before any other method of the
        /// interface is used.
        /// </summary>
        private static ITaskbarList4 taskbarList = InitTaskbarList();

        public static void SetProgressState(TBPFLAG flag)
        {
            try
            {
                if (!IsSupportedOs()) return;

                IntPtr ownerHandle = OwnerHandle();
                taskbarList.SetProgressState(ownerHandle, flag);
            }
            catch (Exception e)
            {
                logger.WarnFormat("SetProgressState caught exception {0}", e.Message);
            }
        }

        public static void SetProgressValue(int value, int max)
        {
            try
            {
                if (!IsSupportedOs()) return;

                IntPtr ownerHandle = OwnerHandle();
                // Convert.ToUInt32 throws OverflowException for a negative argument; the catch
                // logs it and the bar is left unchanged. For example, value 30 with max 100 fills
                // the bar to 30%.
                taskbarList.SetProgressValue(ownerHandle, Convert.ToUInt32(value), Convert.ToUInt32(max));
            }
            catch (Exception e)
            {
                logger.WarnFormat("SetProgressValue caught exception {0}", e.Message);
            }
        }

        private static bool IsSupportedOs()
        {
            return OsVersionUtils.IsWin7OrLaterAnyBitness(T.Self.GetOsVersion());
        }

        private static ITaskbarList4 InitTaskbarList()
        {
            try
            {
                if (!IsSupportedOs()) return null;
                var taskbarList = (ITaskbarList4) new CTaskbarList();
                taskbarList.HrInit();
                return taskbarList;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static IntPtr OwnerHandle()
        {
            // MainWindowHandle is IntPtr.Zero when the process has no main window.
            return Process.GetCurrentProcess().MainWindowHandle;
        }
    }
}
