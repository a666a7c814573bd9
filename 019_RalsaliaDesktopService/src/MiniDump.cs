/*
 * Writes a Windows minidump of the running process to a timestamped file through dbghelp's
 * MiniDumpWriteDump. The dump flags come from the hexadecimal "miniDumpType" configuration value,
 * and the MiniDumpDisabled value turns dumping off. TakeMiniDump wraps UnsafeTakeMiniDump and
 * turns any exception into a warning, so callers on failure paths do not receive a new exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class MiniDump
    {
        [DllImport(@"dbghelp.dll", EntryPoint = "MiniDumpWriteDump")]
        static extern bool MiniDumpWriteDump(IntPtr hProcess, Int32 ProcessId,
            IntPtr hFile, MiniDumpType DumpType, IntPtr ExceptionParam, IntPtr UserStreamParam,
            IntPtr CallackParam);


        /// <summary>
        /// Bit flags passed straight to MiniDumpWriteDump, so they can be combined: a configured
        /// value of 6 is MiniDumpWithFullMemory together with MiniDumpWithHandleData.
        /// </summary>
        internal enum MiniDumpType : int
        {
            // From http://msdn.microsoft.com/en-us/library/ms680519(VS.85).aspx
            MiniDumpNormal = 0,
            MiniDumpWithDataSegs = 1 << 0,
            MiniDumpWithFullMemory = 1 << 1,
            MiniDumpWithHandleData = 1 << 2,
            MiniDumpFilterMemory = 1 << 3,
            MiniDumpScanMemory = 1 << 4,
            MiniDumpWithUnloadedModules = 1 << 5,
            MiniDumpWithIndirectlyReferencedMemory = 1 << 6,
            MiniDumpFilterModulePaths = 1 << 7,
            MiniDumpWithProcessThreadData = 1 << 8,
            MiniDumpWithPrivateReadWriteMemory = 1 << 9,
            MiniDumpWithoutOptionalData = 1 << 10,
            MiniDumpWithFullMemoryInfo = 1 << 11,
            MiniDumpWithThreadInfo = 1 << 12,
            MiniDumpWithCodeSegs = 1 << 13,
            MiniDumpDisabled = 0xfffffff,
        }

        public static void TakeMiniDump()
        {
            try
            {
                UnsafeTakeMiniDump();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to take mini dump, exception message: {0}", e.Message);
            }
        }

        public static void UnsafeTakeMiniDump()
        {
            // Don't take mini dump if the mini dump type is disabled
            IConfiguration config = T.Self.GetConfiguration();
            // The setting is parsed as base 16, so "2" gives MiniDumpWithFullMemory and "fffffff"
            // gives MiniDumpDisabled. A non-hex value throws here, before any file is created.
            MiniDumpType miniDumpType = (MiniDumpType)Convert.ToUInt32(config.GetConfigString("miniDumpType"), 16);
            if (miniDumpType == MiniDumpType.MiniDumpDisabled)
            {
                return;
            }
            // The name is the configured base path, then a dot, the local time as
            // yyyy-MM-dd_HH-mm-ss, and ".dmp". Two dumps in the same second get the same name, and
            // File.Create overwrites the first.
            string miniDumpPath = T.Self.GetPathLore().GetPath(SpecialPath.MiniDumpPath) + "." + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".dmp";
            using (FileStream stream = File.Create(miniDumpPath))
            {
                Process process = Process.GetCurrentProcess();
                MiniDumpWriteDump(process.Handle, process.Id, stream.SafeFileHandle.DangerousGetHandle(), miniDumpType, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MiniDump));
    }
}
