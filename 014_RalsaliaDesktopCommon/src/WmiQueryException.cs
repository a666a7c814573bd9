using Ralsalia.Common;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Carries only a message plus the fixed Exception/Wmi event codes.
    /// </summary>
    public class WMIQueryException : DesktopServiceException
    {
        private readonly string message;

        public override string Message
        {
            get { return message; }
        }

        public WMIQueryException(string message)
            : base(EventCodes.MajorCode.Exception, EventCodes.MinorCode.Wmi)
        {   
            this.message = message;
        }
    }
}
