/*
 * Holds the process-wide IWin32Api instance used for native calls such as the taskbar refresh;
 * being a public static field, it can be replaced.
 */
using Ralsalia.Desktop.Common;
using System.Security.Permissions;
using System.Security;

namespace Ralsalia.Desktop.Notification
{
    public class NotifyWin32
    {
        public static IWin32Api win32Api = new Ralsalia.Desktop.Common.Win32Api();
    }
}
