using Ralsalia.Common;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Carries only a message plus the fixed FAILED_TO_QUERY_WMI/NONE event codes.
    /// </summary>
    public class WMIQueryException : DesktopServiceException
    {
        private readonly string message;

        public override string Message
        {
            get { return message; }
        }

        public WMIQueryException(string message)
            : base(EventCodes.MajorCode.FAILED_TO_QUERY_WMI, EventCodes.MinorCode.NONE)
        {   
            this.message = message;
        }
    }
}
