using System.Security.Principal;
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
        ServerError Authenticate(string user, string password, out SecurityIdentifier sid);

        string GetUserSid(string user);

        /// <summary>
        /// The name of the domain user the SID stands for; null when it stands for none.
        /// </summary>
        string ResolveSid(string sid);
    }
}
