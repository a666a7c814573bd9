using System;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// Active Directory could not answer a question about a user or SID.
    /// </summary>
    public class AdUserAuthenticatorError : Exception
    {
        public AdUserAuthenticatorError(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
