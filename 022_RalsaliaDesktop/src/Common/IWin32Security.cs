/*
 * Declares security-descriptor operations on files, handles and registry keys. Descriptors travel
 * either as byte arrays, which callers can hold and reapply later, or as IntPtr pointers to native
 * memory. GetGeneralizedFileSecurity yields a buffer that SpecializeAndSetFileSecurity applies to
 * a path for a given SecurityIdentifier, and FreeDacl releases a DACL pointer.
 */
using System;
using System.Security.Principal;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Common
{
	public interface IWin32Security
	{
		IntPtr SingleLeastNoPropogateSecurityAttributes { get; }

		byte[] GetGeneralizedFileSecurity(string path);

		void SpecializeAndSetFileSecurity(string path, byte[] buffer, SecurityIdentifier machineSid);

		void CopyAndSpecializeFileSecurity(string source, string dest, SecurityIdentifier futureSid);

		byte[] GetHandleSecurity(IntPtr handle, uint handleType);

		void SetHandleSecurityIfNeeded(IntPtr handle, uint handleType, byte[] buffer);

		void SetFileAcl(string path, IntPtr buffer);

		IntPtr GetLeastSecurityAttributes();

		IntPtr GetLeastNoPropogateSecurityAttributes();

		IntPtr GetLeastSecurityDescriptor();

		IntPtr GetLeastDacl();

		IntPtr GetAdminSystemDacl();

		void SetAdminSystemDacl(string path);

		void FreeDacl(IntPtr dacl);

		IntPtr GetLeastSid();

		void ResetRegistrySecurity(string path, IntPtr owner, IntPtr dacl);

		byte[] GetInheritAllSecurity();

		void CopyRegistryAcl(IntPtr source, IntPtr target);

		bool HasLeastSecurity(string path);
	}
}
