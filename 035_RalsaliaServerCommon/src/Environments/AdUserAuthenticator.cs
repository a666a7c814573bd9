using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Server.Server;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// Checks domain users' credentials with the domain the user name names ("DOMAIN\user" or
    /// "user@domain"; the server's own domain otherwise), and translates between domain user names
    /// and SIDs. A domain that cannot be reached makes authentication not available.
    /// </summary>
    public class AdUserAuthenticator : IAdUserAuthenticator
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AdUserAuthenticator));

        public ServerError Authenticate(string user, string password, out SecurityIdentifier sid)
        {
            sid = null;
            string domain = null;
            string name = user;
            int separator = user.IndexOf('\\');
            if (separator >= 0)
            {
                domain = user.Substring(0, separator);
                name = user.Substring(separator + 1);
            }
            try
            {
                using (var context = new PrincipalContext(ContextType.Domain, domain))
                {
                    if (!context.ValidateCredentials(name, password))
                    {
                        return new ServerError(ServerError.Code.UserAuthenticationFailed);
                    }
                    using (UserPrincipal principal = UserPrincipal.FindByIdentity(context, name))
                    {
                        if (principal == null)
                        {
                            return new ServerError(ServerError.Code.UserAuthenticationFailed);
                        }
                        sid = principal.Sid;
                    }
                }
                return ServerError.Success;
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }
                logger.Warn(string.Format("Could not authenticate {0} with its domain", user), e);
                return new ServerError(ServerError.Code.UserAuthenticationNotAvailable);
            }
        }

        public string GetUserSid(string user)
        {
            return new NTAccount(user).Translate(typeof(SecurityIdentifier)).Value;
        }

        public string ResolveSid(string sid)
        {
            try
            {
                return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }
                throw new AdUserAuthenticatorError(string.Format("Could not resolve the SID {0}", sid), e);
            }
        }
    }
}
