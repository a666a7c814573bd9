using Ralsalia.Common;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// Checks domain users' credentials against Active Directory.
    /// </summary>
    public interface IAdUserAuthenticator
    {
        /// <summary>
        /// Success gives the user's SID; a failure is told by the returned error.
        /// </summary>
        ServerError Authenticate(string user, string password, out string sid);

        string GetUserSid(string user);
    }
}
