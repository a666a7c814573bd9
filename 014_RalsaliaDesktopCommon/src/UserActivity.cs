/*
 * Reads the tick count of the most recent user input in the session through the Win32
 * GetLastInputInfo call.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Common
{
    public class UserActivity
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UserActivity));

        public static int GetLastInputTickCount()
        {
            Win32Defs.LASTINPUTINFO info = new Win32Defs.LASTINPUTINFO();
            // cbSize must hold the size of the structure before the call is made.
            info.cbSize = (uint)Marshal.SizeOf(info);
            info.dwTime = 0;

            if (!Win32Defs.GetLastInputInfo(ref info))
            {
                logger.WarnFormat("GetLastInputInfo failed.");
                throw new Win32Exception();
            }
            // dwTime is unsigned, so the cast wraps values above int.MaxValue to negatives; for
            // example, 2147483648 becomes -2147483648.
            return (int)info.dwTime;
        }
    }
}
