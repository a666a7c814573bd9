/*
 * Wraps a native security library that ships as separate 32-bit and 64-bit builds, choosing the
 * build once per process from the pointer size. The public static methods turn managed inputs,
 * such as paths and SecurityIdentifier values, into byte arrays and strings. They call the nested
 * DllImports dispatcher, which forwards each call to the matching extern declaration. Every native
 * call except the two free functions returns a uint code where 0 means success. A nonzero code
 * becomes a SecurityWrapperException carrying the native last-error value and the path where there
 * is one; HasLeastSecurity instead logs and returns false. Methods that receive a native buffer
 * copy it into a managed byte array and then pass the pointer to FreeFileSecurityBuffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Ralsalia.Common.Logger;
using SID = System.Security.Principal.SecurityIdentifier;

namespace Ralsalia.Desktop.Common
{
  public class SecurityWrapper
  {
    /// <summary>
    /// Each method here branches on is64 and forwards its arguments unchanged to DllImports_x86 or
    /// DllImports_x64, so callers never have to know the process bitness. Adding a native entry
    /// point means adding an extern to both import classes and a dispatch method here.
    /// </summary>
    static class DllImports
    {
      /// <summary>
      /// The value is set once in the static constructor. IntPtr.Size is 8 only in a 64-bit
      /// process, so a 32-bit process on 64-bit Windows still loads the x86 build.
      /// </summary>
      static bool is64;
      static DllImports()
      {
        is64 = IntPtr.Size == 8;
      }

      /// <summary>
      /// The native side allocates the buffer and reports its size. The caller owns that buffer and
      /// must release it with FreeFileSecurityBuffer from the same build.
      /// </summary>
      public static uint GetGeneralizedFileSecurityBuffer(string path, byte[] localMachineSid, out IntPtr buffer, out uint bufferSize, out uint lastError)
      {
        if (!is64)
        {
          return DllImports_x86.GetGeneralizedFileSecurityBuffer(path, localMachineSid, out buffer, out bufferSize, out lastError);
        }

        return DllImports_x64.GetGeneralizedFileSecurityBuffer(path, localMachineSid, out buffer, out bufferSize, out lastError);
      }

      public static uint GetInheritAllSecurity(out IntPtr buffer, out uint bufferSize, out uint lastError)
      {
        if (!is64)
          return DllImports_x86.GetInheritAllSecurity(out buffer, out bufferSize, out lastError);
        return DllImports_x64.GetInheritAllSecurity(out buffer, out bufferSize, out lastError);
      }

      public static uint SpecializeAndSetFileSecurityBuffer(string path, byte[] machineSid, byte[] buffer, uint bufferLength, out uint lastError)
      {
        if (!is64)
          return DllImports_x86.SpecializeAndSetFileSecurityBuffer(path, machineSid, buffer, bufferLength, out lastError);
        return DllImports_x64.SpecializeAndSetFileSecurityBuffer(path, machineSid, buffer, bufferLength, out lastError);
      }

      public static uint GetSecurityBufferByHandle(IntPtr handle, uint handleType, out IntPtr buffer, out uint bufferSize, out uint lastError)
      {
        if (!is64)
          return DllImports_x86.GetSecurityBufferByHandle(handle, handleType, out buffer, out bufferSize, out lastError);
        return DllImports_x64.GetSecurityBufferByHandle(handle, handleType, out buffer, out bufferSize, out lastError);
      }

      public static uint SetSecurityBufferByHandleIfNeeded(IntPtr handle, uint handleType, byte[] buffer, out uint lastError)
      {
        if (!is64)
          return DllImports_x86.SetSecurityBufferByHandleIfNeeded(handle, handleType, buffer, out lastError);
        return DllImports_x64.SetSecurityBufferByHandleIfNeeded(handle, handleType, buffer, out lastError);
      }

      public static uint SetFileAcl(string path, IntPtr buffer, out uint lastError)
      {
        if (!is64)
          return DllImports_x86.SetFileAcl(path, buffer, out lastError);
        return DllImports_x64.SetFileAcl(path, buffer, out lastError);
      }

      /// <summary>
      /// The branch order is reversed compared with the other methods, but the result is the same:
      /// the free goes to the build that allocated the memory, because is64 never changes after
      /// startup.
      /// </summary>
      public static void FreeDacl(IntPtr dacl)
      {
        if (is64)
          DllImports_x64.FreeDacl(dacl);
        else
          DllImports_x86.FreeDacl(dacl);
      }

      public static void FreeFileSecurityBuffer(IntPtr buffer)
      {
        if (is64)
          DllImports_x64.FreeFileSecurityBuffer(buffer);
        else
          DllImports_x86.FreeFileSecurityBuffer(buffer);
      }

      public static uint GetLeastSecurity(out IntPtr attributes, out IntPtr descriptor)
      {
        if (!is64)
          return DllImports_x86.GetLeastSecurity(out attributes, out descriptor);
        return DllImports_x64.GetLeastSecurity(out attributes, out descriptor);
      }

      public static uint GetLeastNoPropogateSecurity(out IntPtr attributes, out IntPtr descriptor)
      {
        if (!is64)
          return DllImports_x86.GetLeastNoPropogateSecurity(out attributes, out descriptor);
        return DllImports_x64.GetLeastNoPropogateSecurity(out attributes, out descriptor);
      }

      public static uint GetLeastDacl(out IntPtr dacl)
      {
        if (!is64)
          return DllImports_x86.GetLeastDacl(out dacl);
        return DllImports_x64.GetLeastDacl(out dacl);
      }

      public static uint GetLeastSid(out IntPtr sid)
      {
        if (!is64)
          return DllImports_x86.GetLeastSid(out sid);
        return DllImports_x64.GetLeastSid(out sid);
      }

      public static uint GetAdminSystemDacl(out IntPtr dacl)
      {
        if (!is64)
          return DllImports_x86.GetAdminSystemDacl(out dacl);
        return DllImports_x64.GetAdminSystemDacl(out dacl);
      }

      public static uint ResetRegistrySecurity(string path, IntPtr owner, IntPtr dacl)
      {
        if (!is64)
          return DllImports_x86.ResetRegistrySecurity(path, owner, dacl);
        return DllImports_x64.ResetRegistrySecurity(path, owner, dacl);
      }

      public static uint CopyRegistryAcl(IntPtr source, IntPtr target, out uint lastError)
      {
        if (!is64)
          return DllImports_x86.CopyRegistryAcl(source, target, out lastError);
        return DllImports_x64.CopyRegistryAcl(source, target, out lastError);
      }

      public static uint VerifyLeastSecurity(string path, out uint lastError)
      {
        if (!is64)
          return DllImports_x86.VerifyLeastSecurity(path, out lastError);
        return DllImports_x64.VerifyLeastSecurity(path, out lastError);
      }
    }

    /// <summary>
    /// The library path is relative to a subfolder named for the architecture, so both DLL builds
    /// must be deployed side by side under x64 and x86. CharSet.Unicode marshals every string
    /// parameter as UTF-16 for the native functions.
    /// </summary>
    class DllImports_x64
    {
      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetGeneralizedFileSecurityBuffer(string path, [In] byte[] localMachineSid, out IntPtr buffer, out uint bufferSize, out uint lastError);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetInheritAllSecurity(out IntPtr buffer, out uint bufferSize, out uint lastError);

      /// <summary>
      /// The [In] attribute on the byte arrays means the marshaller copies them into native code
      /// only, so changes the native side makes to them do not come back to the managed arrays.
      /// </summary>
      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint SpecializeAndSetFileSecurityBuffer(string path, [In] byte[] machineSid, [In] byte[] buffer, uint bufferLength, out uint lastError);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetSecurityBufferByHandle(IntPtr handle, uint handleType, out IntPtr buffer, out uint bufferSize, out uint lastError);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint SetSecurityBufferByHandleIfNeeded(IntPtr handle, uint handleType, [In] byte[] buffer, out uint lastError);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint SetFileAcl(string path, IntPtr buffer, out uint lastError);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern void FreeDacl(IntPtr dacl);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern void FreeFileSecurityBuffer(IntPtr buffer);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetLeastSecurity(out IntPtr attributes, out IntPtr descriptor);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetLeastNoPropogateSecurity(out IntPtr attributes, out IntPtr descriptor);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetLeastDacl(out IntPtr dacl);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetLeastSid(out IntPtr sid);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetAdminSystemDacl(out IntPtr dacl);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint ResetRegistrySecurity(string path, IntPtr owner, IntPtr dacl);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint CopyRegistryAcl(IntPtr source, IntPtr target, out uint lastError);

      [DllImport(@"x64\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint VerifyLeastSecurity(string filePath, out uint lastError);
    }

    /// <summary>
    /// Mirrors DllImports_x64 entry for entry, differing only in the x86 library path; the two
    /// lists must stay in sync because DllImports calls the same names on both.
    /// </summary>
    class DllImports_x86
    {
      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetGeneralizedFileSecurityBuffer(string path, [In] byte[] localMachineSid, out IntPtr buffer, out uint bufferSize, out uint lastError);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetInheritAllSecurity(out IntPtr buffer, out uint bufferSize, out uint lastError);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint SpecializeAndSetFileSecurityBuffer(string path, [In] byte[] machineSid, [In] byte[] buffer, uint bufferLength, out uint lastError);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetSecurityBufferByHandle(IntPtr handle, uint handleType, out IntPtr buffer, out uint bufferSize, out uint lastError);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint SetSecurityBufferByHandleIfNeeded(IntPtr handle, uint handleType, [In] byte[] buffer, out uint lastError);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint SetFileAcl(string path, IntPtr buffer, out uint lastError);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern void FreeDacl(IntPtr dacl);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern void FreeFileSecurityBuffer(IntPtr buffer);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetLeastSecurity(out IntPtr attributes, out IntPtr descriptor);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetLeastNoPropogateSecurity(out IntPtr attributes, out IntPtr descriptor);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetLeastDacl(out IntPtr dacl);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetLeastSid(out IntPtr sid);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint GetAdminSystemDacl(out IntPtr dacl);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint ResetRegistrySecurity(string path, IntPtr owner, IntPtr dacl);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint CopyRegistryAcl(IntPtr source, IntPtr target, out uint lastError);

      [DllImport(@"x86\Ralsalia.Desktop.Security.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern uint VerifyLeastSecurity(string filePath, out uint lastError);
    }

    /// <summary>
    /// Returns a managed copy of the buffer the native side builds for the path. A null
    /// localMachineSid is passed to native code as a null array.
    /// </summary>
    public static byte[] GetGeneralizedSecurityBuffer(string path, SID localMachineSid)
    {
      IntPtr intPtr = IntPtr.Zero;
      uint bufferSize = 0;
      
      uint lastError;
      byte[] sidBytes = GetSidBytes(localMachineSid);

      // On success, intPtr points to bufferSize bytes of native memory that this method now owns.
      uint errorCode = DllImports.GetGeneralizedFileSecurityBuffer(path, sidBytes, out intPtr, out bufferSize, out lastError);
      // On failure the method throws before copying, so nothing is freed here; the buffer is only
      // copied and released on the success path.
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, lastError, path);
      }

      byte[] securityBuffer = new byte[bufferSize];
      // The native memory is copied before it is freed because the returned array must outlive the
      // native allocation; freeing first would read released memory.
      Marshal.Copy(intPtr, securityBuffer, 0, (int)bufferSize);
      DllImports.FreeFileSecurityBuffer(intPtr);

      return securityBuffer;
    }

    /// <summary>
    /// Works like GetGeneralizedSecurityBuffer but starts from an open handle whose kind is given
    /// by handleType, a code passed through to the native side unchanged. Errors carry no path
    /// because there is none.
    /// </summary>
    public static byte[] GetSecurityBuffer(IntPtr handle, uint handleType)
    {
      IntPtr intPtr = IntPtr.Zero;
      uint bufferSize = 0;
      uint lastError;
      uint errorCode = DllImports.GetSecurityBufferByHandle(handle, handleType, out intPtr, out bufferSize, out lastError);
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, lastError);
      }

      byte[] securityBuffer = new byte[bufferSize];
      Marshal.Copy(intPtr, securityBuffer, 0, (int)bufferSize);
      DllImports.FreeFileSecurityBuffer(intPtr);

      return securityBuffer;
    }

    /// <summary>
    /// Sends a buffer, usually one produced by GetGeneralizedSecurityBuffer, together with the
    /// target machine's SID to the native side, which applies it to path. A null buffer throws
    /// NullReferenceException at buffer.Length before any native call is made.
    /// </summary>
    public static void SpecializeAndSetSecurityBuffer(string path, byte[] buffer, SID machineSid)
    {
      // A bare drive such as "D:" is turned into "D:\" so the native call targets the volume root.
      path = NormalizeLegacyDosVolumeIfNeeded(path);

      byte[] sidBytes = GetSidBytes(machineSid);

      uint lastError;
      uint errorCode = DllImports.SpecializeAndSetFileSecurityBuffer(path, sidBytes, buffer, (uint)buffer.Length, out lastError);
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, lastError, path);
      }
    }

    /// <summary>
    /// Serialises a SID into its binary form, sized by BinaryLength. A null SID yields a null array
    /// rather than an exception, so the native functions receive a null pointer in that case.
    /// </summary>
    static byte[] GetSidBytes(SID machineSid)
    {
      byte[] sidBytes = null;
      
      if (machineSid != null)
      {
        sidBytes = new byte[machineSid.BinaryLength];
        machineSid.GetBinaryForm(sidBytes, 0);
      }
      
      return sidBytes;
    }

    /// <summary>
    /// Appends a backslash only when the path ends with a colon: "C:" becomes "C:\", while
    /// "C:\data" and "C:\" are returned unchanged. A null path throws NullReferenceException from
    /// EndsWith.
    /// </summary>
    static string NormalizeLegacyDosVolumeIfNeeded(string path)
    {
      if (path.EndsWith(":"))
      {
        path += "\\";
      }

      return path;
    }

    /// <summary>
    /// Passes the buffer for the handle to the native side. Any nonzero code is thrown, with no
    /// path in the exception.
    /// </summary>
    public static void SetSecurityBufferIfNeeded(IntPtr handle, uint handleType, byte[] buffer)
    {
      uint lastError;
      uint errorCode = DllImports.SetSecurityBufferByHandleIfNeeded(handle, handleType, buffer, out lastError);
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, lastError);
      }
    }

    /// <summary>
    /// The buffer here is a raw native pointer, not a managed array, so the caller keeps ownership
    /// of it throughout the call.
    /// </summary>
    public static void SetFileAcl(string path, IntPtr buffer)
    {
      uint lastError;
      uint errorCode = DllImports.SetFileAcl(path, buffer, out lastError);
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, lastError, path);
      }
    }

    /// <summary>
    /// Releases a DACL through the same native build that produced it.
    /// </summary>
    public static void FreeDacl(IntPtr dacl)
    {
      DllImports.FreeDacl(dacl);
    }

    /// <summary>
    /// The native call returns both an attributes pointer and a descriptor pointer; only the
    /// attributes are returned, and nothing here frees either one.
    /// </summary>
    public static IntPtr GetLeastSecurityAttributes()
    {
      IntPtr attributes;
      IntPtr descriptor;
      uint errorCode = DllImports.GetLeastSecurity(out attributes, out descriptor);
      if (errorCode != 0)
      {
        // These native functions report no separate last-error value, so 0 is passed in its place.
        throw new SecurityWrapperException(errorCode, 0);
      }

      return attributes;
    }


    /// <summary>
    /// Same pattern as GetLeastSecurityAttributes, but calls the no-propagate native variant.
    /// </summary>
    public static IntPtr GetLeastNoPropogateSecurityAttributes()
    {
      IntPtr attributes;
      IntPtr descriptor;
      uint errorCode = DllImports.GetLeastNoPropogateSecurity(out attributes, out descriptor);
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, 0);
      }

      return attributes;
    }

    /// <summary>
    /// Makes its own GetLeastSecurity call and keeps the descriptor instead of the attributes, so
    /// calling both getters performs two separate native calls.
    /// </summary>
    public static IntPtr GetLeastSecurityDescriptor()
    {
      IntPtr attributes;
      IntPtr descriptor;
      uint errorCode = DllImports.GetLeastSecurity(out attributes, out descriptor);
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, 0);
      }

      return descriptor;
    }

    /// <summary>
    /// Returns the native DACL pointer as given; FreeDacl is the matching release call.
    /// </summary>
    public static IntPtr GetLeastDacl()
    {
      IntPtr dacl;
      uint errorCode = DllImports.GetLeastDacl(out dacl);
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, 0);
      }

      return dacl;
    }

    public static IntPtr GetLeastSid()
    {
      IntPtr sid;
      uint errorCode = DllImports.GetLeastSid(out sid);
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, 0);
      }

      return sid;
    }

    /// <summary>
    /// Same error handling as GetLeastDacl; a nonzero code throws with last error 0.
    /// </summary>
    public static IntPtr GetAdminSystemDacl()
    {
      IntPtr dacl;
      uint errorCode = DllImports.GetAdminSystemDacl(out dacl);
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, 0);
      }

      return dacl;
    }

    /// <summary>
    /// The owner and dacl pointers are passed straight through, and failures carry the registry
    /// path but no last-error value.
    /// </summary>
    public static void ResetRegistrySecurity(string path, IntPtr owner, IntPtr dacl)
    {
      uint errorCode = DllImports.ResetRegistrySecurity(path, owner, dacl);
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, 0, path);
      }
    }

    /// <summary>
    /// Builds a buffer without a path or handle, then copies and frees the native memory in the
    /// same way as the other buffer getters.
    /// </summary>
    public static byte[] GetInheritAllSecurity()
    {
      IntPtr intPtr = IntPtr.Zero;
      uint bufferSize = 0;
      uint lastError;
      uint errorCode = DllImports.GetInheritAllSecurity(out intPtr, out bufferSize, out lastError);
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, lastError);
      }

      byte[] securityBuffer = new byte[bufferSize];
      Marshal.Copy(intPtr, securityBuffer, 0, (int)bufferSize);
      DllImports.FreeFileSecurityBuffer(intPtr);

      return securityBuffer;
    }

    /// <summary>
    /// Both arguments are native pointers passed through unchanged; on a nonzero code the
    /// last-error value is included in the exception.
    /// </summary>
    public static void CopyRegistryAcl(IntPtr source, IntPtr target)
    {
      uint lastError;
      uint errorCode = DllImports.CopyRegistryAcl(source, target, out lastError);
      if (errorCode != 0)
      {
        throw new SecurityWrapperException(errorCode, lastError);
      }
    }

    /// <summary>
    /// Used only by HasLeastSecurity, the one method that logs instead of throwing.
    /// </summary>
    private static readonly ILogger logger = LogFactory.GetLogger(typeof (SecurityWrapper));

    /// <summary>
    /// Never throws on a native failure: every nonzero code ends in false, so callers cannot tell
    /// "not set" apart from "could not check" except through the log.
    /// </summary>
    public static bool HasLeastSecurity(string path)
    {
      uint lastError;
      uint errorCode = DllImports.VerifyLeastSecurity(path, out lastError);
      // Code 1301 is the expected negative answer, so it is logged at debug level only.
      if (errorCode == 1301)
      {
        logger.DebugFormat("Path {0} doesn't seem to have least security SIDs", path);
        return false;
      }

      // Any other nonzero code is logged as a warning with both the code and the last-error value
      // before returning false.
      if (errorCode != 0)
      {
        logger.WarnFormat("Failed to verify least security for {0}, errorCode = {1} lastError = {2}", path, errorCode, lastError);
        return false;
      }

      return true;
    }
  }
}
