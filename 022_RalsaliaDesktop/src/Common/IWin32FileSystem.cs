/*
 * Declares file-system operations at a higher level than IWin32Api: they take paths or handles and
 * return void, managed values or bool rather than raw native results. They cover attributes and
 * timestamps, compression, 8.3 short names, moves and copies, hard links, symbolic links,
 * junctions and reparse data, EFS encryption and volume lookup. Many come in a path form and a
 * ByHandle form, and the handle form acts on a file the caller already holds open.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Win32Interop;

#endregion

namespace Ralsalia.Desktop.Common
{
	public interface IWin32FileSystem
	{
		FileAttributes GetFileAttributes(string path);

		void SetFileAttributes(string path, FileAttributes attributes);

		/// <summary>
		/// Sets the attributes together with the creation and last-write times on one open handle,
		/// while SetFileInformation does the same by path.
		/// </summary>
		void SetFileAttributesByHandle(IntPtr handle, FileAttributes attributes, FILETIME createTime, FILETIME lastWriteTime);

		void SetFileInformation(string path, FileAttributes attributes, FILETIME createTime, FILETIME lastWriteTime);

		void SafeSetCompression(string path, bool toCompress);

		void SetCompressionByHandle(IntPtr handle, bool toCompress);

		FileAttributes ClearAttributesForWrite(string path);

		FileAttributes DeleteAfterClearingAttributesForWrite(string path);

		long GetFileSize(string path);

		string GetShortName(string path);

		string GetShortNameByHandle(IntPtr handle);

		void SetShortName(string path, string shortName);

		void SetShortNameByHandle(IntPtr handle, string shortName);

		bool SafeDeleteFile(string path);

		void DeleteFile(string path);

		void MoveFile(string source, string target);

		/// <summary>
		/// flags are the Win32 MoveFileFlags, such as replacing an existing target or delaying the
		/// move until reboot.
		/// </summary>
		void MoveFileEx(string source, string target, Win32.MoveFileFlags flags);

		/// <summary>
		/// Attempts to rename a file or directory by calling Win32.MoveFile, using some heuristics and
		/// manipulating the filesystem if needed
		///
		/// Supports moving from one volume to another
		///
		/// Supports moving a folder into itself and replaces existing folders in the same volume
		/// </summary>
		/// <param name="source">Source path</param>
		/// <param name="target">Target path</param>
		void MoveFileSafe(string source, string target);

		void MoveFileByHandle(IntPtr handle, string target);

		void CopyFileContent(string source, string target, bool createTarget);

		void CloneFileWithMeta(string source, string target);

		void CreateDirectory(string path);

		void CreateDirectory(string path, IntPtr securityAttributes);

		void CreateSymbolicLinkDir(string link, string target);

		void CreateSymbolicLinkFile(string link, string target);

		void CreateJunctionDir(string link, string target);

		bool DirectoryExists(string path);

		bool FileExists(string path);

		bool Exists(string path);

		void RemoveDirectorySilent(string path);

		byte[] GetReparseBuffer(string path);

		void SetReparseBuffer(string path, byte[] reparseBuffer);

		void CopyFile(string source, string target, bool failIfExists);

		void AtomicCopyFile(string source, string target);

		/// <summary>
		/// The three CreateFile variants drop hTemplateFile from the native signature and return
		/// SafeFileHandle, so disposing the result closes the file.
		/// </summary>
		SafeFileHandle CreateFileAsUser(string lpFileName, uint dwDesiredAccess,
			uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition,
			uint dwFlagsAndAttributes);

		SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess,
			uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition,
			uint dwFlagsAndAttributes);

		SafeFileHandle CreateFileWithEfsSupport(string lpFileName, uint dwDesiredAccess,
			uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition,
			uint dwFlagsAndAttributes);

		IFileStream CreateNonThrottledFileStream(string path);

		IFileStream CreateThrottledFileStream(string path);

		void CreateEmptyFile(string lpFileName,
								uint dwFlagsAndAttributes, long fileSize);

		void GetFileTime(string path, out FILETIME lpCreationTime,
			out FILETIME lpLastWriteTime);

		/// <summary>
		/// Unlike the native SetFileTime, this takes no last-access time; only the creation and
		/// last-write times are passed.
		/// </summary>
		void SetFileTime(string path, ref FILETIME lpCreationTime, ref FILETIME lpLastWriteTime);

		void DeletePath(string path);

		void PreserveFileTime(SafeFileHandle handle);

		/// <summary>
		/// Uses standard kernel32.dll to find info on a FileSystem MetaData
		/// </summary>
		/// <param name="path"> file path</param>
		/// <returns></returns>
		Win32Defs.FileSystemEntryInfo? GetFileInfo(string path);

		/// <summary>
		/// numberOfLinks is the count of names the file has, so a count above 1 means other hard
		/// links to the same data exist.
		/// </summary>
		void GetHardLinkInfo(string path, out long objectId, out int numberOfLinks, out FileAttributes FileAttributes,
			out FILETIME CreationTime, out FILETIME LastWriteTime);

		void MakeHardLink(string existing, string link);

		/// <summary>
		/// driveLetter is needed because the native enumeration of hard-link names yields
		/// volume-relative paths with no drive letter.
		/// </summary>
		IEnumerable<string> GetHardLinks(IntPtr handle, char driveLetter);

		void EncryptFile(string path);

		void DecryptFile(string path);

		/// <summary>
		/// EFS encrypts with the key of the account that makes the call, so the user the encryption
		/// runs as decides who can later read the file.
		/// </summary>
		void EncryptAsLoggedOnUser(string path);

		/// <summary>
		/// The two overloads differ only in passing security attributes for the new directory.
		/// </summary>
		void CreateDirectoryAndSetCompression(string path, IntPtr securityAttributes, bool compress);

		void CreateDirectoryAndSetCompression(string path, bool compress);

		bool IsDriveUnrecognized(string path);

		string GetVolumeDevice(string volume);
	}
}
