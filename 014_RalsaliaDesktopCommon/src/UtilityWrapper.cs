/*
 * Exposes a native utility library to managed code as static methods covering file moves and
 * copies, reparse data, compression, deletion, hard links, junctions and symbolic links, disk and
 * controller queries, encrypted-file access, trust checks, restore points, driver-store calls and
 * more. Most public methods rewrite their path arguments through PathPrepender, call the matching
 * member of DllImports, and throw UtilityWrapperException when the native call returns a nonzero
 * code. DllImports reads the process pointer size once and sends each call to either the 64-bit or
 * the 32-bit import declarations. Buffers that the native side allocates, for reparse data and
 * hard-link names, are copied into managed objects and then handed back to native free calls. A
 * few wrappers return null, false, a default enum value or the raw status instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using System.Text;

using Microsoft.Win32.SafeHandles;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Desktop.Common {
    /// <summary>
    /// All members are static, so the class is used as a namespace of wrappers and is never
    /// instantiated by its own code. The wrappers hold no per-call state. The only shared state is
    /// the logger and the bitness flag inside DllImports, and both are set once and only read
    /// afterwards.
    /// </summary>
    public class UtilityWrapper {
        /// <summary>
        /// One logger is shared by every wrapper. Failure paths log at Warn, Debug or Info
        /// depending on the method, and routine calls log at Trace or Verbose, so raising the log
        /// level hides the per-call lines but keeps most failure reports.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UtilityWrapper));

        #region def
        // >=vista : http://msdn.microsoft.com/en-us/library/ms724872.aspx
        private const int REGSTR_VAL_MAX_HCID_LEN = 1024;

        //Allocate array of 16-bit unicode characters
        private const int WCHAR_SIZE = 2;


        //  The maximum string length of a SID, in SDDL format.
        private const int MAX_SID_STRING_LENGTH = 2048;

        //
        // The maximum device string length
        //
        private const int MAX_DEVICE_STRING_LENGTH = 2048;

        /// <summary>
        /// Upper bound on CopyContent attempts. The loop runs i = 0 through 9, so at most ten
        /// native copy calls are made before the last failure is turned into an exception.
        /// </summary>
        private const int MAX_COPY_RETRIES = 10;

        /// <summary>
        /// Passed to the Sleep call that runs after each failed CopyContent attempt. With
        /// MAX_COPY_RETRIES at 10, a copy that fails every time spends roughly ten seconds in that
        /// call before it throws.
        /// </summary>
        private const int ONE_SECOND_IN_MILLISECONDS = 1000;
        #endregion

        #region manage code

        /// <summary>
        /// Renames or moves the file behind an already open handle to a new path. The caller keeps
        /// ownership of sourceHandle, and this method neither opens nor closes it.
        /// </summary>
        public static void MovePathByHandle(IntPtr sourceHandle, string target, bool overwrite)
        {
            // Only the target is rewritten, because the source is identified by its handle and
            // needs no path form. The prefixed value is what gets logged and sent to native code.
            string targetPath = PathPrepender.NativePrependAbsoluteFilePath(target);

            logger.Trace(string.Format("MovePathByHandle {0} {1} {2}", sourceHandle, targetPath, overwrite));
          
            uint lastError;
            // A return of zero means success. lastError is reported by the native routine itself
            // through the out parameter, not recorded by the runtime, because this import does not
            // set SetLastError.
            uint code = DllImports.MovePathByHandle(sourceHandle, targetPath, overwrite, out lastError);
            if (code != 0)
            {
                // The exception carries the caller's original target rather than the prefixed
                // path, so its Message shows the path as the caller wrote it.
                throw new UtilityWrapperException(code, lastError, target);
            }
        }

        /// <summary>
        /// Applies attributes and two timestamps through an open handle. Only creation time and
        /// last-write time are passed; this wrapper has no parameter for last-access time.
        /// </summary>
        public static void SetFileAttributesByHandle(IntPtr handle, System.IO.FileAttributes attributes, 
            FILETIME createTime,
            FILETIME lastWriteTime)
        {
            // Each FILETIME is logged as its low and high 32-bit halves, because the struct splits
            // one 64-bit count across dwLowDateTime and dwHighDateTime.
            logger.VerboseFormat("SetFileAttributesByHandle {0} ({1},{2}) ({3},{4}) {5}",
                handle, attributes, createTime.dwLowDateTime, createTime.dwHighDateTime, lastWriteTime.dwLowDateTime, lastWriteTime.dwHighDateTime);
            uint lastError;
            // Both FILETIME structs are passed by value, and the enum value of attributes goes
            // through as its underlying integer.
            uint code = DllImports.SetFileAttributesByHandle(handle, attributes, createTime, lastWriteTime, out lastError);
            if (code != 0)
            {
                throw new UtilityWrapperException(code, lastError);
            }
        }

        /// <summary>
        /// Sets the short (8.3-style) name of the file behind an open handle. shortName is passed
        /// as given and is not run through PathPrepender.
        /// </summary>
        public static void SetShortNameByHandle(IntPtr handle, string shortName)
        {
            logger.VerboseFormat("SetShortNameByHandle {0} {1}",
                handle, shortName);
            uint lastError;
            uint code = DllImports.SetShortNameByHandle(handle, shortName, out lastError);
            if (code != 0)
            {
                // shortName, not a full path, fills the exception's path slot, so the message
                // names the short name that failed.
                throw new UtilityWrapperException(code, lastError, shortName);
            }

        }

        /// <summary>
        /// Returns the hard-link names of the file behind handle. The native side allocates the
        /// name buffer, and this method copies it and releases it again.
        /// </summary>
        public static String[] GetHardLinks(IntPtr handle, char driveLetter) {
			// Gets the hard-links of a specified file
			uint lastError;
            IntPtr namesBuffer;
            uint numChars;
            // On success namesBuffer points at native memory owned by the utility library and
            // numChars gives its length in UTF-16 characters.
            uint result = DllImports.GetHardLinks(driveLetter, handle, out namesBuffer, out numChars, out lastError);
			if (result != 0)
			{
				// When the call fails, the method throws before any buffer is read or released.
				throw new UtilityWrapperException(result, lastError);
			}

			// Uses the buffer to create the result string array
		    string namesBufferStr = Marshal.PtrToStringUni(namesBuffer, (int)numChars);
		    // The buffer holds names separated by NULs and padded by trailing NULs. For example
		    // "a\0b\0\0" is trimmed to "a\0b" and split to ["a", "b"]. A buffer of zero characters
		    // gives an empty string, and splitting that yields one element, an empty string.
		    string[] links = namesBufferStr.TrimEnd(new char[] { (char)0 }).Split(new char[] { (char)0 });
            // The release has to come after PtrToStringUni, which has already copied the
            // characters into a managed string. Reading namesBuffer after this call would touch
            // memory the native side has freed.
            DllImports.FreeHardLinksBuffer(namesBuffer);
            
			return links;
		}

        /// <summary>
        /// Copies file content from source to target through native code and retries transient
        /// failures. createTarget is passed through unchanged and decides on the native side
        /// whether the target may be created.
        /// </summary>
        public static void CopyContent(string source, string target, bool createTarget)
        {
            // Both paths go through PrependAbsoluteFilePath, not the Native variant used by
            // MovePathByHandle. The two forms are not interchangeable, so a change here has to
            // match what the native CopyContent expects.
            string targetPath = PathPrepender.PrependAbsoluteFilePath(target);
            string sourcePath = PathPrepender.PrependAbsoluteFilePath(source);
            logger.TraceFormat("CopyContent {0} {1} (CreateTarget: {2})", sourcePath, targetPath, createTarget);

            uint lastError = 0;
            uint code = 0;

            // The loop ends early on success. lastError and code keep the values of the most
            // recent attempt, so the final exception reports the last failure, not the first.
            for (int i = 0; i < MAX_COPY_RETRIES; i++)
            {
                // Each attempt is a complete native copy with the same arguments. Nothing is reset
                // between attempts, so any partial target left by one attempt is what the next
                // attempt sees.
                code = DllImports.CopyContent(sourcePath, targetPath, createTarget, out lastError);
                if (code == 0)
                {
                    // Successful
                    return;
                }
                else if (lastError == 2)
                {
                    // Just skip this file
                    logger.TraceFormat("CopyContent: Skipping file copy as it does not exist. {0}=>{1} CreateTarget:{2}", sourcePath, targetPath, createTarget);
                    break;
                }
                else
                {
                    // i is zero-based, so the first failure logs "Attempt number 0 out of 10" and
                    // the last logs "Attempt number 9 out of 10".
                    logger.TraceFormat("CopyContent: Attempt number {0} out of {1} to copy content from {2} to {3} failed (CreateTarget: {4})",
                        i, MAX_COPY_RETRIES, sourcePath, targetPath, createTarget);
                }

                // It is OK that we sleep even in the UI thread because this service is only called from the service thread
                T.Self.Sleep(ONE_SECOND_IN_MILLISECONDS);
            }

            // Reached when the loop ends without returning. It reports the caller's unprefixed
            // source path together with the last attempt's code and lastError.
            throw new UtilityWrapperException(code, lastError, source);
        }

        /// <summary>
        /// Hands a path to the native COM+ database restore routine without prefixing it. It logs
        /// at Info before the call, so each restore request shows in the log whether or not it
        /// succeeds.
        /// </summary>
        public static void RestoreComPlusDb(string path)
        {
            logger.InfoFormat("RestoreComPlusDb {0}", path);
            uint lastError;
            uint code = DllImports.RestoreComPlusDb(path, out lastError);
            if (code != 0)
            {
                throw new UtilityWrapperException(code, lastError, path);
            }
        }

        /// <summary>
        /// Installs a network component identified by a class GUID string and a component id.
        /// needReboot comes straight from the native call and tells the caller whether the change
        /// needs a restart to take effect.
        /// </summary>
        public static void InstallNetworkComponent(string classGuid, string componentId, out bool needReboot)
        {
            logger.InfoFormat("InstallNetworkComponent {0}", componentId);
            uint lastError;
            // new Guid(string) throws FormatException for a malformed string and
            // ArgumentNullException for null before native code runs. A bad classGuid therefore
            // surfaces as those exceptions, not as UtilityWrapperException.
            uint code = DllImports.InstallNetworkComponent(new Guid(classGuid), componentId, out needReboot, out lastError);
            if (code != 0)
            {
                throw new UtilityWrapperException(code, lastError);
            }
        }

        /// <summary>
        /// Removes a network component. moreAvailable is a second native output alongside
        /// needReboot, and both are passed back to the caller exactly as the native call wrote
        /// them.
        /// </summary>
        public static void DeInstallNetworkComponent(string classGuid, string componentId, out bool needReboot, out bool moreAvailable)
        {
            logger.InfoFormat("DeInstallNetworkComponent {0}", componentId);
            uint lastError;
            uint code = DllImports.DeInstallNetworkComponent(new Guid(classGuid), componentId, out needReboot, out moreAvailable, out lastError);
            if (code != 0)
            {
                throw new UtilityWrapperException(code, lastError);
            }
        }

        /// <summary>
        /// Reads a path's raw reparse data into a managed byte array. The native side allocates the
        /// buffer, and this method copies it out and then frees it.
        /// </summary>
        public static byte[] GetReparseBuffer(string path) 
        {
            IntPtr buffer = IntPtr.Zero;
            uint bufferSize = 0;
            uint lastError;
            string diskPath = PathPrepender.PrependAbsoluteFilePath(path);
            // buffer and bufferSize are only meaningful when code is zero. The failure branch
            // below throws without reading or freeing them.
            uint code = DllImports.GetReparseBuffer(diskPath, out buffer, out bufferSize, out lastError);

            if (code != 0) {
                throw new UtilityWrapperException(code, lastError, path);
            }
            // bufferSize is a byte count, so a size of 0 yields an empty array and Marshal.Copy
            // then copies nothing.
            byte[] result = new byte[bufferSize];
            // The bytes are copied out before FreeReparseBuffer runs, so the returned array does
            // not depend on native memory. The uint result of the free call is not checked.
            Marshal.Copy(buffer, result, 0, (int)bufferSize);
            DllImports.FreeReparseBuffer(buffer);

            return result;
        }

        /// <summary>
        /// Writes raw reparse bytes to a path. The native call gets the array together with its
        /// full Length, so the whole array is written, and a null buffer fails on buffer.Length
        /// before any native call.
        /// </summary>
        public static void SetReparseBuffer(string path, byte[] buffer)
        {
            uint lastError;
            string diskPath = PathPrepender.PrependAbsoluteFilePath(path);
            uint code = DllImports.SetReparseBuffer(diskPath, buffer, (uint)buffer.Length, out lastError);
            
            if (code != 0) {
                throw new UtilityWrapperException(code, lastError, path);
            }
        }

        /// <summary>
        /// Turns compression on or off for a path, using the Native prefix form. The handle-based
        /// variant below does the same job for a file that is already open.
        /// </summary>
        public static void SetCompression(string path, bool toCompress) {
            uint lastError;
            string diskPath = PathPrepender.NativePrependAbsoluteFilePath(path);
            uint code = DllImports.SetCompression(diskPath, toCompress, out lastError);
            if (code != 0) {
                throw new UtilityWrapperException(code, lastError, path);
            }
        }

        /// <summary>
        /// Handle-based counterpart of SetCompression. No path is involved, so the exception
        /// carries only the code and lastError.
        /// </summary>
        public static void SetCompressionByHandle(IntPtr handle, bool toCompress) {
            uint lastError;
            uint code = DllImports.SetCompressionByHandle(handle, toCompress, out lastError);
            if (code != 0) {
                throw new UtilityWrapperException(code, lastError);
            }
        }

        /// <summary>
        /// Deletes a path. A failure that matches the pair of status values in TargetNotFoundError
        /// is logged and ignored, so deleting a path that is already gone returns normally, and
        /// every other failure throws.
        /// </summary>
        public static void DeletePath(string path) {
            // GLOBALROOT paths skip PathPrepender and have only that prefix removed; every other
            // path gets the Native prefix. See NativePrependForDelete.
            string adjustedPath = NativePrependForDelete(path);

            uint lastError;
            uint code = DllImports.DeletePath(adjustedPath, out lastError);
            // Zero is success, and nothing is logged on this path.
            if (code == 0) return;

            // Code 5 with either of the two listed lastError values is treated as a path that no
            // longer exists, as the log text states. It is logged only at Trace and does not
            // throw.
            if (TargetNotFoundError(code, lastError)) {
                logger.TraceFormat("Could not delete a non-existing path {0}. Error: {1} status: 0x{2:X}", adjustedPath, code, lastError);
                return;
            }
            // This Debug line and the exception differ on purpose in what they show: the log has
            // the adjusted path, while the exception below carries the caller's original path.
            logger.DebugFormat("DeletePath of {0} failed with error: {1} status: 0x{2:X}", adjustedPath, code, lastError);            
            throw new UtilityWrapperException(code, lastError, path);
        }

        /// <summary>
        /// Chooses the path form for DeletePath. A caller's GLOBALROOT path must not be prefixed a
        /// second time, so only its leading marker is cut off.
        /// </summary>
        private static string NativePrependForDelete(string path) {
            if (StringUtils.StartsWithIgnoreCase(path, @"\\?\GLOBALROOT")) {
                // The match ignores case, but the cut is always by the fixed length 14 of
                // "\\?\GLOBALROOT". For example "\\?\GLOBALROOT\Device\X\f.txt" becomes
                // "\Device\X\f.txt".
                return path.Substring(@"\\?\GLOBALROOT".Length);
            } 
            return PathPrepender.NativePrependAbsoluteFilePath(path);
        }

        /// <summary>
        /// True only when errorCode is exactly 5 and lastError is one of the two listed values. Any
        /// other combination, including code 5 with a different lastError, counts as a real
        /// failure.
        /// </summary>
        private static bool TargetNotFoundError(uint errorCode, uint lastError) {
            return errorCode == 5
                && ((lastError == 0xC0000034) || (lastError == 0xC000003A));
        }

        /// <summary>
        /// Forwards to the native routine of the same name with no arguments and no status. It
        /// cannot fail in a way this wrapper reports, and it does not log.
        /// </summary>
        public static void SilenceSetupApi() {
            DllImports.SilenceSetupApi();
        }


        /// <summary>
        /// Fills six outputs for a drive letter: description, service and merged id list for the
        /// parent device, reported as bus, and the same three for the grandparent device, reported
        /// as controller.
        /// </summary>
        public static void GetControllerHardwareIdsForDrive(
            char drive,
            out string busDescription,
            out string busService,
            out string[] busIds,
            out string controllerDescription,
            out string controllerService,
            out string[] controllerIds)
        {
            // Working on the bus
            byte[] parentIdsStructBytes = new byte[2048 * 5];
            // Each buffer is 2048 * 5 = 10240 bytes, which equals
            // MR_HARDWARE_LOUPE_HARDWARE_IDS.StructSize. FromBytes reads five 2048-byte records,
            // so the buffer size and the struct constants must change together.
            byte[] grandParentIdsStructBytes = new byte[2048 * 5];
            uint lastError;
            // The arrays are marked [Out] in the import, so the native code writes into them and
            // the runtime copies the bytes back into these managed arrays.
            uint code = DllImports.GetControllerHardwareIdsForDrive(drive, parentIdsStructBytes, grandParentIdsStructBytes, out lastError);

            // On failure the method throws before any output parameter is assigned. Callers
            // therefore see either all six outputs filled or an exception.
            if (code != 0) {
                throw new UtilityWrapperException(code, lastError);
            }

            // Parsing happens only after a successful call, so the buffers hold native data and
            // not just the zeros they were allocated with.
            MR_HARDWARE_LOUPE_HARDWARE_IDS parentIdsStruct = MR_HARDWARE_LOUPE_HARDWARE_IDS.FromBytes(parentIdsStructBytes);
            MR_HARDWARE_LOUPE_HARDWARE_IDS graneparentIdsStruct = MR_HARDWARE_LOUPE_HARDWARE_IDS.FromBytes(grandParentIdsStructBytes);

            // The parent record feeds the bus outputs and the grandparent record feeds the
            // controller outputs. Swapping these two blocks would swap what callers see as bus and
            // as controller.
            busIds = MergeIdLists(parentIdsStruct);
            busDescription = parentIdsStruct.description;
            busService = parentIdsStruct.service;

            controllerIds = MergeIdLists(graneparentIdsStruct);
            controllerDescription = graneparentIdsStruct.description;
            controllerService = graneparentIdsStruct.service;
        }

        /// <summary>
        /// Returns the drive's bus type and never throws. Any failure, including a nonzero native
        /// code, is logged as a warning and becomes BusTypeUnknown.
        /// </summary>
        public static Win32Defs.STORAGE_BUS_TYPE GetStorageBusType(char drive) {
            try
            {
                uint lastError;
                int busType;
                uint code = DllImports.GetStorageBusType(drive, out busType, out lastError);
                if (code != 0) {
                    // Thrown only so that the catch below can log it. It never reaches the caller.
                    throw new UtilityWrapperException(code, lastError);
                }
                logger.TraceFormat("GetStorageBusType {0} = {1}", drive, busType);
                // Casting an int to an enum never fails in C#. A value with no named member passes
                // through as a bare number, not as BusTypeUnknown.
                return (Win32Defs.STORAGE_BUS_TYPE)busType;
            } catch (System.Exception ex)
            {
                logger.WarnFormat("Failed to query bus type for {0}: {1}", drive, ex.Message);
                // The same fallback is returned for a native failure and for any other exception,
                // so callers cannot tell "unknown bus" apart from "query failed".
                return Win32Defs.STORAGE_BUS_TYPE.BusTypeUnknown;
            }
        }

        /// <summary>
        /// Returns the system partition path as a string. The builder is sized before the call
        /// because the native side writes into it and cannot grow it.
        /// </summary>
        public static string GetSystemPartitionPathVistaOrHigher() {
            // 32768 characters of capacity, and that same character count is passed as the size.
            // This differs from GetLocalSid and QuerySymbolicLink, which pass byte counts.
            StringBuilder path = new StringBuilder(32768);
            uint lastError;
            uint code = DllImports.GetSystemPartitionPath(path, (uint)path.Capacity, out lastError);
            if (code != 0) {
                throw new UtilityWrapperException(code, lastError);
            }
            return path.ToString();
        }

        /// <summary>
        /// Maps a drive letter to its disk number. The number returned here is the kind of value
        /// GetDiskPartitionStyle takes.
        /// </summary>
        public static uint GetDiskNumber(char drive) {
            uint diskNumber, lastError;
            uint code = DllImports.GetDiskNumber(drive, out diskNumber, out lastError);
            if (code != 0) {
                throw new UtilityWrapperException(code, lastError);
            }
            return diskNumber;
        }

        /// <summary>
        /// Reads a disk's partition style by disk number and casts the native uint to
        /// PartitionStyle.
        /// </summary>
        public static PartitionStyle GetDiskPartitionStyle(uint diskNumber) {
            uint partitionStyle, lastError;
            uint code = DllImports.GetDiskPartitionStyle(diskNumber, out partitionStyle, out lastError);
            if (code != 0) {
                throw new UtilityWrapperException(code, lastError);
            }
            // As with any enum cast, an unnamed value is passed on as a bare number without an
            // error.
            return (PartitionStyle)partitionStyle;
        }


        /// <summary>
        /// Joins a record's three NUL-separated id lists into one array, in a fixed order: device
        /// id entries, then hardware ids, then compatible ids. Duplicates are kept, and order
        /// within each list is preserved.
        /// </summary>
        private static string[] MergeIdLists(MR_HARDWARE_LOUPE_HARDWARE_IDS ids) {
            // Trailing NUL padding is stripped before splitting, so "X\0Y\0\0\0" gives ["X", "Y"].
            // A record that is all NULs becomes "" and then [""], so each empty list still adds
            // one empty string to the result.
            string[] deviceIds = ids.deviceId.TrimEnd(new char[] { (char)0 }).Split(new char[] { (char)0 });
            string[] hardwareIds = ids.hardwareIds.TrimEnd(new char[] { (char)0 }).Split(new char[] { (char)0 });
            string[] compatibleIds = ids.compatibleIds.TrimEnd(new char[] { (char)0 }).Split(new char[] { (char)0 });
            // Building a list and then converting it keeps the three groups next to each other in
            // the array, with no sorting and no removal of duplicates.
            List<string> idList = new List<string>();
            idList.AddRange(deviceIds);
            idList.AddRange(hardwareIds);
            idList.AddRange(compatibleIds);
            return idList.ToArray();
        }

        /// <summary>
        /// Managed view of five fixed-size Unicode records that native code writes back to back
        /// into one byte buffer. The record index sets the meaning: 0 description, 1 service, 2
        /// device id, 3 hardware ids, 4 compatible ids.
        /// </summary>
        public struct MR_HARDWARE_LOUPE_HARDWARE_IDS
        {
            /// <summary>
            /// Size of one record in bytes, as used by GetRecord's offset and length. 2048 bytes
            /// decode to 1024 UTF-16 characters.
            /// </summary>
            private const int RecordSize = 2048;

            public const int NumRecords = 5;

            /// <summary>
            /// 2048 * 5 = 10240 bytes in total. GetControllerHardwareIdsForDrive allocates its
            /// buffers with the same product.
            /// </summary>
            public const int StructSize = RecordSize * NumRecords;
            // WCHAR redDescription[2048];
            public string description;
            // WCHAR redService[2048];
            public string service;
            // WCHAR redDeviceId [2048];
            public string deviceId;
            // WCHAR redHardwareIds [2048];
            public string hardwareIds;
            // WCHAR redCompatibleIds [2048];
            public string compatibleIds;

            /// <summary>
            /// Description and service are trimmed of trailing NULs here because they are single
            /// strings. The three id records are left untrimmed so that MergeIdLists can still
            /// split them on their inner NUL separators.
            /// </summary>
            public static MR_HARDWARE_LOUPE_HARDWARE_IDS FromBytes(byte[] bytes) {
                return new MR_HARDWARE_LOUPE_HARDWARE_IDS {
                    description = GetRecord(bytes, 0).TrimEnd(new char[] { (char)0 }),
                    service = GetRecord(bytes, 1).TrimEnd(new char[] { (char)0 }),
                    deviceId = GetRecord(bytes, 2),
                    hardwareIds = GetRecord(bytes, 3),
                    compatibleIds = GetRecord(bytes, 4),
                };
            }

            private static string GetRecord(byte[] bytes, int index) {
              // Record i starts at byte i * 2048 and spans 2048 bytes; for example index 3 covers
              // bytes 6144 to 8191. An array shorter than 10240 bytes makes GetString throw for
              // the later records.
              return Encoding.Unicode.GetString(bytes, (index * RecordSize), RecordSize);
            }
        }

        /// <summary>
        /// Returns the local machine SID as a string in the format produced by the native routine.
        /// </summary>
        public static string GetLocalSid() {
            StringBuilder localSid = new StringBuilder(MAX_SID_STRING_LENGTH);
            uint lastError;
            // Size is passed in bytes: 2048 characters * 2 = 4096. That is the builder's capacity
            // expressed in bytes, not in characters.
            uint code = DllImports.GetLocalSid(localSid, (uint)(MAX_SID_STRING_LENGTH * WCHAR_SIZE), out lastError);
            if (code != 0) {
                throw new UtilityWrapperException(code, lastError);
            }
            return localSid.ToString();
        }

		/// <summary>
		/// Returns the full image path of a process by id, using a 32768-character buffer whose
		/// capacity is passed as a character count.
		/// </summary>
		public static string GetProcessFullPath(uint processId)
		{
            StringBuilder path = new StringBuilder(32768);
            uint lastError;
            uint code = DllImports.GetProcessFullPath(processId, path, (uint)path.Capacity, out lastError);
            if (code != 0)
            {
                throw new UtilityWrapperException(code, lastError);
            }
            return path.ToString();
		}

        /// <summary>
        /// Returns a file's fixed version as one 64-bit number, with the most significant half on
        /// top. Packed this way, versions compare correctly as plain integers.
        /// </summary>
        public static ulong GetFileVersion(string path)
        {
            uint lastError;
            Win32Defs.VS_FIXEDFILEINFO info;
            uint code = DllImports.GetFileVersion(path, out info, out lastError);
            if (code != 0)
            {
                throw new UtilityWrapperException(code, lastError);
            }
            // For example dwFileVersionMS = 0x00060001 and dwFileVersionLS = 0x1DB10000 give
            // 0x000600011DB10000. The cast to ulong must come before the shift, because shifting a
            // uint by 32 would not move the bits into the upper half.
            return ((ulong)info.dwFileVersionMS << 32) + info.dwFileVersionLS;
        }

        /// <summary>
        /// Resolves a symbolic link name to its target device path. This is one of the wrappers
        /// that report failure with a null return instead of an exception.
        /// </summary>
        public static string QuerySymbolicLink(string symbolicLink) {
            StringBuilder deviceTargetPath = new StringBuilder(MAX_DEVICE_STRING_LENGTH);
            uint lastError;
            // Size is passed in bytes: MAX_DEVICE_STRING_LENGTH 2048 * 2 = 4096, which matches the
            // builder's capacity in characters.
            uint code = DllImports.QuerySymbolicLink(symbolicLink, deviceTargetPath, (uint)(MAX_DEVICE_STRING_LENGTH * WCHAR_SIZE), out lastError);
            if (code != 0) {
                logger.VerboseFormat("QuerySymbolicLink failed with code={0}, last error={1}", code, lastError); 
                // The failure is logged only at Verbose, so callers must check for null
                // themselves. Nothing else records that the lookup failed.
                return null;
            }
            return deviceTargetPath.ToString();
        }

        /// <summary>
        /// Passes the key name unchanged to the native hive unload and throws on any nonzero code,
        /// without logging.
        /// </summary>
        public static void ForceUnloadHive(string keyName) {
            uint lastError;
            uint code = DllImports.ForceUnloadHive(keyName, out lastError);
            if (code != 0) {
                throw new UtilityWrapperException(code, lastError);
            }
        }

		/// <summary>
		/// Creates a hard link named link that points to existing. Both paths get the Native
		/// prefix, because the native routine receives them in that form.
		/// </summary>
		public static void MakeHardLink(
			string existing,
			string link)
		{
            uint lastError;
            uint code = DllImports.MakeHardLink(
                    PathPrepender.NativePrependAbsoluteFilePath(existing),
                    PathPrepender.NativePrependAbsoluteFilePath(link),
                    out lastError);
            if (code != 0) {
                // Only the existing path is stored in the exception. When the new link name is the
                // cause of the failure, the message does not show it.
                throw new UtilityWrapperException(code, lastError, existing);
            }
		}

        /// <summary>
        /// Asks native code to create a restore point with the given description. The description
        /// is logged at Info before the call, so the log shows each attempt.
        /// </summary>
        public static void CreateRestorePoint(string description) {
            logger.InfoFormat("CreateRestorePoint creating a restore point with description: {0}", description);
            uint lastError;
            uint code = DllImports.CreateRestorePoint(description, out lastError);
            // Logged before the result is checked, so "done" appears on both success and failure.
            // The Warn line below is the only sign of failure in the log.
            logger.InfoFormat("CreateRestorePoint done.");
          
            if (code != 0) {
                logger.WarnFormat("CreateRestorePoint failed with code {0} lastError {1}", code, lastError);

                throw new UtilityWrapperException(code, lastError);
            }    
        }

        /// <summary>
        /// Computes a signature for a file and wraps it in Signature. The native side writes into a
        /// caller-provided 16-byte array, not into memory it allocates itself.
        /// </summary>
        public static Signature CalculatePstSignature(string pstPath) {
            uint lastError;
            // The array's length, 16, is also the size passed to native code. Changing one without
            // the other would let the two disagree.
            byte[] result = new byte[16];
            uint code = DllImports.CalculatePstSignature(pstPath, result, (uint)result.Length, out lastError);

            if (code != 0) {
                logger.WarnFormat("CalculatePstSignature failed with code {0} lastError {1}", code, lastError);
                throw new UtilityWrapperException(code, lastError, pstPath);
            }
            return new Signature(result);
        }

        /// <summary>
        /// Pure pass-through. The native status is returned as is, nothing is logged or thrown, and
        /// the caller has to interpret a nonzero result and decide what to do with handle.
        /// </summary>
        public static uint OpenRegistryKey(
            IntPtr hKey,
            string lpSubKey,
            bool openSymbolicLink,
            Win32Defs.RegSAM desiredAccess,
            out IntPtr handle
        ) {
            return DllImports.OpenRegistryKey(hKey, lpSubKey, openSymbolicLink, desiredAccess, out handle);
        }

        /// <summary>
        /// Hands a file path to the native compiler unchanged. A failure is logged at Info, not
        /// Warn, and then throws with the path.
        /// </summary>
        public static void CompileMofFile(string path) {
            uint lastError;
            uint code = DllImports.CompileMofFile(path, out lastError);

            if (code != 0) {
                logger.InfoFormat("CompileMofFile failed with code {0} lastError {1}", code, lastError);
                throw new UtilityWrapperException(code, lastError, path);
            }
        }

        /// <summary>
        /// Calls the native pause routine with no arguments. A failure is logged at Warn and
        /// throws. ResumeWbemRepository below is its counterpart with the same handling.
        /// </summary>
        public static void PauseWbemRepository() {
            uint lastError;
            uint code = DllImports.PauseWbemRepository(out lastError);

            if (code != 0) {
                logger.WarnFormat("PauseWbemRepository failed with code {0} lastError {1}", code, lastError);
                throw new UtilityWrapperException(code, lastError);
            }
        }

        /// <summary>
        /// Mirrors PauseWbemRepository with the native resume routine, using the same logging and
        /// exception behavior.
        /// </summary>
        public static void ResumeWbemRepository() {
            uint lastError;
            uint code = DllImports.ResumeWbemRepository(out lastError);

            if (code != 0) {
                logger.WarnFormat("ResumeWbemRepository failed with code {0} lastError {1}", code, lastError);
                throw new UtilityWrapperException(code, lastError);
            }
        }

        /// <summary>
        /// Reports whether the file's embedded signature passes native trust checking. It never
        /// throws, logs every result at Debug, and returns true only when the native result is 0.
        /// </summary>
        public static bool VerifyTrustByEmbeddedSignature(string filePath) {
            uint lastError = 0;
            uint result = DllImports.VerifyTrustByEmbeddedSignature(filePath, out lastError);
            logger.DebugFormat("Embedded signature verification status of {0}: {1} {2}",
                filePath, result, lastError);  

            // Any nonzero status, whatever its value, becomes false. Callers who need the reason
            // have to read the Debug log line above.
            return result == 0;
        }

        /// <summary>
        /// Checks a file against catalog signing. It returns the catalog path on success and null
        /// on any nonzero result, without throwing.
        /// </summary>
        public static string VerifyTrustByCatalog(string filePath) {
            // The capacity is Win32Defs.MAX_PATH characters, so native code can write at most that
            // many characters of catalog path here.
            StringBuilder catalogPath = new StringBuilder(Win32Defs.MAX_PATH);

            uint lastError = 0;
            uint result = DllImports.VerifyTrustByCatalog(filePath, catalogPath, out lastError);           
        
            logger.DebugFormat("Catalog signature verification status of {0}: {1} {2}",
                filePath, result, lastError);  

            // Success is judged only by result. If it is nonzero, the builder is ignored even when
            // the native side wrote something into it.
            if (result != 0) {
                return null;
            }
            
            return catalogPath.ToString();
        }

        /// <summary>
        /// Opens or creates a file through native code and returns a SafeFileHandle. The parameters
        /// follow the Win32 CreateFile layout and are passed through unchanged, except that the
        /// path gets the prefix.
        /// </summary>
        public static SafeFileHandle CreateFileAsUser(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr template) {
            uint code, lastError;
            // The prefixed path is used only for the native call. Both the warning and the
            // exception report the caller's original lpFileName.
            string targetPath = PathPrepender.PrependAbsoluteFilePath(lpFileName);

            IntPtr handle = DllImports.CreateFileAsUser(targetPath, dwDesiredAccess, dwShareMode, lpSecurityAttributes,
                dwCreationDisposition, dwFlagsAndAttributes, template, out code, out lastError);

            // Success is decided by the separate code output, not by the handle value. A failed
            // call therefore throws even if the returned handle is not null.
            if (code != 0) {
                logger.WarnFormat("CreateFileAsUser for {0} failed with code: {1}, lastError: {2}", lpFileName, code, lastError);
                throw new UtilityWrapperException(code, lastError, lpFileName);
            }

            // ownsHandle is true, so disposing or finalizing the SafeFileHandle closes the native
            // handle. The caller must not close it again by other means.
            return new SafeFileHandle(handle, true);
        }

        /// <summary>
        /// Same flow as CreateFileAsUser, with two differences: no template handle is accepted, and
        /// two extra flags are always added to dwFlagsAndAttributes.
        /// </summary>
        public static SafeFileHandle CreateFileWithEfsSupport(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes) {
            // There is no template parameter, so IntPtr.Zero is always passed as the template
            // handle.
            IntPtr template = IntPtr.Zero;
            uint code, lastError;

            // FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS
            dwFlagsAndAttributes = dwFlagsAndAttributes | 0x00200000u | 0x02000000u;
            // The flags were merged on the line above, before the call. OR-ing them is idempotent,
            // so a caller who already set them gets the same value. With the open-reparse-point
            // flag set, a link is opened as itself and not followed.
            string targetPath = PathPrepender.PrependAbsoluteFilePath(lpFileName);

            IntPtr handle = DllImports.CreateFileWithEfsSupport(targetPath, dwDesiredAccess, dwShareMode, lpSecurityAttributes,
                dwCreationDisposition, dwFlagsAndAttributes, template, out code, out lastError);

            if (code != 0) {
                logger.WarnFormat("CreateFileWithEfsSupport for {0} failed with code: {1}, lastError: {2}", lpFileName, code, lastError);
                throw new UtilityWrapperException(code, lastError, lpFileName);
            }

            return new SafeFileHandle(handle, true);
        }

        /// <summary>
        /// Adds a user to an encrypted file's access list. sid and blob are passed unchanged.
        /// blobSize is taken from the caller, not from blob.Length, so the two must match.
        /// </summary>
        public static void AddUserToEfsFile(string lpFileName, string sid, byte[] blob, uint blobSize) {
            uint lastError;
            string targetPath = PathPrepender.PrependAbsoluteFilePath(lpFileName);

            uint code = DllImports.AddUserToEfsFile(targetPath, sid, blob, blobSize, out lastError);

            if (code != 0) {
                logger.WarnFormat("AddUserToEfsFile for path: {0} sid: {1} blobSize: {2} failed with code: {3} lastError: {4}", lpFileName, sid, blobSize, code, lastError);
                throw new UtilityWrapperException(code, lastError, lpFileName);
            }
        }

        /// <summary>
        /// Removes a user from an encrypted file's access list using two hash blobs. Each blob has
        /// its own size argument supplied by the caller, and these are not checked against the
        /// array lengths.
        /// </summary>
        public static void RemoveUserFromEfsFile(string lpFileName, byte[] hashBlob1, uint hashBlobSize1, byte[] hashBlob2, uint hashBlobSize2) {
            uint lastError;
            string targetPath = PathPrepender.PrependAbsoluteFilePath(lpFileName);

            uint code = DllImports.RemoveUserFromEfsFile(targetPath, hashBlob1, hashBlobSize1, hashBlob2, hashBlobSize2, out lastError);

            if (code != 0) {
                logger.WarnFormat("RemoveUserFromEfsFile for path: {0} hash1Size: {1} hash2Size: {2} failed with code: {3} lastError: {4}", lpFileName, hashBlobSize1, hashBlobSize2, code, lastError);
                throw new UtilityWrapperException(code, lastError, lpFileName);
            }
        }

        /// <summary>
        /// Encrypts a file through native code, after adding the prefix. A failure logs a warning
        /// and throws with the original path.
        /// </summary>
        public static void EncryptFileAsLoggedOnUser(string lpFileName) {
            uint lastError;
            string targetPath = PathPrepender.PrependAbsoluteFilePath(lpFileName);

            uint code = DllImports.EncryptFileAsLoggedOnUser(targetPath, out lastError);

            if (code != 0) {
                logger.WarnFormat("EncryptFileAsLoggedOnUser {0} failed with code: {1}, lastError: {2}", lpFileName, code, lastError);
                throw new UtilityWrapperException(code, lastError, lpFileName);
            }
        }

        /// <summary>
        /// Asks native code whether the CPU is 64-bit. This differs from DllImports.is64, which
        /// reflects the pointer size of the current process, so a 32-bit process on a 64-bit CPU
        /// gets true here while its calls still use the x86 imports.
        /// </summary>
        public static bool IsX64() {
            bool is64;
            uint code = DllImports.IsX64Cpu(out is64);

            if (code != 0) {
                logger.WarnFormat("IsX64 failed with code: {0}", code);
                // The native routine reports no last error, so 0 is stored in the exception's
                // LastError and the message prints it as 0x00000000.
                throw new UtilityWrapperException(code, 0);
            }

            return is64;
        }

        /// <summary>
        /// Creates a junction at junctionPath that points to targetPath. The two paths get
        /// different prefix forms: the junction's own path uses PrependAbsoluteFilePath and its
        /// target uses the Native form.
        /// </summary>
        public static void CreateJunction(string junctionPath, string targetPath) {
            uint lastError;
            string junctionTargetPath = PathPrepender.PrependAbsoluteFilePath(junctionPath);
            string fileTargetPath = PathPrepender.NativePrependAbsoluteFilePath(targetPath);

            uint code = DllImports.CreateJunction(junctionTargetPath, fileTargetPath, out lastError);

            if (code != 0) {
                // The exception carries the junction path, not the target, so a bad target appears
                // in the message only by its effect.
                throw new UtilityWrapperException(code, lastError, junctionPath);
            }
        }

        /// <summary>
        /// Same pattern as CreateJunction, with the link's own path and its target prefixed in
        /// different forms. A failure reports the link path.
        /// </summary>
        public static void CreateSymbolicLink(string symbolicLink, string targetPath) {
            uint lastError;
            string symbolicLinkTargetPath = PathPrepender.PrependAbsoluteFilePath(symbolicLink);
            string fileTargetPath = PathPrepender.NativePrependAbsoluteFilePath(targetPath);

            uint code = DllImports.CreateSymbolicLink(symbolicLinkTargetPath, fileTargetPath, out lastError);

            if (code != 0) {
                throw new UtilityWrapperException(code, lastError, symbolicLink);
            }
        }


        /// <summary>
        /// Loads the native driver-store library from the given path, after adding the prefix. Of
        /// the wrappers with DriverStore in their name, this is the only one that throws on
        /// failure; the rest return raw results.
        /// </summary>
        public static void LoadDriverStoreLib(string driverStoreLibPath) {
            uint lastError;
            uint code = DllImports.LoadDriverStoreLib(PathPrepender.PrependAbsoluteFilePath(driverStoreLibPath), out lastError);

            if (code != 0) {
                logger.WarnFormat("LoadDriverStoreLib {0} failed with code: {1}, lastError: {2}", driverStoreLibPath, code, lastError);
                throw new UtilityWrapperException(code, lastError, driverStoreLibPath);
            }
        }

        /// <summary>
        /// Raw pass-through: no path prefixing, no logging and no exception.
        /// finalDriverPackageLocationOutSizeInChars goes in and comes back by ref, so the native
        /// side can report how many characters it used or needed.
        /// </summary>
        public static uint DriverStoreOfflineAddDriverPackageW(
        string driverPackagePath,
        uint importFlags,
        uint reservedMustBeZero,
        ushort architectureId,
        IntPtr localeName,
        StringBuilder finalDriverPackageLocationOut,
        ref uint finalDriverPackageLocationOutSizeInChars,
        string offlineSystemRoot,
        string offlineVolumePath) {
            return DllImports.DriverStoreOfflineAddDriverPackageW(driverPackagePath, importFlags, reservedMustBeZero, architectureId,
                localeName, finalDriverPackageLocationOut, ref finalDriverPackageLocationOutSizeInChars, offlineSystemRoot, offlineVolumePath);
        }

        /// <summary>
        /// Raw pass-through for deleting a driver package from an offline image. The uint status is
        /// returned to the caller unchanged.
        /// </summary>
        public static uint DriverStoreOfflineDeleteDriverPackageW(
        string driverPackagePath,
        uint deleteFlags,
        IntPtr reservedMustBeZero,
        string offlineSystemRoot,
        string offlineVolumePath) {
            return DllImports.DriverStoreOfflineDeleteDriverPackageW(driverPackagePath, deleteFlags, reservedMustBeZero,
            offlineSystemRoot, offlineVolumePath);
        }

        /// <summary>
        /// Returns the native driver-store handle unchanged. The publish, unpublish and close
        /// wrappers below take this same handle.
        /// </summary>
        public static IntPtr DriverStoreOpenW(string offlineSystemRoot, string offlineVolumePath, uint dSOpenFlags, IntPtr transactionHandle) {
            return DllImports.DriverStoreOpenW(offlineSystemRoot, offlineVolumePath, dSOpenFlags, transactionHandle);
        }

        /// <summary>
        /// Passes the handle to the native close routine. It returns nothing and does not check the
        /// handle.
        /// </summary>
        public static void DriverStoreClose(IntPtr driverStoreHandle) {
            DllImports.DriverStoreClose(driverStoreHandle);
        }

        /// <summary>
        /// Raw pass-through. publishedInfPath must be preallocated with at least
        /// publishedInfPathSizeInChars characters, because that count is what native code is told
        /// it may write.
        /// </summary>
        public static uint DriverStorePublishW(
        IntPtr driverStoreHandle,
        string driverPackagePath,
        uint publishFlagsNotUsed,
        StringBuilder publishedInfPath,
        uint publishedInfPathSizeInChars,
        out uint driverPackagePublishStatus) {
            return DllImports.DriverStorePublishW(driverStoreHandle, driverPackagePath, publishFlagsNotUsed,
            publishedInfPath, publishedInfPathSizeInChars, out driverPackagePublishStatus);
        }

        /// <summary>
        /// Counterpart of DriverStorePublishW with the same buffer and size rules. The status comes
        /// back through driverPackagePublishStatus, and the native result is returned as the
        /// method's value.
        /// </summary>
        public static uint DriverStoreUnpublishW(
        IntPtr driverStoreHandle,
        string driverPackagePath,
        uint publishFlagsNotUsed,
        StringBuilder publishedInfPath,
        uint publishedInfPathSizeInChars,
        out uint driverPackagePublishStatus)
        {
            return DllImports.DriverStoreUnpublishW(driverStoreHandle, driverPackagePath, publishFlagsNotUsed,
            publishedInfPath, publishedInfPathSizeInChars, out driverPackagePublishStatus);
        }

        /// <summary>
        /// Forwards to native code with no status, logging or exception at this layer.
        /// offsetOfPstInFile is a 64-bit value, so offsets past 4 GB pass through intact.
        /// </summary>
        public static void GeneratePstAttachmentsReport(
            string pstPath,
            long offsetOfPstInFile,
            string outputPath)
        {
            DllImports.GeneratePstAttachmentsReport(pstPath, offsetOfPstInFile, outputPath);
        }

        /// <summary>
        /// Returns the native uint and also passes back the native int result. The two are separate
        /// outcomes that the caller has to check on its own.
        /// </summary>
        public static uint ResetSccmId(string sccmIdDllPath, out int result) {
            return DllImports.ResetSccmId(sccmIdDllPath, out result);
        }

        #endregion

        #region dllimports

        /// <summary>
        /// Carries the native return code, the last error reported by native code, and an optional
        /// path. It builds its own Message and ToString instead of passing text to the base
        /// Exception constructor.
        /// </summary>
        public class UtilityWrapperException : Exception {
            private readonly uint errorCode;
            private readonly uint lastError;
            /// <summary>
            /// Captured when the exception is constructed, not when it is thrown. Every
            /// UtilityWrapper method builds it right at the throw, so the two points are the same.
            /// </summary>
            private readonly string stackTrace;
            private readonly string path;

            public UtilityWrapperException(uint errorCode, uint lastError) {
                // An empty path and a null path both lead to the shorter message format, because
                // Message and ToString test string.IsNullOrEmpty.
                this.path = "";
                this.errorCode = errorCode;
                this.lastError = lastError;
                // Environment.StackTrace includes the frames down to this constructor, so the
                // recorded text starts inside the exception and then continues into the wrapper
                // that threw it.
                this.stackTrace = Environment.StackTrace;
            }

            public UtilityWrapperException(uint errorCode, uint lastError, string path) {
                this.path = path;
                this.errorCode = errorCode;
                this.lastError = lastError;
                this.stackTrace = Environment.StackTrace;
            }

            public uint ErrorCode {
                get {
                    return errorCode;
                }
            }

            public uint LastError {
                get {
                    return lastError;
                }
            }

            /// <summary>
            /// Adds the stored stack text to the Message content. The error code prints in decimal
            /// and lastError as eight lowercase hex digits; for example code 5 with lastError 32
            /// prints "Utility Exception 5, Last error: 0x00000020, Stack: ...".
            /// </summary>
            public override string ToString() {
                string result;
                if (!string.IsNullOrEmpty(this.path)) {
                    result = String.Format("Utility Exception {0}, Path {1}, Last error: 0x{2:x8}, Stack: {3}", errorCode, path, lastError, stackTrace);
                } else {
                    result = String.Format("Utility Exception {0}, Last error: 0x{1:x8}, Stack: {2}", errorCode, lastError, stackTrace);
                }
                return result;
            }

            /// <summary>
            /// Same text as ToString without the stack, so loggers that print only Message get a
            /// single short line. With a path it reads "Utility Exception 5, Path X, Last error:
            /// 0x00000020".
            /// </summary>
            public override string Message {
                get {
                    string result;
                    if (!string.IsNullOrEmpty(this.path)) {
                        result = String.Format("Utility Exception {0}, Path {1}, Last error: 0x{2:x8}", errorCode, path, lastError);
                    } else {
                        result = String.Format("Utility Exception {0}, Last error: 0x{1:x8}", errorCode, lastError);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Dispatch layer. Each method has the same shape as a native entry point and forwards its
        /// arguments unchanged to the x64 or x86 import class, depending on is64.
        /// </summary>
        private static class DllImports {
            /// <summary>
            /// Set once in the static constructor and never written again. It is the only state
            /// that the dispatch methods share.
            /// </summary>
            private static readonly bool is64;

            static DllImports() {
                // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one. The choice therefore
                // follows the process, not the operating system, and a 32-bit process on 64-bit
                // Windows loads the x86 library.
                DllImports.is64 = IntPtr.Size == 8;
            }

            /// <summary>
            /// Each ternary of this kind resolves only one of its two branches at run time, so only
            /// the library that matches the process bitness is ever loaded.
            /// </summary>
            public static uint MovePathByHandle(IntPtr sourceHandle, string target, [MarshalAs(UnmanagedType.I1)] bool overwrite,
                out uint lastError) {
                return is64
                    ? DllImports_x64.MovePathByHandle(sourceHandle, target, overwrite, out lastError)
                    : DllImports_x86.MovePathByHandle(sourceHandle, target, overwrite, out lastError);
            }

            public static uint SetFileAttributesByHandle(IntPtr handle, System.IO.FileAttributes attributes, 
                FILETIME createTime,
                FILETIME lastWriteTime,
                out uint lastError) {
                return is64
                    ? DllImports_x64.SetFileAttributesByHandle(handle, attributes, createTime, lastWriteTime, out lastError)
                    : DllImports_x86.SetFileAttributesByHandle(handle, attributes, createTime, lastWriteTime, out lastError);
            }

            public static uint SetShortNameByHandle(IntPtr handle, string shortName,
                    out uint lastError)
            {
                return is64
                    ? DllImports_x64.SetShortNameByHandle(handle, shortName, out lastError)
                    : DllImports_x86.SetShortNameByHandle(handle, shortName, out lastError);
            }

            public static uint CopyContent(string source, string target, 
                [MarshalAs(UnmanagedType.I1)] bool createTarget, 
                out uint lastError)
            {
                return is64
                    ? DllImports_x64.CopyContent(source, target, createTarget, out lastError)
                    : DllImports_x86.CopyContent(source, target, createTarget, out lastError);
            }

            public static uint RestoreComPlusDb(string source, out uint lastError) 
            {
                return is64
                    ? DllImports_x64.RestoreComPlusDb(source, out lastError)
                    : DllImports_x86.RestoreComPlusDb(source, out lastError);
            }

            /// <summary>
            /// UnmanagedType.LPStruct on a Guid passes a pointer to the 16-byte GUID value rather
            /// than the value itself.
            /// </summary>
            public static uint InstallNetworkComponent(
                [In] [MarshalAs(UnmanagedType.LPStruct)] Guid guid, 
                string componentId,
                [MarshalAs(UnmanagedType.I1)] out bool needReboot,
                out uint lastError) 
            {
                return is64
                    ? DllImports_x64.InstallNetworkComponent(guid, componentId, out needReboot, out lastError)
                    : DllImports_x86.InstallNetworkComponent(guid, componentId, out needReboot, out lastError);
            }

            public static uint DeInstallNetworkComponent(
                [In] [MarshalAs(UnmanagedType.LPStruct)] Guid guid, 
                string componentId,
                [MarshalAs(UnmanagedType.I1)] out bool needReboot,
                [MarshalAs(UnmanagedType.I1)] out bool moreAvailable,
                out uint lastError) 
            {
                return is64
                    ? DllImports_x64.DeInstallNetworkComponent(guid, componentId, out needReboot, out moreAvailable, out lastError)
                    : DllImports_x86.DeInstallNetworkComponent(guid, componentId, out needReboot, out moreAvailable, out lastError);
            }

            /// <summary>
            /// A void native routine is dispatched with if/else, because there is no value for a
            /// ternary to return.
            /// </summary>
            public static void SilenceSetupApi() {
                if (is64) {
                    DllImports_x64.SilenceSetupApi();
                } else {
                    DllImports_x86.SilenceSetupApi();
                }
            }

            /// <summary>
            /// buffer receives a pointer allocated by the native library. The only code that
            /// releases it is FreeReparseBuffer below, in the same bitness.
            /// </summary>
            public static uint GetReparseBuffer(string path, out IntPtr buffer, out uint bufferSize, out uint lastError) {
                return is64
                    ? DllImports_x64.GetReparseBuffer(path, out buffer, out bufferSize, out lastError)
                    : DllImports_x86.GetReparseBuffer(path, out buffer, out bufferSize, out lastError);
            }

            /// <summary>
            /// Must be used for pointers that GetReparseBuffer returned, and with the same is64
            /// choice, so the memory goes back to the library instance that allocated it.
            /// </summary>
            public static uint FreeReparseBuffer(IntPtr buffer) {
                return is64
                     ? DllImports_x64.FreeReparseBuffer(buffer)
                     : DllImports_x86.FreeReparseBuffer(buffer);
            }

            public static uint SetReparseBuffer(string path, byte[] buffer, uint bufferSize, out uint lastError) {
                return is64
                     ? DllImports_x64.SetReparseBuffer(path, buffer, bufferSize, out lastError)
                     : DllImports_x86.SetReparseBuffer(path, buffer, bufferSize, out lastError);
            }

            public static uint SetCompression(
                    string path,
                    [MarshalAs(UnmanagedType.I1)] bool toCompress,
                    out uint lastError) {
                return is64
                     ? DllImports_x64.SetCompression(path, toCompress, out lastError)
                     : DllImports_x86.SetCompression(path, toCompress, out lastError);
            }

            public static uint SetCompressionByHandle(
                IntPtr handle,
                [MarshalAs(UnmanagedType.I1)] bool toCompress,
                out uint lastError) {
                return is64
                    ? DllImports_x64.SetCompressionByHandle(handle, toCompress, out lastError)
                    : DllImports_x86.SetCompressionByHandle(handle, toCompress, out lastError);
            }

            public static uint DeletePath(
                string path, out uint lastError) {
                return is64
                    ? DllImports_x64.DeletePath(path, out lastError)
                    : DllImports_x86.DeletePath(path, out lastError);
            }

            /// <summary>
            /// The [Out] arrays come back filled by native code. Their size is fixed by the caller,
            /// and the import does not pass it.
            /// </summary>
            public static uint GetControllerHardwareIdsForDrive(
                char drive,
            [Out] byte[] parentIdsStruct,
            [Out] byte[] grandParentIdsStruct,
            out uint lastError) {
                return is64
                    ? DllImports_x64.GetControllerHardwareIdsForDrive(drive, parentIdsStruct, grandParentIdsStruct, out lastError)
                    : DllImports_x86.GetControllerHardwareIdsForDrive(drive, parentIdsStruct, grandParentIdsStruct, out lastError);
            }

            public static uint GetDiskNumber(
                char drive,
                out uint diskNumber,
            out uint lastError) {
                return is64
                    ? DllImports_x64.GetDiskNumber(drive, out diskNumber, out lastError)
                    : DllImports_x86.GetDiskNumber(drive, out diskNumber, out lastError);
            }

            public static uint GetDiskPartitionStyle(
                uint diskNumber,
                out uint partitionStyle,
            out uint lastError) {
                return is64
                    ? DllImports_x64.GetDiskPartitionStyle(diskNumber, out partitionStyle, out lastError)
                    : DllImports_x86.GetDiskPartitionStyle(diskNumber, out partitionStyle, out lastError);
            }

            public static uint GetStorageBusType(
                char drive,
                out int busType,
                out uint lastError) {
                return is64
                    ? DllImports_x64.GetStorageBusType(drive, out busType, out lastError)
                    : DllImports_x86.GetStorageBusType(drive, out busType, out lastError);
            }

            public static uint GetLocalSid(
                StringBuilder localSid,
                uint bufferSize,
                out uint lastError) {
                return is64
                     ? DllImports_x64.GetLocalSid(localSid, bufferSize, out lastError)
                     : DllImports_x86.GetLocalSid(localSid, bufferSize, out lastError);
            }

            public static uint GetFileVersion(
                string path,
                out Win32Defs.VS_FIXEDFILEINFO version,
                out uint lastError) {
                return is64
                    ? DllImports_x64.GetFileVersion(path, out version, out lastError)
                    : DllImports_x86.GetFileVersion(path, out version, out lastError);
            }

            public static uint QuerySymbolicLink(string symbolicLink, StringBuilder targetDevicePath, uint bufferSize,
                out uint lastError) {
                return is64
                   ? DllImports_x64.QuerySymbolicLink(symbolicLink, targetDevicePath, bufferSize, out lastError)
                   : DllImports_x86.QuerySymbolicLink(symbolicLink, targetDevicePath, bufferSize, out lastError);
            }

            public static uint ForceUnloadHive(
                string keyName,
                out uint lastError) {
                return is64
                        ? DllImports_x64.ForceUnloadHive(keyName, out lastError)
                        : DllImports_x86.ForceUnloadHive(keyName, out lastError);
            }

            public static uint MakeHardLink(
                    string existing,
                    string link,
                    out uint lastError) {
                return is64
                        ? DllImports_x64.MakeHardLink(existing, link, out lastError)
                        : DllImports_x86.MakeHardLink(existing, link, out lastError);
            }

            public static uint GetProcessFullPath(
                uint processId,
                StringBuilder path,
                uint size,
                out uint lastError)
            {
                return is64
                        ? DllImports_x64.GetProcessFullPath(processId, path, size, out lastError)
                        : DllImports_x86.GetProcessFullPath(processId, path, size, out lastError);
            }

            public static uint GetSystemPartitionPath(StringBuilder path, uint size, out uint lastError)
            {
                return is64
                        ? DllImports_x64.GetSystemPartitionPath(path, size, out lastError)
                        : DllImports_x86.GetSystemPartitionPath(path, size, out lastError);
            }

            public static uint CreateRestorePoint(string path, out uint lastError)
            {
                return is64
                        ? DllImports_x64.CreateRestorePoint(path, out lastError)
                        : DllImports_x86.CreateRestorePoint(path, out lastError);
            }

            /// <summary>
            /// [In][Out] makes the runtime copy the array to native code and back again, so the
            /// bytes native code writes end up in the caller's array.
            /// </summary>
            public static uint CalculatePstSignature(
                string pstPath, 
                [In] [Out] byte[] result, 
                uint bufferSize, 
                out uint lastError)
            {
                return is64
                        ? DllImports_x64.CalculatePstSignature(pstPath, result, bufferSize, out lastError)
                        : DllImports_x86.CalculatePstSignature(pstPath, result, bufferSize, out lastError);
            }
            
            /// <summary>
            /// The LPWStr attribute passes lpSubKey as a NUL-terminated UTF-16 string.
            /// </summary>
            public static uint OpenRegistryKey(
                IntPtr hKey,
                [MarshalAs(UnmanagedType.LPWStr)] string lpSubKey,
                [MarshalAs(UnmanagedType.I1)] bool openSymbolicLink,
                Win32Defs.RegSAM desiredAccess,
                out IntPtr handle
            ) {
                return is64
                        ? DllImports_x64.OpenRegistryKey(hKey, lpSubKey, openSymbolicLink, desiredAccess, out handle)
                        : DllImports_x86.OpenRegistryKey(hKey, lpSubKey, openSymbolicLink, desiredAccess, out handle);
            }

            public static uint CompileMofFile(string path, out uint lastError) {
                return is64
                        ? DllImports_x64.CompileMofFile(path, out lastError)
                        : DllImports_x86.CompileMofFile(path, out lastError);
            }

            public static uint PauseWbemRepository(out uint lastError) {
                return is64
                    ? DllImports_x64.PauseWbemRepository(out lastError)
                    : DllImports_x86.PauseWbemRepository(out lastError);
            }

            public static uint ResumeWbemRepository(out uint lastError) {
                return is64
                    ? DllImports_x64.ResumeWbemRepository(out lastError)
                    : DllImports_x86.ResumeWbemRepository(out lastError);
            }

            public static uint VerifyTrustByEmbeddedSignature(
                string filePath,
                out uint lastError) {
                return is64
                    ? DllImports_x64.VerifyTrustByEmbeddedSignature(filePath, out lastError)
                    : DllImports_x86.VerifyTrustByEmbeddedSignature(filePath, out lastError);
            }

            public static uint VerifyTrustByCatalog(
                string filePath,
                StringBuilder catalogPath,
                out uint lastError) {
                return is64
                    ? DllImports_x64.VerifyTrustByCatalog(filePath, catalogPath, out lastError)
                    : DllImports_x86.VerifyTrustByCatalog(filePath, catalogPath, out lastError);
            }

            /// <summary>
            /// namesBuffer is native memory owned by the utility library. It must be released with
            /// FreeHardLinksBuffer below, in the same bitness.
            /// </summary>
            public static uint GetHardLinks(char driverLetter, IntPtr handle,
                       out IntPtr namesBuffer,
                       out uint numChars,
            out uint lastError) {

		        return is64
		                ? DllImports_x64.GetHardLinks(driverLetter, handle, 
                                out namesBuffer, out numChars, out lastError)
                        : DllImports_x86.GetHardLinks(driverLetter, handle,
				out namesBuffer, out numChars, out lastError);
            
            }

            /// <summary>
            /// Pairs with GetHardLinks. The return is void, so a failure to free cannot be reported
            /// to the caller.
            /// </summary>
            public static void FreeHardLinksBuffer(IntPtr buffer)
            {
                if (is64)
                {
                    DllImports_x64.FreeHardLinksBuffer(buffer);
                }
                else
                {
                    DllImports_x86.FreeHardLinksBuffer(buffer);
                }
            }

            /// <summary>
            /// Returns the raw handle together with separate code and lastError outputs. The caller
            /// decides success from code, as CreateFileAsUser does.
            /// </summary>
            public static IntPtr CreateFileAsUser(
                string lpFileName,
                uint dwDesiredAccess,
                uint dwShareMode,
                IntPtr lpSecurityAttributes,
                uint dwCreationDisposition,
                uint dwFlagsAndAttributes,
                IntPtr template,
                out uint code,
                out uint lastError) {
                return is64
                    ? DllImports_x64.CreateFileAsUser(lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes,
                        dwCreationDisposition, dwFlagsAndAttributes, template,
                        out code, out lastError)
                    : DllImports_x86.CreateFileAsUser(lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes,
                        dwCreationDisposition, dwFlagsAndAttributes, template,
                        out code, out lastError);
            }

            public static IntPtr CreateFileWithEfsSupport(
                string lpFileName,
                uint dwDesiredAccess,
                uint dwShareMode,
                IntPtr lpSecurityAttributes,
                uint dwCreationDisposition,
                uint dwFlagsAndAttributes,
                IntPtr template,
                out uint code,
                out uint lastError) {
                return is64
                    ? DllImports_x64.CreateFileWithEfsSupport(lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes,
                        dwCreationDisposition, dwFlagsAndAttributes, template,
                        out code, out lastError)
                    : DllImports_x86.CreateFileWithEfsSupport(lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes,
                        dwCreationDisposition, dwFlagsAndAttributes, template,
                        out code, out lastError);
            }

            public static uint AddUserToEfsFile(string lpFileName, string lpSidStr, byte[] certBlob, uint certBlobSize,
                out uint lastError) {
                return is64
                    ? DllImports_x64.AddUserToEfsFile(lpFileName, lpSidStr, certBlob, certBlobSize, out lastError)
                    : DllImports_x86.AddUserToEfsFile(lpFileName, lpSidStr, certBlob, certBlobSize, out lastError);
            }

            public static uint RemoveUserFromEfsFile(string lpFileName, byte[] hashBlob1, uint hashBlobSize1, byte[] hashBlob2, uint hashBlobSize2,
                out uint lastError) {
                return is64
                    ? DllImports_x64.RemoveUserFromEfsFile(lpFileName, hashBlob1, hashBlobSize1, hashBlob2, hashBlobSize2, out lastError)
                    : DllImports_x86.RemoveUserFromEfsFile(lpFileName, hashBlob1, hashBlobSize1, hashBlob2, hashBlobSize2, out lastError);
            }

            public static uint EncryptFileAsLoggedOnUser(string path, out uint lastError) {
                return is64
                    ? DllImports_x64.EncryptFileAsLoggedOnUser(path, out lastError)
                    : DllImports_x86.EncryptFileAsLoggedOnUser(path, out lastError);
            }

            /// <summary>
            /// Has no lastError output, which is why UtilityWrapper.IsX64 passes 0 as lastError
            /// when it throws.
            /// </summary>
            public static uint IsX64Cpu(out bool isX64) {
                return is64
                    ? DllImports_x64.IsX64Cpu(out isX64)
                    : DllImports_x86.IsX64Cpu(out isX64);
            }

            public static uint CreateJunction(string junctionPath, string targetPath,
                out uint lastError) {
                return is64
                    ? DllImports_x64.CreateJunction(junctionPath, targetPath, out lastError)
                    : DllImports_x86.CreateJunction(junctionPath, targetPath, out lastError);
            }

            public static uint CreateSymbolicLink(string symLinkPath, string targetPath,
                out uint lastError) {
                return is64
                    ? DllImports_x64.CreateSymbolicLink(symLinkPath, targetPath, out lastError)
                    : DllImports_x86.CreateSymbolicLink(symLinkPath, targetPath, out lastError);
            }

            public static uint LoadDriverStoreLib(string driverStoreLibPath,
                out uint lastError) {
                return is64
                    ? DllImports_x64.LoadDriverStoreLib(driverStoreLibPath, out lastError)
                    : DllImports_x86.LoadDriverStoreLib(driverStoreLibPath, out lastError);
            }

            public static uint DriverStoreOfflineAddDriverPackageW(
                string driverPackagePath,
                uint importFlags,
                uint reservedMustBeZero,
                ushort architectureId,
                IntPtr localeName,
                StringBuilder finalDriverPackageLocationOut,
                ref uint finalDriverPackageLocationOutSizeInChars,
                string offlineSystemRoot,
                string offlineVolumePath) {
                return is64
                    ? DllImports_x64.DriverStoreOfflineAddDriverPackageW(driverPackagePath, importFlags, reservedMustBeZero, architectureId, localeName, finalDriverPackageLocationOut, ref finalDriverPackageLocationOutSizeInChars, offlineSystemRoot, offlineVolumePath)
                    : DllImports_x86.DriverStoreOfflineAddDriverPackageW(driverPackagePath, importFlags, reservedMustBeZero, architectureId, localeName, finalDriverPackageLocationOut, ref finalDriverPackageLocationOutSizeInChars, offlineSystemRoot, offlineVolumePath);
            }

            public static uint DriverStoreOfflineDeleteDriverPackageW(
            string driverPackagePath,
            uint deleteFlags,
            IntPtr reservedMustBeZero,
            string offlineSystemRoot,
            string offlineVolumePath) {
                return is64
                ? DllImports_x64.DriverStoreOfflineDeleteDriverPackageW(driverPackagePath, deleteFlags, reservedMustBeZero, offlineSystemRoot, offlineVolumePath)
                : DllImports_x86.DriverStoreOfflineDeleteDriverPackageW(driverPackagePath, deleteFlags, reservedMustBeZero, offlineSystemRoot, offlineVolumePath);
            }

            public static IntPtr DriverStoreOpenW(string offlineSystemRoot, string offlineVolumePath, uint dSOpenFlags, IntPtr transactionHandle) {
                return is64
                ? DllImports_x64.DriverStoreOpenW(offlineSystemRoot, offlineVolumePath, dSOpenFlags, transactionHandle)
                : DllImports_x86.DriverStoreOpenW(offlineSystemRoot, offlineVolumePath, dSOpenFlags, transactionHandle);
            }
            
            /// <summary>
            /// Void dispatch with the same if/else pattern as SilenceSetupApi, because there is no
            /// result to return.
            /// </summary>
            public static void DriverStoreClose(IntPtr driverStoreHandle) {
                if (is64) {
                    DllImports_x64.DriverStoreClose(driverStoreHandle);
                } else {
                    DllImports_x86.DriverStoreClose(driverStoreHandle);
                }
            }

            public static uint DriverStorePublishW(
            IntPtr driverStoreHandle,
            string driverPackagePath,
            uint publishFlagsNotUsed,
            StringBuilder publishedInfPath,
            uint publishedInfPathSizeInChars,
            out uint driverPackagePublishStatus) {
                return is64
                        ? DllImports_x64.DriverStorePublishW(driverStoreHandle, driverPackagePath, publishFlagsNotUsed, publishedInfPath, publishedInfPathSizeInChars, out driverPackagePublishStatus)
                        : DllImports_x86.DriverStorePublishW(driverStoreHandle, driverPackagePath, publishFlagsNotUsed, publishedInfPath, publishedInfPathSizeInChars, out driverPackagePublishStatus);
            }

            public static uint DriverStoreUnpublishW(
            IntPtr driverStoreHandle,
            string driverPackagePath,
            uint publishFlagsNotUsed,
            StringBuilder publishedInfPath,
            uint publishedInfPathSizeInChars,
            out uint driverPackagePublishStatus)
            {
                return is64
                        ? DllImports_x64.DriverStoreUnpublishW(driverStoreHandle, driverPackagePath, publishFlagsNotUsed, publishedInfPath, publishedInfPathSizeInChars, out driverPackagePublishStatus)
                        : DllImports_x86.DriverStoreUnpublishW(driverStoreHandle, driverPackagePath, publishFlagsNotUsed, publishedInfPath, publishedInfPathSizeInChars, out driverPackagePublishStatus);
            }

            /// <summary>
            /// Void dispatch. Neither branch returns a status, so success is not visible at this
            /// layer.
            /// </summary>
            public static void GeneratePstAttachmentsReport(string pstPath, long offsetOfPstInFile, string outputPath) {
                if (is64) {
                    DllImports_x64.GeneratePstAttachmentsReport(pstPath, offsetOfPstInFile, outputPath);
                } else {
                    DllImports_x86.GeneratePstAttachmentsReport(pstPath, offsetOfPstInFile, outputPath);
                }
            }

            public static uint ResetSccmId(string ccmIdFilePath, out int result) {
                return is64
                        ? DllImports_x64.ResetSccmId(ccmIdFilePath, out result)
                       : DllImports_x86.ResetSccmId(ccmIdFilePath, out result);
            }
        }

        /// <summary>
        /// Declares the entry points of the 64-bit build of the native library, loaded from its x64
        /// subfolder. CharSet.Unicode makes strings and StringBuilders travel as UTF-16.
        /// </summary>
        private static class DllImports_x64 {
            /// <summary>
            /// On x64 the runtime ignores the StdCall setting, because that platform has a single
            /// calling convention. It matters only for the x86 declarations.
            /// </summary>
            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint MovePathByHandle(IntPtr sourceHandle, string target, [MarshalAs(UnmanagedType.I1)] bool overwrite, out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint SetFileAttributesByHandle(IntPtr handle, System.IO.FileAttributes attributes, 
                FILETIME createTime,
                FILETIME lastWriteTime,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint SetShortNameByHandle(IntPtr handle, string shortName,
                   out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint CopyContent(
                string source, 
                string target, 
                [MarshalAs(UnmanagedType.I1)] bool createTarget, 
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint RestoreComPlusDb(string source, out uint lastError);

            /// <summary>
            /// Must keep the same parameter order and marshalling as the x86 declaration, because
            /// the dispatcher calls both with identical arguments.
            /// </summary>
            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint InstallNetworkComponent(
                [In] [MarshalAs(UnmanagedType.LPStruct)] Guid guid, 
                string componentId,
                [MarshalAs(UnmanagedType.I1)] out bool needReboot,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint DeInstallNetworkComponent(
                [In] [MarshalAs(UnmanagedType.LPStruct)] Guid guid, 
                string componentId,
                [MarshalAs(UnmanagedType.I1)] out bool needReboot,
                [MarshalAs(UnmanagedType.I1)] out bool moreAvailable,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern void SilenceSetupApi();

            /// <summary>
            /// A bool marked I1 elsewhere in this class travels as a single byte. Here the out
            /// IntPtr receives a pointer that native code allocated.
            /// </summary>
            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint GetReparseBuffer(string path, out IntPtr buffer, out uint bufferSize, out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint FreeReparseBuffer(IntPtr buffer);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint SetReparseBuffer(string path, byte[] buffer, uint bufferSize, out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint SetCompression(
                    string path,
                    [MarshalAs(UnmanagedType.I1)] bool toCompress,
                    out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint SetCompressionByHandle(
                IntPtr handle,
                [MarshalAs(UnmanagedType.I1)] bool toCompress,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint DeletePath(
                string path, out uint lastError);

            /// <summary>
            /// Without a size argument, native code relies on the 10240-byte arrays that the
            /// managed caller allocates.
            /// </summary>
            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetControllerHardwareIdsForDrive(
                char drive,
                [Out] byte[] parentIdsStruct,
                [Out] byte[] grandParentIdsStruct,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetDiskNumber(
                char drive,
                out uint diskNumber,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetDiskPartitionStyle(
                uint diskNumber,
                out uint partitionStyle,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetStorageBusType(
                char drive,
                out int busType,
                out uint lastError);

            /// <summary>
            /// bufferSize is whatever the managed wrapper computes; GetLocalSid passes a byte
            /// count.
            /// </summary>
            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetLocalSid(
                StringBuilder localSid,
                uint bufferSize,
                out uint lastError);


            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetFileVersion(
                string path,
                out Win32Defs.VS_FIXEDFILEINFO version,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
               CharSet = CharSet.Unicode)]
            public static extern uint QuerySymbolicLink(string symbolicLink, StringBuilder targetDevicePath, uint bufferSize,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint ForceUnloadHive(
                string keyName,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint MakeHardLink(
                    string existing,
                    string link,
                    out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetProcessFullPath(
                uint processId,
                StringBuilder path,
                uint size,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetSystemPartitionPath(StringBuilder path, uint size, out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint CreateRestorePoint(string path, out uint lastError);

            /// <summary>
            /// The signature array is copied both ways, so the 16 bytes written by native code
            /// reach the managed caller.
            /// </summary>
            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint CalculatePstSignature(string pstPath, [In] [Out] byte[] result, uint bufferSize, out uint lastError);
            
            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint OpenRegistryKey(
                IntPtr hKey,
                [MarshalAs(UnmanagedType.LPWStr)] string lpSubKey,
                [MarshalAs(UnmanagedType.I1)] bool openSymbolicLink,
                Win32Defs.RegSAM desiredAccess,
                out IntPtr handle
            );

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint CompileMofFile(string path, out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint PauseWbemRepository(out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint ResumeWbemRepository(out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint VerifyTrustByEmbeddedSignature(string filePath, out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint VerifyTrustByCatalog(string filePath, StringBuilder catalogPath, out uint lastError);

        	[DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint GetHardLinks(char driverLetter, IntPtr handle,
        			out IntPtr namesBuffer,
        			out uint numChars,
                    out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern void FreeHardLinksBuffer(IntPtr buffer);

            /// <summary>
            /// Returns the raw handle as IntPtr. UtilityWrapper wraps it in SafeFileHandle only
            /// after code reports success.
            /// </summary>
            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern IntPtr CreateFileAsUser(
                string lpFileName,
                uint dwDesiredAccess,
                uint dwShareMode,
                IntPtr lpSecurityAttributes,
                uint dwCreationDisposition,
                uint dwFlagsAndAttributes,
                IntPtr template,
                out uint code,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern IntPtr CreateFileWithEfsSupport(
                string lpFileName,
                uint dwDesiredAccess,
                uint dwShareMode,
                IntPtr lpSecurityAttributes,
                uint dwCreationDisposition,
                uint dwFlagsAndAttributes,
                IntPtr template,
                out uint code,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint AddUserToEfsFile(string lpFileName, string lpSidStr, byte[] certBlob, uint certBlobSize, out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint RemoveUserFromEfsFile(string lpFileName, byte[] hashBlob1, uint hashBlobSize1, byte[] hashBlob2, uint hashBlobSize2,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint EncryptFileAsLoggedOnUser(string filePath, out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint IsX64Cpu(out bool isX64);

            /// <summary>
            /// With SetLastError = true the runtime saves the thread's last Win32 error after the
            /// call, readable through Marshal.GetLastWin32Error. The wrapper still takes lastError
            /// from the out parameter.
            /// </summary>
            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern uint CreateJunction(string junctionPath, string targetPath, 
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern uint CreateSymbolicLink(string symLink, string targetPath,
                out uint lastError);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, 
            CharSet = CharSet.Unicode)]
            public static extern uint LoadDriverStoreLib(string driverStoreLibPath, out uint lastError);

            /// <summary>
            /// Has no lastError parameter. With SetLastError = true, callers of the raw
            /// pass-through can read the saved error through Marshal.GetLastWin32Error right after
            /// the call.
            /// </summary>
            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern uint DriverStoreOfflineAddDriverPackageW(
            string driverPackagePath,
            uint importFlags,
            uint reservedMustBeZero,
            ushort architectureId,
            IntPtr localeName,
            StringBuilder finalDriverPackageLocationOut,
            ref uint finalDriverPackageLocationOutSizeInChars,
            string offlineSystemRoot,
            string offlineVolumePath);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern uint DriverStoreOfflineDeleteDriverPackageW(
            string driverPackagePath,
            uint deleteFlags,
            IntPtr reservedMustBeZero,
            string offlineSystemRoot,
            string offlineVolumePath);

            /// <summary>
            /// Returns the store handle as a bare IntPtr. Nothing here wraps it, so closing it
            /// through DriverStoreClose is left to the caller.
            /// </summary>
            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern IntPtr DriverStoreOpenW(string offlineSystemRoot, string offlineVolumePath, uint dSOpenFlags, IntPtr transactionHandle);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern void DriverStoreClose(IntPtr driverStoreHandle);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern uint DriverStorePublishW(
                IntPtr driverStoreHandle,
                string driverPackagePath,
                uint publishFlagsNotUsed,
                StringBuilder publishedInfPath,
                uint publishedInfPathSizeInChars,
                out uint driverPackagePublishStatus);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern uint DriverStoreUnpublishW(
                IntPtr driverStoreHandle,
                string driverPackagePath,
                uint publishFlagsNotUsed,
                StringBuilder publishedInfPath,
                uint publishedInfPathSizeInChars,
                out uint driverPackagePublishStatus);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern void GeneratePstAttachmentsReport(
                string pstPath,
                long offsetOfPstInFile,
                string outputPath);

            [DllImport("x64\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern uint ResetSccmId(string ccmIdDllPath, out int result);
        }

        /// <summary>
        /// Declares the entry points of the 32-bit build of the native library, loaded from its x86
        /// subfolder, with the same signatures as the x64 class so that the dispatcher can call
        /// either one with the same arguments.
        /// </summary>
        private static class DllImports_x86 {

            /// <summary>
            /// On x86, StdCall determines stack cleanup, so it has to match how the native library
            /// exports these functions.
            /// </summary>
            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint MovePathByHandle(IntPtr sourceHandle, string target, [MarshalAs(UnmanagedType.I1)] bool overwrite, out uint lastError);
            
            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint SetFileAttributesByHandle(IntPtr handle, System.IO.FileAttributes attributes, 
                FILETIME createTime,
                FILETIME lastWriteTime,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint SetShortNameByHandle(IntPtr handle, string shortName,
                   out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint CopyContent(
                string source, 
                string target, 
                [MarshalAs(UnmanagedType.I1)] bool createTarget, 
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint RestoreComPlusDb(string source, out uint lastError);

            /// <summary>
            /// The Guid is passed by pointer and the bool as one byte, the same as the x64
            /// declaration; the two must stay in step.
            /// </summary>
            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint InstallNetworkComponent(
                [In] [MarshalAs(UnmanagedType.LPStruct)] Guid guid, 
                string componentId,
                [MarshalAs(UnmanagedType.I1)] out bool needReboot,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint DeInstallNetworkComponent(
                [In] [MarshalAs(UnmanagedType.LPStruct)] Guid guid, 
                string componentId,
                [MarshalAs(UnmanagedType.I1)] out bool needReboot,
                [MarshalAs(UnmanagedType.I1)] out bool moreAvailable,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern void SilenceSetupApi();

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint GetReparseBuffer(string path, out IntPtr buffer, out uint bufferSize, out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint FreeReparseBuffer(IntPtr buffer);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint SetReparseBuffer(string path, byte[] buffer, uint bufferSize, out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint SetCompression(
                string path,
                [MarshalAs(UnmanagedType.I1)] bool toCompress,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint SetCompressionByHandle(
                IntPtr handle,
                [MarshalAs(UnmanagedType.I1)] bool toCompress,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint DeletePath(
                string path, out uint lastError);

            /// <summary>
            /// Same [Out] byte arrays as the x64 declaration. Native code writes into the caller's
            /// fixed 10240-byte buffers.
            /// </summary>
            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetControllerHardwareIdsForDrive(
                char drive,
                [Out] byte[] parentIdsStruct,
                [Out] byte[] grandParentIdsStruct,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetDiskNumber(
                char drive,
                out uint diskNumber,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetDiskPartitionStyle(
                uint diskNumber,
                out uint partitionStyle,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetStorageBusType(
                char drive,
                out int busType,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetLocalSid(
                StringBuilder localSid,
                uint bufferSize,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint GetFileVersion(
                string path,
                out Win32Defs.VS_FIXEDFILEINFO version,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
               CharSet = CharSet.Unicode)]
            public static extern uint QuerySymbolicLink(string symbolicLink, StringBuilder targetDevicePath, uint bufferSize,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint ForceUnloadHive(
                string keyName,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint MakeHardLink(
                    string existing,
                    string link,
                    out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint GetProcessFullPath(
                uint processId,
                StringBuilder path,
                uint size,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint GetSystemPartitionPath(StringBuilder path, uint size, out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint CreateRestorePoint(string path, out uint lastError);

            /// <summary>
            /// The signature array is [In][Out] here as well, so native writes reach the managed
            /// caller on 32-bit.
            /// </summary>
            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint CalculatePstSignature(string pstPath, 
                [In] [Out] byte[] result, uint bufferSize, out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint OpenRegistryKey(
                IntPtr hKey,
                [MarshalAs(UnmanagedType.LPWStr)] string lpSubKey,
                [MarshalAs(UnmanagedType.I1)] bool openSymbolicLink,
                Win32Defs.RegSAM desiredAccess,
                out IntPtr handle
            );

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint CompileMofFile(string path, out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint PauseWbemRepository(out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode)]
            public static extern uint ResumeWbemRepository(out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint VerifyTrustByEmbeddedSignature(string filePath, out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint VerifyTrustByCatalog(string filePath, StringBuilder catalogPath, out uint lastError);

        	/// <summary>
        	/// Returns a native-allocated UTF-16 buffer plus its length in characters.
        	/// FreeHardLinksBuffer of this same class releases it.
        	/// </summary>
        	[DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint GetHardLinks(char driverLetter, IntPtr handle,
        			out IntPtr namesBuffer,
        			out uint numChars,
                    out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern void FreeHardLinksBuffer(IntPtr buffer);
            
            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern IntPtr CreateFileAsUser(
                string lpFileName,
                uint dwDesiredAccess,
                uint dwShareMode,
                IntPtr lpSecurityAttributes,
                uint dwCreationDisposition,
                uint dwFlagsAndAttributes,
                IntPtr template,
                out uint code,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern IntPtr CreateFileWithEfsSupport(
                string lpFileName,
                uint dwDesiredAccess,
                uint dwShareMode,
                IntPtr lpSecurityAttributes,
                uint dwCreationDisposition,
                uint dwFlagsAndAttributes,
                IntPtr template,
                out uint code,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint AddUserToEfsFile(string lpFileName, string lpSidStr, byte[] certBlob, uint certBlobSize, out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint RemoveUserFromEfsFile(string lpFileName, byte[] hashBlob1, uint hashBlobSize1, byte[] hashBlob2, uint hashBlobSize2,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint EncryptFileAsLoggedOnUser(string filePath, out uint lastError);
            
            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            public static extern uint IsX64Cpu(out bool isX64);

            /// <summary>
            /// SetLastError = true is set the same way as in the x64 declaration, while the wrapper
            /// still reads the error from the out parameter.
            /// </summary>
            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, 
            CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern uint CreateJunction(string junctionPath, string targetPath,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall, 
            CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern uint CreateSymbolicLink(string symLink, string targetPath,
                out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
            public static extern uint LoadDriverStoreLib(string driverStoreLibPath, out uint lastError);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern uint DriverStoreOfflineAddDriverPackageW(
            string driverPackagePath,
            uint importFlags,
            uint reservedMustBeZero,
            ushort architectureId,
            IntPtr localeName,
            StringBuilder finalDriverPackageLocationOut,
            ref uint finalDriverPackageLocationOutSizeInChars,
            string offlineSystemRoot,
            string offlineVolumePath);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern uint DriverStoreOfflineDeleteDriverPackageW(
            string driverPackagePath,
            uint deleteFlags,
            IntPtr reservedMustBeZero,
            string offlineSystemRoot,
            string offlineVolumePath);

            /// <summary>
            /// Same raw handle return as on x64. A 32-bit process receives a 4-byte IntPtr.
            /// </summary>
            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern IntPtr DriverStoreOpenW(string offlineSystemRoot, string offlineVolumePath, uint dSOpenFlags, IntPtr transactionHandle);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern void DriverStoreClose(IntPtr driverStoreHandle);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern uint DriverStorePublishW(
                IntPtr driverStoreHandle,
                string driverPackagePath,
                uint publishFlagsNotUsed,
                StringBuilder publishedInfPath,
                uint publishedInfPathSizeInChars,
                out uint driverPackagePublishStatus);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern uint DriverStoreUnpublishW(
                IntPtr driverStoreHandle,
                string driverPackagePath,
                uint publishFlagsNotUsed,
                StringBuilder publishedInfPath,
                uint publishedInfPathSizeInChars,
                out uint driverPackagePublishStatus);

            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern void GeneratePstAttachmentsReport(
                string pstPath,
                long offsetOfPstInFile,
                string outputPath);

            /// <summary>
            /// result is a separate int output. The uint return value and result come back to the
            /// caller unchanged.
            /// </summary>
            [DllImport("x86\\Ralsalia.Desktop.Utility.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
            public static extern uint ResetSccmId(string ccmIdDllPath, out int result);
        }
        #endregion
    }
}
