/*
 * Creates the real impersonator for a session token and wraps raw token handles in session tokens
 * that take ownership of them.
 */
using System;

namespace Ralsalia.Common.Win32Interop
{
    public class UserImpersonatorFactory : IUserImpersonatorFactory
    {
        public IUserImpersonator CreateImpersonator(ISessionToken token)
        {
            return new UserImpersonator(token);
        }

        public ISessionToken CreateSessionToken(IntPtr token)
        {
            return new SessionToken(token);
        }
    }
}
