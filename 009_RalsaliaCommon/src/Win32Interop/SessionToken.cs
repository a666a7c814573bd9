/*
 * Wraps a raw Windows access-token handle in an owning SafeFileHandle, together with a session's
 * admin flag, user name and last search string. Dispose closes that handle, so the token must not
 * be used afterwards. Equality and the hash code combine the handle wrapper, the admin flag and
 * the last search string; the user name plays no part in either.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace Ralsalia.Common.Win32Interop
{
    public class SessionToken : ISessionToken
    {
        public SafeFileHandle AccessTokenHandle { get; private set; }

        public Boolean AdminMode { get; set; }

        public String Username { get; set; }

        public String LastSearchString { get; set; }

        /// <summary>
        /// Each read builds a new token around a null handle, so two reads return distinct objects.
        /// </summary>
        public static SessionToken Zero
        {
            get { return new SessionToken(IntPtr.Zero); }
        }

        public SessionToken(IntPtr accessTokenHandle)
            : this(accessTokenHandle, false)
        {
        }

        public SessionToken(IntPtr accessTokenHandle, Boolean adminMode)
        {
            // Passing true for ownership means closing or finalizing the wrapper releases the
            // native token.
            AccessTokenHandle = new SafeFileHandle(accessTokenHandle, true);
            AdminMode = adminMode;
            LastSearchString = null;
        }

        /// <summary>
        /// Repeats the two-argument setup instead of chaining to it, so any change to construction
        /// must be made in both places.
        /// </summary>
        public SessionToken(IntPtr accessTokenHandle, Boolean adminMode, String username)
        {
            AccessTokenHandle = new SafeFileHandle(accessTokenHandle, true);
            AdminMode = adminMode;
            LastSearchString = null;
            Username = username;
        }

        #region IDisposable Members

        public void Dispose()
        {
            AccessTokenHandle.Close();
        }

        #endregion IDisposable Members

        #region Object Equality

        public bool Equals(SessionToken other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // The username is left out, so tokens that differ only in user name compare equal.
            return Equals(other.AccessTokenHandle, AccessTokenHandle) && other.AdminMode.Equals(AdminMode) &&
                   Equals(other.LastSearchString, LastSearchString);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // An exact type match is required, so a subclass instance never equals a SessionToken.
            if (obj.GetType() != typeof(SessionToken))
            {
                return false;
            }
            return Equals((SessionToken)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each field is folded in with a multiply by 397 and an XOR, unchecked so that
                // overflow wraps instead of throwing; a null field contributes 0.
                int result = (AccessTokenHandle != null ? AccessTokenHandle.GetHashCode() : 0);
                result = (result * 397) ^ AdminMode.GetHashCode();
                result = (result * 397) ^ (LastSearchString != null ? LastSearchString.GetHashCode() : 0);
                return result;
            }
        }

        #endregion Object Equality
    }
}
