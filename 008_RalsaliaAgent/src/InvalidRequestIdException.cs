using System;

namespace Ralsalia.Agent
{
    /// <summary>
    /// Thrown when the server sends a message for a request id the agent neither has pending nor
    /// closed recently.
    /// </summary>
    public class InvalidRequestIdException : Exception
    {
        public InvalidRequestIdException(long requestId)
            : base(string.Format("Invalid request id {0}", requestId))
        {
            RequestId = requestId;
        }

        public long RequestId { get; private set; }
    }
}
