/*
 * Exposes two Wpeutil.dll functions through P/Invoke, one to restart WinPE and one to set a page
 * file, and returns their integer results unchanged without interpreting them.
 */
using System.Runtime.InteropServices;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service.WinPE
{
    public class WinPeApi : IWinPeApi
    {
        /// <summary>
        /// Values passed to WpeShutdown; RestartWinPe only ever passes RESTART.
        /// </summary>
        public enum SHUTDOWN_TYPE : uint
        {
            SHUTDOWN = 0,
            RESTART = 1,
        }

        [DllImport("Wpeutil.dll", CharSet = CharSet.Unicode, SetLastError = true,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int WpeShutdown(SHUTDOWN_TYPE type);

        [DllImport("Wpeutil.dll", CharSet = CharSet.Unicode, SetLastError = true,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int WpeSetPageFile(string path, int sizeInMB);

        public int RestartWinPe()
        {
            return WpeShutdown(SHUTDOWN_TYPE.RESTART);
        }

        /// <summary>
        /// Size is in megabytes and goes straight to WpeSetPageFile along with the path.
        /// </summary>
        public int CreatePageFile(string path, int sizeInMB)
        {
            return WpeSetPageFile(path, sizeInMB);
        }
    }
}
