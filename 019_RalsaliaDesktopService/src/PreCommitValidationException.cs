/*
 * Exception whose only constructor fixes the major code to FAILED_TO_VALIDATE_PENDING_SYSTEM
 * alongside the caller's minor code; Message returns the text given at construction.
 */
using Ralsalia.Common.Resources;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class PreCommitValidationException : DesktopServiceException
    {
        private string message;

        public PreCommitValidationException(EventCodes.MinorCode minorCode, string message)
            : base(EventCodes.MajorCode.FAILED_TO_VALIDATE_PENDING_SYSTEM, minorCode)
        {
            this.message = message;
        }

        public override string Message
        {
            get { return message; }
        }
    }
}
