/*
 * Exposes Win32 kernel, file, security, network-share, domain-provisioning and peer-to-peer calls
 * behind IWin32, mostly by forwarding arguments unchanged to Win32Imports and returning its
 * result. Calls that open a native handle bump a counter in nativeStatistics when they succeed,
 * and CloseHandle and FindClose lower it, so the counts balance only if handles are both opened
 * and closed through this class. Find and stream-find handles are counted apart from other
 * handles. A few members do more than forward: they marshal data by hand, as
 * AllocOverlapped/FreeOverlapped, the two-pass SID lookup, share path lookup and the provisioning
 * calls do, and each must release what it allocated, in the right order.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Text;

namespace Ralsalia.Common.Win32Interop
{
	/// <summary>
	/// Actual Win32 usage
	/// </summary>
	public class Win32Real : IWin32
	{
		#region Construction

		/// <summary>
		/// Built once by the static constructor and returned by every CreateWin32 call; the public
		/// constructor can still create further instances beside it.
		/// </summary>
		private static readonly Win32Real instance;
		/// <summary>
		/// Handle counter set up in each constructor from
		/// Singletone&lt;NativeStatistics&gt;.CreateInstance; incremented only after a native call
		/// returns a usable handle and decremented on close.
		/// </summary>
		private readonly NativeStatistics nativeStatistics;

		static Win32Real()
		{
			instance = new Win32Real();
		}
        
        /// <summary>
        /// public constructor for mefing purposes
        /// </summary>
        public Win32Real()
        {
            this.nativeStatistics = Singletone<NativeStatistics>.CreateInstance();
        }

		/// <summary>
		/// Retrieves the singletone instance
		/// </summary>
		public static IWin32 CreateWin32()
		{
			// Returns the same object on each call, so all callers of CreateWin32 share one
			// nativeStatistics reference.
			return instance;
		}

		#endregion

		// Simply redirect to the actual API

		#region Kernel

		public bool CloseHandle(IntPtr handle)
		{
			// Zero and INVALID_HANDLE_VALUE are still passed to the native close but never change
			// the count; any other handle lowers the count before the close runs, whatever the
			// close returns.
			if (handle != IntPtr.Zero &&
				handle != Win32.InvalidHandleValue)
			{
				nativeStatistics.DecWin32Handles();
			}

			return Win32Imports.CloseHandle(handle);
		}

		public IntPtr CreateIoCompletionPort(IntPtr fileHandle, IntPtr existingCompletionPort, IntPtr completionKey, uint numberOfConcurrentThreads)
		{
			IntPtr result = Win32Imports.CreateIoCompletionPort(fileHandle, existingCompletionPort, completionKey, numberOfConcurrentThreads);
			// The native call returns zero on failure and returns the existing port when it only
			// associates a file with it, so only a new, distinct port is counted; e.g. passing
			// existingCompletionPort P and getting P back leaves the count unchanged.
			if (result != IntPtr.Zero && result != existingCompletionPort)
			{
				// A new completion port was created
				nativeStatistics.IncWin32Handles();
			}

			return result;
		}

		/// <summary>
		/// Waits up to milliseconds for a completion packet on the port; the out values come
		/// straight from the native call, with no counting.
		/// </summary>
		public bool GetQueuedCompletionStatus(IntPtr completionPort, out uint numberOfBytes, out IntPtr completionKey, out IntPtr overlapped, uint milliseconds)
		{
			return Win32Imports.GetQueuedCompletionStatus(completionPort, out numberOfBytes, out completionKey, out overlapped, milliseconds);
		}

		public bool PostQueuedCompletionStatus(IntPtr completionPort, uint numberOfBytesTransferred, IntPtr completionKey, IntPtr overlapped)
		{
			return Win32Imports.PostQueuedCompletionStatus(completionPort, numberOfBytesTransferred, completionKey, overlapped);
		}

		#endregion Kernel

		#region File operations

		public IntPtr CreateFileW(StringBuilder lpFileName, Win32.FileAccess dwDesiredAccess, Win32.FileShare dwShareMode, IntPtr lpSecurityAttributes, Win32.CreationDisposition dwCreationDisposition, Win32.FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile)
		{
			IntPtr result = Win32Imports.CreateFileW(lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes, dwCreationDisposition, dwFlagsAndAttributes, hTemplateFile);
			// CreateFileW reports failure as INVALID_HANDLE_VALUE, not zero, so that is the only
			// value kept out of the count.
			if (result != Win32.InvalidHandleValue)
			{
				nativeStatistics.IncWin32Handles();
			}

			return result;
		}

		public bool ReadFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr overlapped)
		{
			return Win32Imports.ReadFile(hFile, lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead, overlapped);
		}

		public bool WriteFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr overlapped)
		{
			return Win32Imports.WriteFile(hFile, lpBuffer, nNumberOfBytesToWrite, out lpNumberOfBytesWritten, overlapped);
		}

		public bool GetFileSizeEx(IntPtr hFile, out long lpFileSize)
		{
			return Win32Imports.GetFileSizeEx(hFile, out lpFileSize);
		}

		public bool SetEndOfFile(IntPtr hFile)
		{
			return Win32Imports.SetEndOfFile(hFile);
		}

		public bool SetFilePointerEx(IntPtr hFile, long liDistanceToMove, IntPtr lpNewFilePointer, Win32.MoveMethod dwMoveMethod)
		{
			return Win32Imports.SetFilePointerEx(hFile, liDistanceToMove, lpNewFilePointer, dwMoveMethod);
		}

		/// <summary>
		/// Offsets and lengths arrive already split into low and high 32-bit halves, the form the
		/// native LockFile and UnlockFile take.
		/// </summary>
		public bool LockFile(IntPtr hFile, uint dwFileOffsetLow, uint dwFileOffsetHigh, uint nNumberOfBytesToLockLow, uint nNumberOfBytesToLockHigh)
		{
			return Win32Imports.LockFile(hFile, dwFileOffsetLow, dwFileOffsetHigh, nNumberOfBytesToLockLow, nNumberOfBytesToLockHigh);
		}

		public bool UnlockFile(IntPtr hFile, uint dwFileOffsetLow, uint dwFileOffsetHigh, uint nNumberOfBytesToUnlockLow, uint nNumberOfBytesToUnlockHigh)
		{
			return Win32Imports.UnlockFile(hFile, dwFileOffsetLow, dwFileOffsetHigh, nNumberOfBytesToUnlockLow, nNumberOfBytesToUnlockHigh);
		}

		public bool FlushFileBuffers(IntPtr hFile)
		{
			return Win32Imports.FlushFileBuffers(hFile);
		}

		#endregion File operations

		#region Path operations

		public int GetCurrentDirectoryW(Int32 nBufferLength, StringBuilder lpBuffer)
		{
			// Returns the native character count unchanged; callers must compare it with
			// nBufferLength to tell whether lpBuffer was big enough.
			return Win32Imports.GetCurrentDirectoryW(nBufferLength, lpBuffer);
		}

		public int GetFullPathNameW(string lpFileName, int nBufferLength, StringBuilder lpBuffer, StringBuilder lpFilePart)
		{
			return Win32Imports.GetFullPathNameW(lpFileName, nBufferLength, lpBuffer, lpFilePart);
		}

		#endregion Path operations

		#region General filesystem entities

		public Win32.FileAttributes GetFileAttributesW(StringBuilder lpFileName)
		{
			return Win32Imports.GetFileAttributesW(lpFileName);
		}

		public bool GetFileAttributesExW([In] StringBuilder lpFileName, [In] Win32.FileExInfoLevels fInfoLevelId, out Win32.Win32FileAttributeData lpFileInformation)
		{
			return Win32Imports.GetFileAttributesExW(lpFileName, fInfoLevelId, out lpFileInformation);
		}

		#endregion General filesystem entities

		#region Directories

		public bool CreateDirectoryW(StringBuilder lpPathName, IntPtr lpSecurityAttributes)
		{
			return Win32Imports.CreateDirectoryW(lpPathName, lpSecurityAttributes);
		}

		#endregion Directories

		#region Files

		public bool DeleteFileW(StringBuilder lpFileName)
		{
			return Win32Imports.DeleteFileW(lpFileName);
		}

		#endregion Files

		#region Removal

		public bool RemoveDirectoryW(StringBuilder lpPathName)
		{
			return Win32Imports.RemoveDirectoryW(lpPathName);
		}

		#endregion Removal

		#region Attributes

		public bool SetFileAttributesW(StringBuilder lpFileName, Win32.FileAttributes dwFileAttributes)
		{
			return Win32Imports.SetFileAttributesW(lpFileName, dwFileAttributes);
		}

		#endregion Attributes

		#region Find operations

		public IntPtr FindFirstFileW(StringBuilder lpFileName, out Win32.Win32FindData lpFindFileData)
		{
			IntPtr result = Win32Imports.FindFirstFileW(lpFileName, out lpFindFileData);
			// Find handles go to their own counter because they are released by FindClose, not
			// CloseHandle; a failed search returns INVALID_HANDLE_VALUE and is not counted.
			if (result != Win32.InvalidHandleValue)
			{
				nativeStatistics.IncFindFileHandles();
			}

			return result;
		}

		public bool FindNextFileW(IntPtr hFindFile, out Win32.Win32FindData lpFindFileData)
		{
			return Win32Imports.FindNextFileW(hFindFile, out lpFindFileData);
		}

		public IntPtr FindFirstStreamW(StringBuilder lpFileName, out Win32.Win32FindStreamData lpFindFileData)
		{
			// The standard stream info level and a zero flags argument are fixed here, so callers
			// only choose the path.
			IntPtr result = Win32Imports.FindFirstStreamW(lpFileName, Win32.StreamInfoLevels.FindStreamInfoStandard, out lpFindFileData, 0);
			if (result != Win32.InvalidHandleValue)
			{
				nativeStatistics.IncFindFileHandles();
			}

			return result;
		}

		public bool FindNextStreamW(IntPtr hFindFile, out Win32.Win32FindStreamData lpFindFileData)
		{
			return Win32Imports.FindNextStreamW(hFindFile, out lpFindFileData);
		}

		public bool FindClose(IntPtr hFindFile)
		{
			bool result = Win32Imports.FindClose(hFindFile);
			// Unlike CloseHandle, the find counter drops only when the native close reports
			// success.
			if (result)
			{
				nativeStatistics.DecFindFileHandles();
			}

			return result;
		}

		#endregion Find operations

		#region Copy and Move

		public bool CopyFileW(StringBuilder lpExistingFileName, StringBuilder lpNewFileName, bool bFailIfExists)
		{
			return Win32Imports.CopyFileW(lpExistingFileName, lpNewFileName, bFailIfExists);
		}

		public bool MoveFileW(StringBuilder lpExistingFileName, StringBuilder lpNewFileName)
		{
			return Win32Imports.MoveFileW(lpExistingFileName, lpNewFileName);
		}

		#endregion Copy and Move

		#region Asynchronous IO

		public IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName)
		{
			IntPtr result = Win32Imports.CreateEvent(lpEventAttributes, bManualReset, bInitialState, lpName);
			// CreateEvent signals failure with zero rather than INVALID_HANDLE_VALUE, hence the
			// check against IntPtr.Zero.
			if (result != IntPtr.Zero)
			{
				nativeStatistics.IncWin32Handles();
			}

			return result;
		}

		public uint WaitForSingleObject(IntPtr handle, uint milliseconds)
		{
			return Win32Imports.WaitForSingleObject(handle, milliseconds);
		}

		public bool GetOverlappedResult(IntPtr hFile, IntPtr overlapped, out uint lpNumberOfBytesTransferred, bool bWait)
		{
			return Win32Imports.GetOverlappedResult(hFile, overlapped, out lpNumberOfBytesTransferred, bWait);
		}
        
		#endregion Asynchronous IO

		#region Space

        /// <summary>
        /// Extension to the volume space functions, to encompass the sparse file issue
        /// </summary>
        public DiskFreeSpaceInfo GetDiskFreeSpaceEx(string lpDirectoryName)
        {
            ulong lpSectorsPerCluster, lpBytesPerSector, lpTotalNumberOfFreeClusters;
            // The success flag goes inside DiskFreeSpaceInfo with the three out values, so callers
            // must check it before using them.
            bool result = Win32Imports.GetDiskFreeSpaceEx(lpDirectoryName, out lpSectorsPerCluster, out lpBytesPerSector, out lpTotalNumberOfFreeClusters);
            return new DiskFreeSpaceInfo(result, lpSectorsPerCluster, lpBytesPerSector, lpTotalNumberOfFreeClusters);
        }

		#endregion Space

		#region Overlapped

		/// <summary>
		/// Builds an unmanaged SpecialOverlapped holding the event handle, the file offset and a GC
		/// handle to extra; the block must later be released with FreeOverlapped, which also frees
		/// that GC handle.
		/// </summary>
		unsafe public IntPtr AllocOverlapped(long offset, IntPtr eventHadle, object extra)
		{
			// The block lives in the native heap, so the garbage collector never moves it while a
			// native call holds its address.
			IntPtr ptr = Marshal.AllocHGlobal(sizeof(SpecialOverlapped));
			SpecialOverlapped* mem = (SpecialOverlapped*)(void*)ptr;
			// The internal fields are zeroed because AllocHGlobal does not clear memory.
			mem->internalLow = IntPtr.Zero;
			mem->internalHigh = IntPtr.Zero;
			mem->eventHandle = eventHadle;
			// The 64-bit offset is split into two 32-bit halves; e.g. offset 0x1_0000_0010 gives
			// offsetLow 0x10 and offsetHigh 1.
			mem->offsetLow = (int)offset;
			mem->offsetHigh = (int)(offset >> 32);
			// A normal GC handle keeps extra alive while only native memory refers to it; the
			// handle's pointer form is stored so that code holding the block can get the object
			// back through GCHandle.FromIntPtr.
			mem->extraInfo = GCHandle.ToIntPtr(GCHandle.Alloc(extra));

			return ptr;
		}

		unsafe public void FreeOverlapped(IntPtr ptr)
		{
			SpecialOverlapped* mem = (SpecialOverlapped*)(void*)ptr;
			// The GC handle is freed first, because its pointer is stored inside the block that
			// FreeHGlobal releases next; a zero extraInfo is skipped.
			if (mem->extraInfo != IntPtr.Zero)
			{
				GCHandle.FromIntPtr(mem->extraInfo).Free();
			}

			Marshal.FreeHGlobal(ptr);
		}

		public int GetLastWin32Error()
		{
			// Gives the error code the marshaller saved after the last import declared with
			// SetLastError, so it is meaningful only right after such a call on the same thread.
			return Marshal.GetLastWin32Error();
		}

		#endregion Overlapped

		#region Space

		public uint GetCompressedFileSizeW(string lpFileName, out uint lpFileSizeHigh)
		{
			return Win32Imports.GetCompressedFileSizeW(lpFileName, out lpFileSizeHigh);
		}

		public bool GetDiskFreeSpaceW(string lpRootPathName, out uint lpSectorsPerCluster, out uint lpBytesPerSector, out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters)
		{
			return Win32Imports.GetDiskFreeSpaceW(lpRootPathName, out lpSectorsPerCluster, out lpBytesPerSector, out lpNumberOfFreeClusters, out lpTotalNumberOfClusters);
		}

		public BlockSizeInfo GetBlockSizeInfo(string testerFilePath)
		{
			// Block geometry is read from the root of the volume holding the file, and the file's
			// on-disk size from the compressed-size call.
			FileInfo info = new FileInfo(testerFilePath);
			if (info.Directory != null)
			{
				uint dontCare;
				uint bytesPerSector, sectorsPerCluster, compressedSizeHigh;
				// The on-disk size is (compressedSizeHigh << 32) | compressedSizeLow; e.g. high 1
				// and low 0 means 4 GiB.
				uint compressedSizeLow = GetCompressedFileSizeW(testerFilePath, out compressedSizeHigh);
				// Free and total cluster counts are not needed, so both go into the one dontCare
				// variable.
				bool result = GetDiskFreeSpaceW(info.Directory.Root.FullName, out sectorsPerCluster, out bytesPerSector, out dontCare, out dontCare);
				return new BlockSizeInfo(result, sectorsPerCluster, bytesPerSector, compressedSizeHigh, compressedSizeLow);
			}
			// Reached when FileInfo finds no parent directory for the path, so there is no root to
			// query.
			return null;
		}

		#endregion Space

		#region Time

		public bool GetFileTime(IntPtr hFile, out System.Runtime.InteropServices.ComTypes.FILETIME lpCreationTime, out System.Runtime.InteropServices.ComTypes.FILETIME lpLastAccessTime, out System.Runtime.InteropServices.ComTypes.FILETIME lpLastWriteTime)
		{
			return Win32Imports.GetFileTime(hFile, out lpCreationTime, out lpLastAccessTime, out lpLastWriteTime);
		}

		#endregion

		#region Authentication

		public bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, Win32.LogonType dwLogonType, Win32.LogonProvider dwLogonProvider, out IntPtr phToken)
		{
			return Win32Imports.LogonUser(lpszUsername, lpszDomain, lpszPassword, dwLogonType, dwLogonProvider, out phToken);
		}

		public bool DuplicateToken(IntPtr existingTokenHandle, Win32.ImpersonationLevel impersonationLevel, out IntPtr duplicateTokenHandle)
		{
			return Win32Imports.DuplicateToken(existingTokenHandle, impersonationLevel, out duplicateTokenHandle);
		}

		public bool LogonUserEx(string lpszUsername, string lpszDomain, string lpszPassword, Win32.LogonType dwLogonType, Win32.LogonProvider dwLogonProvider, out IntPtr phToken, out IntPtr ppLogonSid)
		{
			bool result = Win32Imports.LogonUserEx(lpszUsername, lpszDomain, lpszPassword, dwLogonType, dwLogonProvider, out phToken, out ppLogonSid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
			if (result && phToken != IntPtr.Zero)
			{
				nativeStatistics.IncWin32Handles();
			}

			return result;
		}

		public SecurityIdentifier ParseSid(IntPtr pSid)
		{
			return new SecurityIdentifier(pSid);
		}

		public void FreeSid(IntPtr pSid)
		{
			Win32Imports.FreeSid(pSid);
		}

		public bool LookupAccountSid(string lpSystemName, SecurityIdentifier sid, out string name, out string domainName, out Win32.SidNameUse nameUse)
		{
			// Both sizes start at zero so the first call, made with null buffers, only reports the
			// lengths it needs.
			int nameBuffSize = 0;
			int domainBuffSize = 0;
			name = null;
			domainName = null;
			// Sizing pass: the native call writes the required character counts into the two size
			// variables; the SID is turned into its binary form again for each call.
			Win32Imports.LookupAccountSid(null, SidToBinary(sid), null, ref nameBuffSize, null, ref domainBuffSize, out nameUse);
			// If neither size was set, the SID could not be looked up, and false is returned with
			// name and domainName left null.
			if (nameBuffSize == 0 && domainBuffSize == 0)
			{
				return false;
			}

			// One extra character is reserved in each buffer beyond the size reported by the
			// sizing pass.
			StringBuilder nameBuff = new StringBuilder(nameBuffSize + 1);
			StringBuilder domainBuff = new StringBuilder(domainBuffSize + 1);
			// The second call fills the buffers and overwrites nameUse with the value for the real
			// lookup.
			bool result = Win32Imports.LookupAccountSid(null, SidToBinary(sid), nameBuff, ref nameBuffSize, domainBuff, ref domainBuffSize, out nameUse);
			if (!result)
			{
				return false;
			}

			name = nameBuff.ToString();
			domainName = domainBuff.ToString();

			return true;
		}

		public int GetShareLocalPath(string server, string share, out string localPath)
		{
			IntPtr ptr = (IntPtr)Marshal.SizeOf(typeof(Win32.NetShareInfo_ShareInfo2));

			// Level 2 asks for SHARE_INFO_2 data; a non-zero status is returned as is with
			// localPath null, and nothing is freed because no buffer was returned.
			int result = Win32Imports.NetShareGetInfo(server, share, 2, out ptr);
			if (result != 0) // NERR_Success
			{
				localPath = null;
				return result;
			}

			// PtrToStructure copies shi2_path into a managed string, so the native buffer can be
			// freed just after.
			Win32.NetShareInfo_ShareInfo2 info = (Win32.NetShareInfo_ShareInfo2)Marshal.PtrToStructure(ptr, typeof(Win32.NetShareInfo_ShareInfo2));
			localPath = info.shi2_path;

			// The NetShareGetInfo buffer belongs to the network API and must be released through
			// NetApiBufferFree, whose result is not checked here.
			Win32Imports.NetApiBufferFree(ptr);

			return result;
		}

		private static byte[] SidToBinary(SecurityIdentifier sid)
		{
			// Sized from BinaryLength so GetBinaryForm fills the array exactly.
			byte[] binForm = new byte[sid.BinaryLength];
			sid.GetBinaryForm(binForm, 0);
			return binForm;
		}

		public uint NetProvisionComputerAccountBinary(string lpDomain, string lpMachineName, string lpMachineAccountOU, string lpDcName, uint dwOptions, out byte[] pProvisionBinData)
		{
			pProvisionBinData = null;
			IntPtr data;
			uint size;
			uint result = Win32Imports.NetProvisionComputerAccountBinary(lpDomain, lpMachineName, lpMachineAccountOU, 
													lpDcName, dwOptions, out data, out size, IntPtr.Zero);

			// On success the native buffer of size bytes is copied into a managed array, then
			// freed; result is replaced by the free call's status, so zero means both steps
			// succeeded.
			if (result == 0)
			{
				pProvisionBinData = new byte[size];
				// The length is cast to int for Marshal.Copy.
				Marshal.Copy(data, pProvisionBinData, 0, (int)size);
				result = (uint)Win32Imports.NetApiBufferFree(data);
			}

			return result;
		}

		public uint NetProvisionComputerAccountString(string lpDomain, string lpMachineName, string lpMachineAccountOU, string lpDcName, uint dwOptions, out string pProvisionTextData)
		{
			pProvisionTextData = null;
			IntPtr data;
			uint result = Win32Imports.NetProvisionComputerAccountString(lpDomain, lpMachineName, lpMachineAccountOU,
                                                    lpDcName, dwOptions, IntPtr.Zero, IntPtr.Zero, out data);

			if (result == 0)
			{
				// The provisioning text is read as a null-terminated UTF-16 string before the
				// native buffer is freed.
				pProvisionTextData = Marshal.PtrToStringUni(data);
				result = (uint)Win32Imports.NetApiBufferFree(data);
			}

			return result;
		}

		public uint NetCreateProvisionPackage(string lpDomain, string lpMachineName, string lpMachineAccountOu, string lpDcName, 
											  string[] lpPolicyNames, string[] lpCertTemplates, bool lpRootCaCert, bool lpReuse, out string pProvisionTextData)
		{
			pProvisionTextData = null;
			IntPtr data;

			// Options are OR-ed together; e.g. lpReuse and lpRootCaCert both true set both the
			// reuse-account and root-CA-certificate bits.
			uint dwProvisionOptions = 0;
			if (lpReuse)
			{
				dwProvisionOptions |= (uint)Win32.NetSetupProvisionTypes.NETSETUP_PROVISION_REUSE_ACCOUNT;
			}
			if (lpRootCaCert)
			{
				dwProvisionOptions |= (uint)Win32.NetSetupProvisionTypes.NETSETUP_PROVISION_ROOT_CA_CERTS;
			}

			// Convert to IntPtrs
			IntPtr[] unmanagedConjunction = new IntPtr[2];
			// Index 0 holds the policy names and index 1 the certificate templates, in step with
			// unmanagedConjunction, so cleanup can pair each outer array with its strings.
			IntPtr[][] unmanagedItemsAllocations = new IntPtr[2][];
			string[][] managedConjunction = new string[][] { lpPolicyNames, lpCertTemplates };

			for (int i = 0; i < managedConjunction.Length; ++i)
			{
				IntPtr[] arrayAlloced;
				IntPtr p = AllocUnmanagedStringArray(managedConjunction[i], out arrayAlloced);
				unmanagedConjunction[i] = p;
				unmanagedItemsAllocations[i] = arrayAlloced;
			}

			try
			{
				// Allocate structure
				Win32Imports.NETSETUP_PROVISIONING_PARAMS provisionParams = new Win32Imports.NETSETUP_PROVISIONING_PARAMS()
				{
					DwVersion = 1,
					LpDomain = lpDomain,
					LpMachineName = lpMachineName,
					LpMachineAccountOUs = lpMachineAccountOu,
					LpDcName = lpDcName,
					DwProvisionOptions = dwProvisionOptions,
					AMachinePolicyNames = unmanagedConjunction[0],
					CMachinePolicyNames = (uint)(lpPolicyNames == null ? 0 : lpPolicyNames.Length),
					ACertTemplateNames = unmanagedConjunction[1],
					CCertTemplateNames = (uint)(lpCertTemplates == null ? 0 : lpCertTemplates.Length)
				};

				// Do real work
				uint result = Win32Imports.NetCreateProvisioningPackage(provisionParams, IntPtr.Zero, IntPtr.Zero, out data);

				// On success the package text is copied out and the native buffer freed; as in the
				// other provisioning calls, the free call's status replaces result.
				if (result == 0)
				{
					pProvisionTextData = Marshal.PtrToStringUni(data);
					result = (uint)Win32Imports.NetApiBufferFree(data);
				}

				return result;
			}
			finally
			{
				// Cleanup
				for (int i = 0; i < unmanagedConjunction.Length; ++i)
				{
					// A zero pointer means that list was null or empty, and its item array is then
					// empty, so there is nothing to free.
					if (unmanagedConjunction[i] != IntPtr.Zero)
					{
						// The outer array is freed before its strings; this is allowed because the
						// string pointers were also kept in unmanagedItemsAllocations.
						Marshal.FreeHGlobal(unmanagedConjunction[i]);
						for (int j = 0; j < unmanagedItemsAllocations[i].Length; ++j)
						{
							Marshal.FreeHGlobal(unmanagedItemsAllocations[i][j]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a native array of pointers to UTF-16 copies of each string; the out array records
		/// every string pointer so the caller can free them one by one after freeing the returned
		/// block.
		/// </summary>
		private static IntPtr AllocUnmanagedStringArray(string[] arr, out IntPtr[] unmanagedStringArray)
		{
			if ((arr == null) || (arr.Length == 0))
			{
				// Null or empty input allocates nothing: the caller gets IntPtr.Zero and an empty
				// item array.
				unmanagedStringArray = new IntPtr[0];
				return IntPtr.Zero;
			}

			unmanagedStringArray = new IntPtr[arr.Length];
			IntPtr inArrayPointer = Marshal.AllocHGlobal(arr.Length * Marshal.SizeOf(typeof(IntPtr)));
			for (int i = 0; i < arr.Length; ++i)
			{
				unmanagedStringArray[i] = Marshal.StringToHGlobalUni(arr[i]);
				// Each slot is one pointer wide; e.g. two strings on a 64-bit process use a
				// 16-byte block with entries at offsets 0 and 8.
				Marshal.WriteIntPtr(inArrayPointer, i * Marshal.SizeOf(typeof(IntPtr)), unmanagedStringArray[i]);
			}

			return inArrayPointer;
		}

		public static string MyExecutablePath()
		{
			StringBuilder fileNameBuff = new StringBuilder(32 * 1024); // from msdn, unicode api has the additional behavior of
																	   // possibly working with names up to 32K
			IntPtr dontCare = IntPtr.Zero;

			// A zero module handle makes GetModuleFileNameW report the path of the current
			// process's executable file.
			uint sizeCopied = Win32Imports.GetModuleFileNameW(dontCare, fileNameBuff, (uint) fileNameBuff.Capacity);

			if (sizeCopied == 0)
			{
				// Zero copied characters means the native call failed; the Win32Exception built
				// with only a message takes its error code from the last Win32 error.
				throw new Win32Exception("Failed to get module file name");
			}

			return fileNameBuff.ToString();
		}

		#endregion

		#region ServiceFoundation

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGroupStartup(short versionRequested, out PeerNative.PeerVersionData versionData)
        {
			return Win32Imports.PeerGroupStartup(versionRequested, out versionData);
        }
        
        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGroupShutdown()
        {
			return Win32Imports.PeerGroupShutdown();
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public string PeerIdentityCreate(string pwzClassifier, string pwzFriendlyName, IntPtr hCryptProv)
        {
            string pwzIdentity;
            // The native status is not returned; callers get only the out string.
            Win32Imports.PeerIdentityCreate(pwzClassifier, pwzFriendlyName, hCryptProv, out pwzIdentity);
            return pwzIdentity;
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public string PeerIdentityGetDefault()
        {
            string result;
            // The native status is not returned, so callers see only whatever the call wrote to
            // result.
            Win32Imports.PeerIdentityGetDefault(out result);
            return result;
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGroupCreate(ref PeerNative.PeerGroupProperties groupProperties, out IntPtr hGroup)
        {
			// Like the other peer wrappers, returns the native status code unchanged, leaving
			// success checks to the caller.
			return Win32Imports.PeerGroupCreate(ref groupProperties, out hGroup);
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGroupConnect(IntPtr hGroup)
        {
            return Win32Imports.PeerGroupConnect(hGroup);
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGroupClose(IntPtr hGroup)
        {
			return Win32Imports.PeerGroupClose(hGroup);
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGroupEnumMembers(IntPtr hGroup, int dwFlags, string pwzIdentity, out IntPtr hPeerEnum)
        {
			return Win32Imports.PeerGroupEnumMembers(hGroup, dwFlags, pwzIdentity, out hPeerEnum);
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGetNextItem(IntPtr hPeerEnum, ref uint count, out IntPtr memberInfo)
        {
			return Win32Imports.PeerGetNextItem(hPeerEnum, ref count, out memberInfo);
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerEndEnumeration(IntPtr hPeerEnum)
        {
			return Win32Imports.PeerEndEnumeration(hPeerEnum);
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public PeerNative.PeerGroupStatus PeerGroupGetStatus(IntPtr hGroup)
        {
            PeerNative.PeerGroupStatus groupStatus;
            // The status is returned whatever the native call reported.
            Win32Imports.PeerGroupGetStatus(hGroup, out groupStatus);
            return groupStatus;
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGraphStartup(short versionRequested, out PeerNative.PeerVersionData versionData)
        {
			return Win32Imports.PeerGraphStartup(versionRequested, out versionData);
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGraphShutdown()
        {
            return Win32Imports.PeerGraphShutdown();
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGraphCreate(ref PeerNative.PeerGraphProperties graphProperties, string pwzDatabaseName, IntPtr pSecurityInterface, out IntPtr hGraph)
        {
			return Win32Imports.PeerGraphCreate(ref graphProperties, pwzDatabaseName, pSecurityInterface, out hGraph);
        }
        
        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGraphOpen(
            string pwzGraphId, 
            string pwzPeerId, 
            string pwzDatabaseName, 
            IntPtr pSecurityInterface,
            uint cRecordTypeSyncPrecedence,
            IntPtr pRecordTypeSyncPrecedence,
            out IntPtr hGraph)
        {
			return Win32Imports.PeerGraphOpen(pwzGraphId, pwzPeerId, pwzDatabaseName, pSecurityInterface, cRecordTypeSyncPrecedence, 
                                               pRecordTypeSyncPrecedence, out hGraph);
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGraphListen(IntPtr hGraph, PeerNative.PeerGraphScope scope, int scopeId, short port)
        {
			return Win32Imports.PeerGraphListen(hGraph, scope, scopeId, port);
        }

        /// <summary>
        /// See the Win32Imports.
        /// </summary>
        public int PeerGraphClose(IntPtr hGraph)
        {
            return Win32Imports.PeerGraphClose(hGraph);
        }

        /// <summary>
        /// This function enumerates the peer nodes in a graph.
        /// </summary>
        /// <param name="hGraph">A handle to the graph.</param>
        /// <param name="pwzPeerId">
        /// Pointer to string that uniquely identifies a peer; or <b>null</b>, to enumerate all peer identities in 
        /// the peer graph.
        /// </param>
        /// <param name="phPeerEnum">Pointer to an out parameter which will contain a handle to a new 
        /// enumeration object. The handle is passed to other peer-to-peer functions 
        /// to retrieve items in the enumerator. You can discard the enumeration, and 
        /// the handle returned, by passing the handle to <b>PeerGraphEndEnumeration</b>.</param>
        /// <returns>Error code that indicates the result of the operation.</returns>
        public int PeerGraphEnumNodes(IntPtr hGraph, string pwzPeerId, out IntPtr phPeerEnum)
        {
            // The graph handle and peer id are passed through unchanged.
            return Win32Imports.PeerGraphEnumNodes(hGraph, pwzPeerId, out phPeerEnum);
        }

        /// <summary>
        /// This function retrieves one or more items from the specified peer 
        /// collaboration enumeration object. <b>PeerGraphGetNextItem</b> retrieves the 
        /// specified number of items in the enumeration and points to the first item.
        /// </summary>
        /// <param name="hPeerEnum">Enumerator handle that identifies the enumeration object from which to 
        /// retrieve one or more enumerated objects.</param>
        /// <param name="count">Number of items to retrieve from the enumerator. Set to the number of items actually retrieved.</param>
        /// <param name="memberInfo">Points to the first item from the enumerator.</param>
        /// <returns>Error code that indicates the result of the operation.</returns>
        public int PeerGraphGetNextItem(IntPtr hPeerEnum, ref uint count, out IntPtr memberInfo)
        {
            return Win32Imports.PeerGraphGetNextItem(hPeerEnum, ref count, out memberInfo);
        }

        /// <summary>
        /// This function ends the specified enumeration and frees the specified enumeration handle.
        /// </summary>
        /// <param name="hPeerEnum">
        /// An enumeration handle. If the handle is non-<b>null</b>, the function 
        /// releases it with respect to the service providing the enumeration.
        /// </param>
        /// <returns>Error code that indicates the result of the operation.</returns>
        public int PeerGraphEndEnumeration(IntPtr hPeerEnum)
        {
            return Win32Imports.PeerGraphEndEnumeration(hPeerEnum);
        }

        /// <summary>
        /// This function retrieves status information for the specified graph.
        /// </summary>
        /// <param name="hGraph">Peer collaboration handle that identifies the graph about which status is being retrieved.</param>
        /// <returns>Status information for the specified graph</returns>
        public PeerNative.PeerGraphStatus PeerGraphGetStatus(IntPtr hGraph)
        {
            PeerNative.PeerGraphStatus graphStatus;
            // The native status is ignored; the struct filled by the call is returned as it is.
            Win32Imports.PeerGraphGetStatus(hGraph, out graphStatus);
            return graphStatus;
        }

        /// <summary>
        /// This function retrieves data about the specified node.
        /// </summary>
        /// <param name="hGraph">Graph handle returned by <b>PeerGraphOpen</b>.</param>
        /// <param name="nodeId">Identifies the node about which information is being retrieved.</param>
        /// <returns>Returns information about the specified node.</returns>
        public PeerNative.PeerNodeInfo PeerGraphGetNodeInfo(IntPtr hGraph, ulong nodeId)
        {
            PeerNative.PeerNodeInfo nodeInfo;
            // The native status is ignored; nodeInfo is returned as filled by the call.
            Win32Imports.PeerGraphGetNodeInfo(hGraph, nodeId, out nodeInfo);
            return nodeInfo;
        }

        /// <summary>
        /// This function destroys a graph.
        /// </summary>
        /// <param name="pwzGraphId">String that uniquely identifies a peer collaboration graph, typically created by concatenating 
        /// DNS suffix for the associated domain and a GUID that identifies the application that is using the graph.</param>
        /// <param name="pwzPeerId">String that uniquely identifies a peer.</param>
        /// <param name="pwzDatabaseName">Database name.</param>
        /// <returns>Error code that indicates the result of the operation.</returns>
        public int PeerGraphDelete(string pwzGraphId, string pwzPeerId, string pwzDatabaseName)
        {
            // The three identifying strings go through unchanged, and the status code comes back
            // the same way.
            return Win32Imports.PeerGraphDelete(pwzGraphId, pwzPeerId, pwzDatabaseName);
        }

		#endregion ServiceFoundation
	}
}
