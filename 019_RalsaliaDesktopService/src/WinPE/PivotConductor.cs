/*
 * Runs the native pivot routine on the system directory. RunPivot takes the system directory from
 * path lore and strips its trailing slash. CallPivotDll then prefixes the path through
 * PathPrepender.NativePrependAbsoluteFilePath and calls RunFromPe in the pivot DLL whose bitness
 * matches the running process.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service.WinPE
{
    public class PivotConductor
    {
        private IPathLore pathLore = T.Self.GetPathLore();

        public void RunPivot()
        {
            string systemDir = pathLore.GetPath(SpecialPath.SystemDir);
            systemDir = PathUtils.RemoveTrailingSlash(systemDir);
            CallPivotDll(systemDir);
        }

        public static void CallPivotDll(string systemDir)
        {
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one. A native DLL of the
            // other bitness cannot be loaded into the process.
            var is64BitProcess = (IntPtr.Size == 8);
            var fullSystemPath = PathPrepender.NativePrependAbsoluteFilePath(systemDir);
            if (is64BitProcess)
                DllImport_x64.RunFromPe(fullSystemPath);
            else
                DllImport_x86.RunFromPe(fullSystemPath);
        }

        /// <summary>
        /// Both nested classes bind the same export to different DLL paths. P/Invoke loads a
        /// library only on the first call, so only the DLL for the branch taken is ever loaded.
        /// </summary>
        private static class DllImport_x64
        {
            /// <summary>
            /// DllImport for pivot 64bit dll
            /// </summary>
            /// <param name="systemDir">Full path to system directory</param>
            [DllImport("x64\\Ralsalia.Desktop.Pivot.dll", SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void RunFromPe(string systemDir);
        }

        private static class DllImport_x86
        {
            /// <summary>
            /// DllImport for pivot x86 (32bit) dll
            /// </summary>
            /// <param name="systemDir">Full path to system directory</param>
            [DllImport("x86\\Ralsalia.Desktop.Pivot.dll", SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void RunFromPe(string systemDir);
        }
    }
}
