/*
 * Wraps the token-privilege and COM-security calls as void methods instead of IWin32Api's bool and
 * int results. Enabling a privilege takes GetCurrentProcess, OpenProcessToken,
 * LookupPrivilegeValue and AdjustTokenPrivileges in that order, then CloseHandle on the token.
 */
using System;
namespace Ralsalia.Desktop.Common
{
	public interface IWin32PrivilegeWrapper
	{
		IntPtr GetCurrentProcess();
		void OpenProcessToken(IntPtr ProcessHandle, UInt32 DesiredAccess, out IntPtr TokenHandle);
		void LookupPrivilegeValue(string lpSystemName, string lpName, out Win32Defs.LUID lpLuid);

		void AdjustTokenPrivileges(
			IntPtr TokenHandle,
			bool DisableAllPrivileges,
			ref Win32Defs.TOKEN_PRIVILEGES NewState,
			UInt32 BufferLength,
			IntPtr PreviousState,
			IntPtr ReturnLength);
		void CloseHandle(IntPtr handle);

		void CoInitializeSecurity(
			IntPtr pSecDesc,
			int cAuthSvc,
			IntPtr asAuthSvc,
			IntPtr pReserved1,
			Win32Defs.RpcAuthnLevel dwAuthnLevel,
			Win32Defs.RpcImpLevel dwImpLevel,
			IntPtr pAuthList,
			Win32Defs.EoAuthnCap dwCapabilities,
			IntPtr pReserved3);
	}
}
