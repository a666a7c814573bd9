/*
 * Forwards file, handle and registry security operations to SecurityWrapper and adds two things:
 * file paths are rewritten by PathPrepender before use, and SIDs are generalized or specialized
 * only when the generalizeLocalSids configuration flag is set. GetGeneralizedFileSecurity produces
 * a buffer that SpecializeAndSetFileSecurity writes back, and CopyAndSpecializeFileSecurity chains
 * the two from one path to another. The local machine SID is fetched once and cached for the life
 * of the instance.
 */
using System;
using System.Security.Principal;
using Ralsalia.Common;
using Ralsalia.Desktop.SDLL;

namespace Ralsalia.Desktop.Common {
  public class Win32Security : IWin32Security {
    /// <summary>
    /// Filled on first use while generalization is on, and kept afterwards.
    /// </summary>
    private SecurityIdentifier localMachineSid;

    public Win32Security() {
      // The no-propagate attributes pointer is built once here and exposed through the property;
      // the class does not free it.
      SingleLeastNoPropogateSecurityAttributes = GetLeastNoPropogateSecurityAttributes();
    }

    public IntPtr SingleLeastNoPropogateSecurityAttributes { get; private set; }

    public byte[] GetGeneralizedFileSecurity(String path) {
      SecurityIdentifier futureSid = null;
      // When the flag is off, futureSid stays null and a null SID goes to SecurityWrapper.
      if (ShouldGeneralizeSids()) {
        // NOTE: it's safe to assume that the local machine sid is not changinf between two calls to GetGeneralizedFileSecurity
        //  any code that uses this code is makig sure that the watchers are doen watching before the sids are changing. 
        if (localMachineSid == null) {
          localMachineSid = MachineSid.Get();
        }
        futureSid = localMachineSid;
      }

      return SecurityWrapper.GetGeneralizedSecurityBuffer(PrependFileName(path), futureSid);
    }

    public void SpecializeAndSetFileSecurity(String path, byte[] aclBuffer, SecurityIdentifier machineSid) {
      var futureSid = machineSid;
      // With the flag off, the caller's machineSid is dropped, matching the null SID used when
      // reading.
      if (!ShouldGeneralizeSids())
      {
        futureSid = null;
      }

      SecurityWrapper.SpecializeAndSetSecurityBuffer(PrependFileName(path), aclBuffer, futureSid);
    }

    public void CopyAndSpecializeFileSecurity(string source, string dest, SecurityIdentifier futureSid) {
      // The flag is read twice, once for each step, so both steps see it only if the configuration
      // does not change between them.
      SpecializeAndSetFileSecurity(dest, GetGeneralizedFileSecurity(source), futureSid);
    }

    public byte[] GetHandleSecurity(IntPtr handle, uint handleType) {
      return SecurityWrapper.GetSecurityBuffer(handle, handleType);
    }

    public void SetHandleSecurityIfNeeded(IntPtr handle, uint handleType, byte[] aclBuffer) {
      SecurityWrapper.SetSecurityBufferIfNeeded(handle, handleType, aclBuffer);
    }

    public void SetFileAcl(String path, IntPtr buffer) {
      SecurityWrapper.SetFileAcl(PrependFileName(path), buffer);
    }

    public IntPtr GetLeastSecurityAttributes() {
      return SecurityWrapper.GetLeastSecurityAttributes();
    }

    public IntPtr GetLeastNoPropogateSecurityAttributes() {
      return SecurityWrapper.GetLeastNoPropogateSecurityAttributes();
    }

    public IntPtr GetLeastSecurityDescriptor() {
      return SecurityWrapper.GetLeastSecurityDescriptor();
    }

    public IntPtr GetLeastDacl() {
      return SecurityWrapper.GetLeastDacl();
    }

    public IntPtr GetLeastSid() {
      return SecurityWrapper.GetLeastSid();
    }

    public IntPtr GetAdminSystemDacl() {
      return SecurityWrapper.GetAdminSystemDacl();
    }

    public void SetAdminSystemDacl(String path) {
      // The DACL is freed right after it is applied, so SetFileAcl must not keep the pointer.
      var sacl = GetAdminSystemDacl();
      SetFileAcl(path, sacl);
      FreeDacl(sacl);
    }

    public void FreeDacl(IntPtr dacl) {
      SecurityWrapper.FreeDacl(dacl);
    }

    public void ResetRegistrySecurity(String path, IntPtr owner, IntPtr dacl) {
      SecurityWrapper.ResetRegistrySecurity(path, owner, dacl);
    }

    string PrependFileName(string path) {
      return PathPrepender.PrependAbsoluteFilePath(path);
    }

    public byte[] GetInheritAllSecurity() {
      return SecurityWrapper.GetInheritAllSecurity();
    }

    public void CopyRegistryAcl(IntPtr source, IntPtr target) {
      SecurityWrapper.CopyRegistryAcl(source, target);
    }

    public bool HasLeastSecurity(String path) {
      return SecurityWrapper.HasLeastSecurity(PrependFileName(path));
    }

    /// <summary>
    /// Read from configuration on every call and not cached.
    /// </summary>
    private static bool ShouldGeneralizeSids() {
      return T.Self.GetConfiguration().GetConfigBool("generalizeLocalSids");
    }
  }
}
