using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Server
{
    /// <summary>
    /// The outcome of authenticating a device, and the container it was matched to or created as.
    /// </summary>
    public class Result
    {
        public Result(AuthenticationResult authenticationResult, Container device)
        {
            AuthenticationResult = authenticationResult;
            Device = device;
        }

        public AuthenticationResult AuthenticationResult { get; private set; }

        public Container Device { get; private set; }
    }
}
