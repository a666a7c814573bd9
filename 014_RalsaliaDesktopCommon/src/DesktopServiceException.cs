/*
 * Exception that carries a major and a minor event code alongside the usual message and inner
 * exception, exposed through read-only properties.
 */
using System;

namespace Ralsalia.Desktop.Common
{
    public class DesktopServiceException : Exception
    {
        private readonly EventCodes.MajorCode major;
        private readonly EventCodes.MinorCode minor;

        public DesktopServiceException(EventCodes.MajorCode major, EventCodes.MinorCode minor, string message, Exception inner)
            : base(message, inner)
        {
            this.major = major;
            this.minor = minor;
        }

        /// <summary>
        /// Without a message, the base Exception supplies its default text, and there is no inner
        /// exception.
        /// </summary>
        public DesktopServiceException(EventCodes.MajorCode major, EventCodes.MinorCode minor)
        {
            this.major = major;
            this.minor = minor;
        }

        public EventCodes.MajorCode Major
        {
            get { return major; }
        }

        public EventCodes.MinorCode Minor
        {
            get { return minor; }
        }

        public override string ToString()
        {
            // Replaces the default ToString, so the text shows the codes and message but not the
            // inner exception or stack trace.
            return string.Format("DesktopServiceException Major {0}, Minor {1} Message {2}", major, minor, Message);
        }
    }
}
