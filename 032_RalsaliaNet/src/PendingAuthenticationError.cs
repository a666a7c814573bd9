using System;

namespace Ralsalia.Common
{
    /// <summary>
    /// The PendingUserAuthentication result, with the message to show the user.
    /// </summary>
    [Serializable]
    public class PendingAuthenticationError : ServerError
    {
        public PendingAuthenticationError(string userMessage)
            : base(Code.PendingUserAuthentication)
        {
            UserMessage = userMessage;
        }

        public string UserMessage { get; private set; }
    }
}
