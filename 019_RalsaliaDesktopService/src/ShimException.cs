/*
 * Exception types for shim failures that carry major and minor event codes through
 * DesktopServiceException; ShimActionRequiredException adds whether a reboot is needed and of
 * which kind, and which constructor the thrower picks decides both.
 */
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public class ShimException : DesktopServiceException
    {
        public ShimException(EventCodes.MajorCode majorCode, EventCodes.MinorCode minorCode, string message, System.Exception innerException) : base(majorCode, minorCode, message, innerException)
        {
        }
    }

    public class ShimActionRequiredException : ShimException
    {
        /// <summary>
        /// True only when built with a RebootRequestType, so read rebootType only when this is set.
        /// </summary>
        public bool rebootRequired;

        public RebootRequestType rebootType;

        public ShimActionRequiredException(
            EventCodes.MajorCode majorCode, 
            EventCodes.MinorCode minorCode) : base(majorCode, minorCode, "", null)
        {
            rebootRequired = false;
        }

        public ShimActionRequiredException(
            EventCodes.MajorCode majorCode, 
            EventCodes.MinorCode minorCode, 
            RebootRequestType rebootType) : base(majorCode, minorCode, "", null)
        {
            rebootRequired = true;
            this.rebootType = rebootType;
        }
    }
}
