/*
 * Turns a service fault that carries a ManagementServerFaultCode into an error dialog on the
 * snap-in, and leaves any other exception to the caller. The major code's short description
 * becomes the title. The minor code's long description, filled with the fault's parameters,
 * becomes the message.
 */
using System;
using System.ServiceModel;
using Management.ClientCommon;
using Ralsalia.Common.Resources;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class FauleExceptionDialogHelper
    {
        private const long InternalServerErrorCode = 20001;

        /// <summary>
        /// Returns true only when a dialog was shown; for every other exception it returns false
        /// and shows nothing.
        /// </summary>
        public static bool DisplayFaultException(Exception e, IManagementSnapin snapin)
        {
            if (e is FaultException<ManagementServerFaultCode>)
            {
                var faultException = (FaultException<ManagementServerFaultCode>)e;
                var title = EventCode.GetShortDescription((long)faultException.Detail.MajorCode);
                var message = GetErrString(faultException);
                snapin.ShowErrorDialog(message, title);
                return true;
            }
            return false;
        }

        private static string GetErrString(FaultException<ManagementServerFaultCode> faultException)
        {
            var minorCode = faultException.Detail.MinorCode;
            switch ((long)minorCode)
            {
                case InternalServerErrorCode:
                    return "Internal Error.";
            }
            string messageFmt = EventCode.GetLongDescription((long)faultException.Detail.MinorCode);
            // If formatting throws, for example when the text has more placeholders than
            // parameters, the unformatted long description is returned.
            try
            {
                return string.Format(messageFmt, faultException.Detail.Parameters);
            }
            catch (Exception)
            {
            }
            return messageFmt;
        }
    }
}
