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
    }
}
