/*
 * Error page model holding a message and an exception. It uses the base parameterless constructor,
 * so AdminMode is false and UserName is null.
 */
using System;

namespace Ralsalia.Web.CvdExplorer.ViewModels
{
    public class WebAppErrorPresentationModel : SiteMasterModel
    {
        public string Error { get; set; }

        public Exception Exception { get; set; }

        public WebAppErrorPresentationModel(string error, Exception exception)
        {
            Error = error;
            Exception = exception;
        }
    }
}
