/*
 * Turns a session token's access-token handle into a WindowsIdentity and switches the calling
 * thread to that identity on demand. Impersonate first undoes any active context, so only one
 * context is held at a time. Undo reverts and forgets the context, and Dispose releases both the
 * context and the identity.
 */
using System;
using System.Security.Principal;

namespace Ralsalia.Common.Win32Interop
{
    public class UserImpersonator : IUserImpersonator
    {
        private readonly WindowsIdentity identity;
        private WindowsImpersonationContext context;

        public UserImpersonator(ISessionToken sessionToken)
        {
            identity = CreateIdentity(sessionToken);
            context = null;
        }

        public static String GetUserName(ISessionToken sessionToken)
        {
            WindowsIdentity identity = UserImpersonator.CreateIdentity(sessionToken);
            return identity.Name;
        }

        private static WindowsIdentity CreateIdentity(ISessionToken sessionToken)
        {
            // DangerousGetHandle hands over the raw handle without adding a reference, so the
            // session token must not be disposed while this runs.
            return new WindowsIdentity(sessionToken.AccessTokenHandle.DangerousGetHandle());
        }

        #region Implementation of IUserImpersonator

        public void Impersonate()
        {
            // Reverting first keeps a previous context from being overwritten while it is still
            // active.
            Undo();
            context = identity.Impersonate();
        }

        public void Undo()
        {
            if (context != null)
            {
                context.Undo();
                context = null;
            }
        }

        #endregion Implementation of IUserImpersonator

        #region Implementation of IDisposable

        /// <summary>
        /// Disposing the context reverts an impersonation that is still active before the identity
        /// is released.
        /// </summary>
        public void Dispose()
        {
            if (context != null)
            {
                context.Dispose();
            }
            if (identity != null)
            {
                identity.Dispose();
            }
        }

        #endregion Implementation of IDisposable
    }
}
