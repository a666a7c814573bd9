/*
 * Wraps a Windows identity as its full name, its SID string and the underlying IIdentity.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Security
{
    public interface IWindowsIdentity
    {
        string FullName { get; }
        string SID { get; }
        IIdentity Identity { get; }
    }
}
