/*
 * Exposes read-write user state: a session token, user name, domain, a separate Name, and two
 * BuiltInRoles values, UserRoles and UserCurrentRole.
 */
using Ralsalia.Management.Common;
using Ralsalia.Common.Win32Interop;

namespace Web.Common
{
  public interface IUserData
  {
	SessionToken UserToken { get; set; }
	BuiltInRoles UserRoles { get; set; }
	string UserName { get; set; }
	string UserDomain { get; set; }
	BuiltInRoles UserCurrentRole { get; set; }
	string Name { get; set; }
  }
}
