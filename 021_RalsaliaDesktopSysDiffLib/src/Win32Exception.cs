using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.SysDiffLib
{
    /// <summary>
    /// A failed Windows call: the formatted message, with the thread's last Win32 error code.
    /// </summary>
    public class Win32Exception : System.ComponentModel.Win32Exception
    {
        public Win32Exception(string format, params object[] args)
            : base(Marshal.GetLastWin32Error(), String.Format(format, args))
        {
        }
    }
}
