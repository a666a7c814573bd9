/*
 * Supplies the caller's remote IP address, user name and session ID as strings.
 */
namespace Web.Management.MirageApi.Core
{
    public interface IUserEnvironment
    {
        string GetRemoteIpAddress();

        string GetUserName();

        string GetSessionId();
    }
}
