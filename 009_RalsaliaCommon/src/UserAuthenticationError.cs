using System;

namespace Ralsalia.Common
{
    /// <summary>
    /// The UserAuthenticationFailed result: the user's credentials were refused.
    /// </summary>
    [Serializable]
    public class UserAuthenticationError : ServerError
    {
        public UserAuthenticationError()
            : base(Code.UserAuthenticationFailed)
        {
        }

        public UserAuthenticationError(int win32Error)
            : this()
        {
            Win32Error = win32Error;
        }

        /// <summary>
        /// The Windows error the logon failed with (0 when not known).
        /// </summary>
        public int Win32Error { get; private set; }
    }
}
