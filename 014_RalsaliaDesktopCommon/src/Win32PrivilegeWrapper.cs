/*
 * Wraps the native token, privilege and COM security calls declared in Win32Defs behind an
 * instance interface, keeping no state of its own. A false return from OpenProcessToken,
 * LookupPrivilegeValueW or AdjustTokenPrivileges becomes a Win32Exception. The results feed one
 * another: GetCurrentProcess gives the handle OpenProcessToken opens, and the token handle it
 * returns is what AdjustTokenPrivileges takes and CloseHandle releases.
 */
using System;
using System.ComponentModel;

namespace Ralsalia.Desktop.Common
{
  public class Win32PrivilegeWrapper : IWin32PrivilegeWrapper
  {
    public void OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, out IntPtr TokenHandle)
    {
      bool result = Win32Defs.OpenProcessToken(ProcessHandle, DesiredAccess, out TokenHandle);
      if (!result)
      {
        // The parameterless Win32Exception reads the thread's last Win32 error, so it has to be
        // built right after the failed call, before another native call can overwrite that error.
        throw new Win32Exception();
      }
    }

    public IntPtr GetCurrentProcess()
    {
      return Win32Defs.GetCurrentProcess();
    }

    public void LookupPrivilegeValue(string lpSystemName, string lpName, out Win32Defs.LUID lpLuid)
    {
      bool result = Win32Defs.LookupPrivilegeValueW(lpSystemName, lpName, out lpLuid);
      if (!result)
      {
        throw new Win32Exception();
      }
    }

    public void AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges, ref Win32Defs.TOKEN_PRIVILEGES NewState, uint BufferLength, IntPtr PreviousState, IntPtr ReturnLength)
    {
      bool result = Win32Defs.AdjustTokenPrivileges(TokenHandle, DisableAllPrivileges, ref NewState, BufferLength, PreviousState, ReturnLength);

      if (!result)
      {
        throw new Win32Exception();
      }
    }

    public void CloseHandle(IntPtr handle)
    {
      Win32Defs.CloseHandle(handle);
    }

    /// <summary>
    /// The return value of CoInitializeSecurity is not examined, so nothing is thrown from here.
    /// </summary>
    public void CoInitializeSecurity(IntPtr pSecDesc, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1, Win32Defs.RpcAuthnLevel dwAuthnLevel, Win32Defs.RpcImpLevel dwImpLevel, IntPtr pAuthList, Win32Defs.EoAuthnCap dwCapabilities, IntPtr pReserved3)
    {
      Win32Defs.CoInitializeSecurity(pSecDesc, cAuthSvc, asAuthSvc, pReserved1, dwAuthnLevel, dwImpLevel, pAuthList, dwCapabilities, pReserved3);
    }
  }
}
