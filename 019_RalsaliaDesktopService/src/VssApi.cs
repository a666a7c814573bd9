/*
 * Wraps a native VSS helper library for taking, validating, querying, deleting, releasing and
 * cancelling volume snapshots. Each public method calls the nested DllImports dispatcher, which
 * chooses between three sets of P/Invoke declarations using flags set once in its static
 * constructor. It uses the XP library when the OS major version is 5 and the OS is not a server
 * OS; otherwise it picks the x64 or x86 2003 library by process pointer size. Native calls report
 * an exit code plus a lastError value. Query and validate throw VssWrapperException on a non-zero
 * exit code, delete throws VssSnapshotException, cancel only logs, and TakeVssSnapshot hands both
 * codes back to the caller.
 */
using System;
using Ralsalia.Desktop.Common;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using System.Runtime.InteropServices;
using Ralsalia.Desktop.Tee;
using System.Text;
using Ralsalia.Common.Exceptions;
using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    public class VssApi : IVssApi
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VssApi));

        /// <summary>
        /// Fills vssDeviceName and timestamp for a snapshot id. On a non-zero exit code it throws
        /// before vssDeviceName is assigned; the log line before that check always records what the
        /// native call returned.
        /// </summary>
        public void QueryVssSnapshotInfo(string vssSnapshotId, out string vssDeviceName, out long timestamp)
        {
            uint lastError;
            // A 260-character buffer that the native call writes the device name into.
            StringBuilder deviceNameBuilder = new StringBuilder(260);
            int exitCode = DllImports.QueryVssSnapshotInfo(vssSnapshotId, deviceNameBuilder, out timestamp, out lastError);

            logger.DebugFormat(
                "Query vss snapshot paths completed: vssSnapshotId={0} vssDeviceName={1} timestamp={2} exit code={3} lastError={4}",
                vssSnapshotId, deviceNameBuilder.ToString(), timestamp, exitCode, lastError);

            if (exitCode != 0)
            {
                // The exit code is offset by 1000 before wrapping, so native exit code 3 becomes
                // 1003; the native last error is kept alongside.
                throw new VssWrapperException((ulong)exitCode + 1000ul, lastError);
            }

            vssDeviceName = deviceNameBuilder.ToString();
            
            // An empty name is returned unchanged, because the rewrite below needs at least one
            // character.
            if(String.IsNullOrEmpty(vssDeviceName))
            {
                return;
            }

            // Replaces the first character with a backslash, e.g. a returned "Xabc" becomes
            // "\abc".
            vssDeviceName = @"\" + vssDeviceName.Substring(1);
        }

        /// <summary>
        /// Never throws on a native failure. exitCode and lastError are passed back to the caller,
        /// and the writer statuses reported by the native side are converted into a managed list.
        /// </summary>
        public void TakeVssSnapshot(
            VSS_VOLUME[] volumes,
            bool forceSystemProvider,
            bool persistent,
            out string snapshotSetId,
            out List<WRITER_STATUS> writersStatus,
            out uint lastError,
            out int exitCode)
        {
            uint failedWritersStatusCount = 0;
            IntPtr failedWritersStatus = IntPtr.Zero;
            StringBuilder snapshotSetIdBuilder = new StringBuilder(260);
            // The array length is what the native side receives as the volume count.
            exitCode = DllImports.TakeVssSnapshot(
                volumes,
                volumes.Length,
                forceSystemProvider,
                persistent,
                snapshotSetIdBuilder,
                out lastError,
                out failedWritersStatus,
                out failedWritersStatusCount);

            // Runs whatever the exit code. With a zero count the list stays empty and the pointer
            // is never read.
            MarshalWritersStatus(failedWritersStatus, failedWritersStatusCount, out writersStatus);

            // Read after the call whatever the exit code, so on failure it holds whatever the
            // native side wrote.
            snapshotSetId = snapshotSetIdBuilder.ToString();
        }

        /// <summary>
        /// Reads writersStatusCount consecutive WRITER_STATUS structures, starting at
        /// writersStatus, into a new list. Each structure lies SizeOf(WRITER_STATUS) bytes after
        /// the previous one.
        /// </summary>
        private static void MarshalWritersStatus(IntPtr writersStatus, uint writersStatusCount, out List<WRITER_STATUS> writersStatusList)
        {
            writersStatusList = new List<WRITER_STATUS>();

            long startOfWritersStatus = writersStatus.ToInt64();
            for (int i = 0; i < writersStatusCount; i++)
            {
                // Worked example: if WRITER_STATUS marshals to 24 bytes, item 2 starts 48 bytes
                // past the start. The offset and base are both long, so 64-bit addresses keep
                // their full width.
                long itemOffset = (long)Marshal.SizeOf(typeof(WRITER_STATUS)) * i;
                IntPtr itemPtr = new IntPtr(startOfWritersStatus + itemOffset);

                // Each element is marshalled from native memory into a managed WRITER_STATUS value
                // before it is added.
                WRITER_STATUS item = (WRITER_STATUS)Marshal.PtrToStructure(itemPtr, typeof(WRITER_STATUS));

                writersStatusList.Add(item);
            }
        }

        /// <summary>
        /// Deletes a persistent snapshot set by id. A non-zero exit code throws
        /// VssSnapshotException, with both codes in the message.
        /// </summary>
        public void DeletePersistentVssSnapshotById(string snapshotSetId)
        {
            logger.DebugFormat("Deleting persistent snapshot {0}", snapshotSetId);

            uint lastError;
            uint exitCode = DllImports.DeleteVssSnapshot(snapshotSetId, out lastError);

            logger.DebugFormat(
                "Delete snapshot completed: exit code={0} lastError={1}", exitCode, lastError);

            if (exitCode != 0)
            {
                throw new VssSnapshotException(string.Format("Failed to delete persistent VSS snapshot, exit code={0} lastError={1}", exitCode, lastError));
            }
        }

        /// <summary>
        /// The native release returns nothing, so there is no result to check or log here.
        /// </summary>
        public void ReleaseVssSnapshot()
        {
            DllImports.ReleaseVssSnapshots();
        }

        /// <summary>
        /// Uses the same 1000 offset as QueryVssSnapshotInfo when the native validation fails.
        /// </summary>
        public void ValidateVssSnapshot()
        {
            logger.InfoFormat("Validating VSS snapshot");

            uint lastError;
            var exitCode = DllImports.ValidateVssSnapshots(out lastError);

            if (exitCode != 0)
            {
                throw new VssWrapperException((ulong)exitCode + 1000ul, lastError);
            }
        }

        /// <summary>
        /// A failed cancel is only logged as a warning and never throws.
        /// </summary>
        public void Cancel()
        {
            logger.Info("Canceling VSS Snapshot");
            uint lastError;
            int exitCode = DllImports.Cancel(out lastError);

            if (exitCode != 0)
            {
                logger.WarnFormat("Problem canceling snapshot {0} {1}", exitCode, lastError);
            }
        }

        // DllImports must be the last thing in the class, otherwise coverity complains: PARSE_ERROR
        private static class DllImports
        {
            /// <summary>
            /// Set once by the static constructor before any dispatcher method runs. Every
            /// dispatcher checks isXp first, then is64.
            /// </summary>
            private static bool isXp;
            private static bool is64;

            /// <summary>
            /// IntPtr.Size is 8 in a 64-bit process, so is64 reflects the running process rather
            /// than the OS. T.Self.IsServerOs separates client XP from server editions that also
            /// report major version 5.
            /// </summary>
            static DllImports()
            {
                isXp = Environment.OSVersion.Version.Major == 5 && !T.Self.IsServerOs();
                is64 = IntPtr.Size == 8;
            }

            /// <summary>
            /// The second parameter carries the number of volumes the public TakeVssSnapshot passes
            /// in. All three branches receive identical arguments.
            /// </summary>
            public static int TakeVssSnapshot(
                VSS_VOLUME[] volumes, 
                int vssDeviceNameSize,
                bool forceSystemProvider,
                bool persistent,
                StringBuilder snapshotSetIdBuilder,
                out uint lastError,
                out IntPtr failedWritersStatus, 
                out uint failedWritersStatusCount)
            {
                // XP takes precedence over bitness in this choice.
                if (isXp)
                {
                    return DllImportsXp.TakeVssSnapshot(volumes, vssDeviceNameSize, forceSystemProvider, persistent, snapshotSetIdBuilder, out lastError, out failedWritersStatus, out failedWritersStatusCount);
                }
                else if(is64)
                {
                    return DllImports2003_x64.TakeVssSnapshot(volumes, vssDeviceNameSize, forceSystemProvider, persistent, snapshotSetIdBuilder, out lastError, out failedWritersStatus, out failedWritersStatusCount);
                }
                else
                {
                    return DllImports2003_x86.TakeVssSnapshot(volumes, vssDeviceNameSize, forceSystemProvider, persistent, snapshotSetIdBuilder, out lastError, out failedWritersStatus, out failedWritersStatusCount);
                }
            }

            public static void ReleaseVssSnapshots()
            {
                if (isXp)
                {
                    DllImportsXp.ReleaseVssSnapshots();
                }
                else if (is64)
                {
                    DllImports2003_x64.ReleaseVssSnapshots();
                }
                else
                {
                    DllImports2003_x86.ReleaseVssSnapshots();
                }
            }

            /// <summary>
            /// Same three-way selection as TakeVssSnapshot; only the lastError out value is
            /// returned alongside the exit code.
            /// </summary>
            public static int ValidateVssSnapshots([Out] out uint lastError)
            {
                if (isXp)
                {
                    return DllImportsXp.ValidateVssSnapshots(out lastError);
                }
                else if (is64)
                {
                    return DllImports2003_x64.ValidateVssSnapshots(out lastError);
                }
                else
                {
                    return DllImports2003_x86.ValidateVssSnapshots(out lastError);
                }
            }

            /// <summary>
            /// Same selection order. The result is only logged by the public Cancel, never thrown.
            /// </summary>
            public static int Cancel([Out] out uint lastError)
            {
                if (isXp)
                {
                    return DllImportsXp.Cancel(out lastError);
                }
                else if (is64)
                {
                    return DllImports2003_x64.Cancel(out lastError);
                }
                else
                {
                    return DllImports2003_x86.Cancel(out lastError);
                }
            }

            /// <summary>
            /// Returns uint rather than int, matching the DeleteVssSnapshot declarations in all
            /// three import classes.
            /// </summary>
            public static uint DeleteVssSnapshot(string snapshotSetId, out uint lastError)
            {
                if (isXp)
                {
                    return DllImportsXp.DeleteVssSnapshot(snapshotSetId, out lastError);
                }
                else if (is64)
                {
                    return DllImports2003_x64.DeleteVssSnapshot(snapshotSetId, out lastError);
                }
                else
                {
                    return DllImports2003_x86.DeleteVssSnapshot(snapshotSetId, out lastError);
                }
            }

            /// <summary>
            /// The caller's 260-character StringBuilder is handed straight through to the chosen
            /// library.
            /// </summary>
            public static int QueryVssSnapshotInfo(string vssSnapshotId, StringBuilder deviceNameBuilder, out long timestamp, out uint lastError)
            {
				if (isXp)
				{
					return DllImportsXp.QueryVssSnapshotInfo(vssSnapshotId, deviceNameBuilder, out timestamp, out lastError);
				}
				else if (is64)
				{
					return DllImports2003_x64.QueryVssSnapshotInfo(vssSnapshotId, deviceNameBuilder, out timestamp, out lastError);
				}
				else
				{
					return DllImports2003_x86.QueryVssSnapshotInfo(vssSnapshotId, deviceNameBuilder, out timestamp, out lastError);
				}
            }
        }

        /// <summary>
        /// P/Invoke declarations for the 64-bit 2003 library, loaded by the relative path under
        /// x64\. The three declaration classes share entry points and signatures and differ in
        /// library path.
        /// </summary>
        private static class DllImports2003_x64
        {
            // Pass snapshotSetIdBuilder with maximum(260) charecters length as input
            // In case that snapshot was not taken successfully WRITER_STATUS* failedWritersStatus != null and should be freed (delete[])
            [DllImport(@"x64\Ralsalia.Desktop.VSS.2003.dll", EntryPoint = "TakeVssSnapshot", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int TakeVssSnapshot(
                [In, Out, MarshalAs(UnmanagedType.LPArray)] VSS_VOLUME[] volumes,
                [MarshalAs(UnmanagedType.U4)] int numOfVolumes,
                [MarshalAs(UnmanagedType.I1)] bool forceSystemProvider,
                bool persistent,
                StringBuilder napshotSetIdBuilder,
                out uint lastError,
                out IntPtr failedWritersStatus, 
                out uint failedWritersStatusCount);

            /// <summary>
            /// Takes and returns nothing, so a failed release cannot be seen from managed code.
            /// </summary>
            [DllImport(@"x64\Ralsalia.Desktop.VSS.2003.dll", EntryPoint = "ReleaseVssSnapshots", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void ReleaseVssSnapshots();

            [DllImport(@"x64\Ralsalia.Desktop.VSS.2003.dll", EntryPoint = "ValidateVssSnapshots", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int ValidateVssSnapshots([Out] out uint lastError);

            [DllImport(@"x64\Ralsalia.Desktop.VSS.2003.dll", EntryPoint = "Cancel", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int Cancel([Out] out uint lastError);

            /// <summary>
            /// The exit code comes back as uint here, unlike the int results of the other entry
            /// points.
            /// </summary>
            [DllImport(@"x64\Ralsalia.Desktop.VSS.2003.dll", EntryPoint = "DeleteVssSnapshot", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint DeleteVssSnapshot([In] string snapshotSetId, [Out] out uint lastError);
            
            /// <summary>
            /// [Out] on deviceNameBuilder makes the marshaller copy the native text back into the
            /// buffer after the call.
            /// </summary>
            [DllImport(@"x64\Ralsalia.Desktop.VSS.2003.dll", EntryPoint = "QueryVssSnapshotInfo", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int QueryVssSnapshotInfo([In] string vssSnapshotId, [Out] StringBuilder deviceNameBuilder, [Out] out long timestamp, [Out] out uint lastError);
        }

        /// <summary>
        /// Same entry points as the x64 class, loaded from the x86\ folder for 32-bit processes on
        /// systems not flagged as XP.
        /// </summary>
        private static class DllImports2003_x86
        {
            // Pass snapshotSetIdBuilder with maximum(260) charecters length as input
            // In case that snapshot was not taken successfully WRITER_STATUS* failedWritersStatus != null and should be freed (delete[])
            [DllImport(@"x86\Ralsalia.Desktop.VSS.2003.dll", EntryPoint = "TakeVssSnapshot", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int TakeVssSnapshot(
                [In, Out, MarshalAs(UnmanagedType.LPArray)] VSS_VOLUME[] volumes,
                [MarshalAs(UnmanagedType.U4)] int numOfVolumes,
                [MarshalAs(UnmanagedType.I1)] bool forceSystemProvider,
                bool persistent,
                StringBuilder snapshotSetIdBuilder,
                out uint lastError,
                out IntPtr failedWritersStatus, 
                out uint failedWritersStatusCount);

            [DllImport(@"x86\Ralsalia.Desktop.VSS.2003.dll", EntryPoint = "ReleaseVssSnapshots", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void ReleaseVssSnapshots();

            [DllImport(@"x86\Ralsalia.Desktop.VSS.2003.dll", EntryPoint = "ValidateVssSnapshots", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int ValidateVssSnapshots([Out] out uint lastError);

            [DllImport(@"x86\Ralsalia.Desktop.VSS.2003.dll", EntryPoint = "Cancel", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int Cancel([Out] out uint lastError);

            [DllImport(@"x86\Ralsalia.Desktop.VSS.2003.dll", EntryPoint = "DeleteVssSnapshot", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint DeleteVssSnapshot([In] string snapshotSetId, [Out] out uint lastError);

            [DllImport(@"x86\Ralsalia.Desktop.VSS.2003.dll", EntryPoint = "QueryVssSnapshotInfo", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int QueryVssSnapshotInfo([In] string vssSnapshotId, [Out] StringBuilder deviceNameBuilder, [Out] out long timestamp, [Out] out uint lastError);
        }

        /// <summary>
        /// Same entry points from the XP build of the library, which is always loaded from the x86\
        /// folder.
        /// </summary>
        private static class DllImportsXp
        {
            // Pass snapshotSetIdBuilder with maximum(260) charecters length as input
            // In case that snapshot was not taken successfully WRITER_STATUS* failedWritersStatus != null and should be freed (delete[])
            [DllImport(@"x86\Ralsalia.Desktop.VSS.xp.dll", EntryPoint = "TakeVssSnapshot", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int TakeVssSnapshot(
                [In, Out, MarshalAs(UnmanagedType.LPArray)] VSS_VOLUME[] volumes,
                [MarshalAs(UnmanagedType.U4)] int numOfVolumes,
                [MarshalAs(UnmanagedType.I1)] bool forceSystemProvider,
                bool persistent,
                StringBuilder snapshotSetIdBuilder,
                out uint lastError,
				out IntPtr failedWritersStatus, 
				out uint failedWritersStatusCount);

            [DllImport(@"x86\Ralsalia.Desktop.VSS.xp.dll", EntryPoint = "ReleaseVssSnapshots", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void ReleaseVssSnapshots();

            [DllImport(@"x86\Ralsalia.Desktop.VSS.xp.dll", EntryPoint = "ValidateVssSnapshots", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int ValidateVssSnapshots([Out] out uint lastError);

            [DllImport(@"x86\Ralsalia.Desktop.VSS.xp.dll", EntryPoint = "Cancel", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int Cancel([Out] out uint lastError);

            [DllImport(@"x86\Ralsalia.Desktop.VSS.xp.dll", EntryPoint = "DeleteVssSnapshot", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint DeleteVssSnapshot([In] string snapshotSetId, [Out] out uint lastError);

            [DllImport(@"x86\Ralsalia.Desktop.VSS.xp.dll", EntryPoint = "QueryVssSnapshotInfo", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern int QueryVssSnapshotInfo([In] string vssSnapshotId, [Out] StringBuilder deviceNameBuilder, [Out] out long timestamp, [Out] out uint lastError);
        }
    }
}
