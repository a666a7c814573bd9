/*
 * Declares how explorer sessions are created or reused per user.
 */
namespace Ralsalia.Management.Explorer.Sessions
{
	public interface ISessionManager
	{
		Session CreateSession(User user);

		Session FindOrCreateSession(User user);
	}
}
