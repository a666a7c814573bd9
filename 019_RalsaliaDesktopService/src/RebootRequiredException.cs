using System;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// This exception is meant to signal that a reboot is required
    /// </summary>
    public class RebootRequiredException: Exception
    {
        public RebootRequiredException(RebootRequestType rebootRequestType, string message): base(message)
        {
            RebootType = rebootRequestType;
        }

        /// <summary>
        /// The reason for the mandated reboot
        /// </summary>
        public RebootRequestType RebootType { get; set; }

        /// <summary>
        /// The reboot type is included so logs can tell which reboot was requested.
        /// </summary>
        public override string ToString()
        {
            return string.Format("RebootRequiredException type: {0} message: {1}", RebootType, Message);
        }
    }
}
