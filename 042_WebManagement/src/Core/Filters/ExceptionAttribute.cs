using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Web;
using System.Web.Http;
using System.Web.Http.Filters;
using System.Web.Http.Controllers;
using System.Net.Http;
using System.Web.Mvc;
using Ralsalia.Common.SerializedObjects;


using Web.Common;
using Web.Common.Auth;
using L10n = Web.Common.L10n;

using Web.Management.Controllers;
using Web.Management.Core.Rvm;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.Events;
using Web.Common.WebEnv;

using Ralsalia.Management.Common;

namespace Web.Management.Core.Filters
{
    /// <summary>
    /// This class handles unhandled exceptions.
    /// DO NOT log in trace level unless you want to fill up the allocated log file space very fast.
    /// </summary>
    public class ExceptionAttribute : ExceptionFilterAttribute
    {
        /// <summary>
        /// Customizes the HttpError object per exception type.
        /// </summary>
        public interface IExceptionMessageDecorator
        {
            /// <summary>
            /// Populate the Http error head with the relevant data by the given exception type.
            /// </summary>
            /// <param name="ex">Exception</param>
            /// <param name="err">Http error</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns>true if client needs to logout</returns>
            bool PopulateData(Exception ex, HttpError err, bool rest);

            /// <summary>
            /// Checks if the current class can be populated by the given class
            /// </summary>
            /// <param name="type">Exception type</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns></returns>
            bool CanPopulate(Type type, bool rest);
        }

        /// <summary>
        /// Composite decorator: runs every registered handler whose CanPopulate accepts the
        /// exception, in list order, so later handlers overwrite keys set by earlier ones.
        /// </summary>
        public class ExceptionMessageDecorator : IExceptionMessageDecorator
        {
            private readonly IList<IExceptionMessageDecorator> handlers;

            public ExceptionMessageDecorator()
            {
                // Order matters: the general decorator runs first so specific ones (license,
                // fault) can overwrite its Message and error fields.
                handlers = new List<IExceptionMessageDecorator>
                {
                    new GeneralExceptionMessageDecorator(),
                    new LicenseFaultMessageDecorator(),
                    new SecurityAcessDeniedExceptionMessageDecorator(),
                    new FaultExceptionMessageDecorator(),
                    new HttpAntiForgeryExceptionMessageDecorator()
                };
            }

            /// <summary>
            /// Populate the Http error head with the relevant data by the given exception type.
            /// </summary>
            /// <param name="ex">Exception</param>
            /// <param name="err">Http error</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns>true if client needs to logout</returns>
            public bool PopulateData(Exception ex, HttpError err, bool rest)
            {
                bool logout = false;
                foreach (var handler in handlers)
                {
                    if (handler.CanPopulate(ex.GetType(), rest))
                    {
                        // Handler is called before the OR so every matching handler still
                        // populates the error even once logout is already true.
                        logout = handler.PopulateData(ex, err, rest) || logout;
                    }
                }

                return logout;
            }

            /// <summary>
            /// Checks if the current class can be populated by the given class
            /// </summary>
            /// <param name="type">Exception type</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns></returns>
            public bool CanPopulate(Type type, bool rest)
            {
                // The composite itself accepts every exception; filtering happens per handler.
                return true;
            }
        }


        /// <summary>
        /// Fallback for every exception; REST replies use error-id/error-message keys, page replies
        /// use Message/success.
        /// </summary>
        public class GeneralExceptionMessageDecorator : IExceptionMessageDecorator
        {
            /// <summary>
            /// Populate the Http error head with the relevant data by the given exception type.
            /// </summary>
            /// <param name="ex">Exception</param>
            /// <param name="err">Http error</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns>true if client needs to logout</returns>
            public bool PopulateData(Exception ex, HttpError err, bool rest)
            {
                if (rest)
                {
                    err["error-id"] = RvmMessageIds.GetGeneralMessageId();
                    err["error-message"] = ex.Message;
                }
                else
                {
                    err["Message"] = ex.Message;
                    err["success"] = false;
                }

                return false;
            }

            /// <summary>
            /// Checks if the current class can be populated by the given class
            /// </summary>
            /// <param name="type">Exception type</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns></returns>
            public bool CanPopulate(Type type, bool rest)
            {
                return true;
            }
        }

        /// <summary>
        /// Page requests only; replaces the general message with localized license text.
        /// </summary>
        public class LicenseFaultMessageDecorator : IExceptionMessageDecorator
        {
            /// <summary>
            /// Populate the Http error head with the relevant data by the given exception type.
            /// </summary>
            /// <param name="ex">Exception</param>
            /// <param name="err">Http error</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns>true if client needs to logout</returns>
            public bool PopulateData(Exception ex, HttpError err, bool rest)
            {
                err["Title"] = L10n.General.LicenseRequiredTitle;
                err["Message"] = L10n.General.LicenseRequiredMessage;
                err["success"] = false;

                return false;
            }

            /// <summary>
            /// Checks if the current class can be populated by the given class
            /// </summary>
            /// <param name="type">Exception type</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns></returns>
            public bool CanPopulate(Type type, bool rest)
            {
                // IsAssignableFrom also matches subclasses of FaultException of LicenseFault.
                return (!rest) && typeof(FaultException<LicenseFault>).IsAssignableFrom(type);
            }
        }

        /// <summary>
        /// Page requests only; marks the reply with Logout and asks the filter to end the session.
        /// </summary>
        public class SecurityAcessDeniedExceptionMessageDecorator : IExceptionMessageDecorator
        {
            /// <summary>
            /// Populate the Http error head with the relevant data by the given exception type.
            /// </summary>
            /// <param name="ex">Exception</param>
            /// <param name="err">Http error</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns>true if client needs to logout</returns>
            public bool PopulateData(Exception ex, HttpError err, bool rest)
            {
                err["Logout"] = true;
                return true;
            }

            /// <summary>
            /// Checks if the current class can be populated by the given class
            /// </summary>
            /// <param name="type">Exception type</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns></returns>
            public bool CanPopulate(Type type, bool rest)
            {
                return (!rest) && typeof(SecurityAccessDeniedException).IsAssignableFrom(type);
            }
        }

        /// <summary>
        /// Page requests only; an anti-forgery failure ends the session the same way as access
        /// denied.
        /// </summary>
        public class HttpAntiForgeryExceptionMessageDecorator : IExceptionMessageDecorator
        {
            /// <summary>
            /// Populate the Http error head with the relevant data by the given exception type.
            /// </summary>
            /// <param name="ex">Exception</param>
            /// <param name="err">Http error</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns>true if client needs to logout</returns>
            public bool PopulateData(Exception ex, HttpError err, bool rest)
            {
                err["Logout"] = true;
                return true;
            }

            /// <summary>
            /// Checks if the current class can be populated by the given class
            /// </summary>
            /// <param name="type">Exception type</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns></returns>
            public bool CanPopulate(Type type, bool rest)
            {
                return (!rest) && typeof(HttpAntiForgeryException).IsAssignableFrom(type);
            }
        }

        /// <summary>
        /// Applies to both REST and page requests, unlike the other specific decorators.
        /// </summary>
        public class FaultExceptionMessageDecorator : IExceptionMessageDecorator
        {
            /// <summary>
            /// Populate the Http error head with the relevant data by the given exception type.
            /// </summary>
            /// <param name="ex">Exception</param>
            /// <param name="err">Http error</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns>true if client needs to logout</returns>
            public bool PopulateData(Exception ex, HttpError err, bool rest)
            {
                // Safe cast only because CanPopulate admitted just this fault type; calling
                // PopulateData directly with another exception throws InvalidCastException.
                var ssEx = ((FaultException<ManagementServerFaultCode>) ex);
                var detail = ssEx.Detail;

                if (rest)
                {
                    // MinorCodeString is a format string filled from Parameters; mismatched
                    // placeholders throw FormatException here, inside the exception filter.
                    err["error-message"] = detail.MajorCodeString + Environment.NewLine +
                                           string.Format(detail.MinorCodeString, detail.Parameters);

                    // MinorCode must be stored for REST replies, since GetCorrectStatusCode maps
                    // the status from this key.
                    err["MajorCode"] = detail.MajorCode;
                    err["MinorCode"] = detail.MinorCode;
                    err["error-id"] = RvmMessageIds.GetMessageId(detail.MajorCode, detail.MinorCode);
                }
                else
                {
                    // SS's exception data
                    err["MajorCode"] = detail.MajorCode;
                    err["MinorCode"] = detail.MinorCode;
                    err["Parameters"] = detail.Parameters;
                    // Sets HttpError.Message, the same "Message" key the general decorator wrote,
                    // so this text replaces ex.Message.
                    err.Message = string.Format("{0} \n {1}", detail.MajorCodeString, detail.MinorCodeString);
                }
                
                return false;
            }

            /// <summary>
            /// Checks if the current class can be populated by the given class
            /// </summary>
            /// <param name="type">Exception type</param>
            /// <param name="rest">If return REST API response.</param>
            /// <returns></returns>
            public bool CanPopulate(Type type, bool rest)
            {
                return typeof (FaultException<ManagementServerFaultCode>).IsAssignableFrom(type);
            }
        }

        private readonly IExceptionMessageDecorator messageDecorator = new ExceptionMessageDecorator();

        /// <summary>
        /// Handle the Exception in case of non-handled one
        /// </summary>
        /// <param name="context">HttpActionExecutedContext</param>
        public override void OnException(HttpActionExecutedContext context)
        {
            System.Exception ex = context.Exception;

            HttpError err = new HttpError();

            // Logged at fatal level for every unhandled action exception.
            logger.Fatal("Operation failed", ex);

            BaseApiController controller = GetBaseApiController(context);
            bool rest = IsRestApiController(controller);
            
            // Decorators run before GetStatusCode, which reads the MinorCode they stored and may
            // add its own error-id.
            bool logout = messageDecorator.PopulateData(ex, err, rest);
            
            // 401 and 400 are both collapsed to 500, so the REST mapping to those codes never
            // reaches the client; only 404 and 500 survive.
            HttpStatusCode statusCode = GetStatusCode(ex, err, rest);
            // Update status code, otherwise this will trigger forms authentication (in unauthorized case)
            if (statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.BadRequest) {
                statusCode = HttpStatusCode.InternalServerError;
            }

            // The response is set before logout so the client still receives the error even if
            // logout fails.
            context.Response = context.Request.CreateErrorResponse(statusCode, err);

            // Controller can be null when the failing controller is not a BaseApiController; then
            // no content type or logout is applied.
            IWebEnv webEnv = controller == null ? null : controller.webEnvObj;
            HttpResponseBase response = webEnv == null ? null : webEnv.GetResponse();
            if (response != null)
            {
                response.ContentType = "application/json";
            }

            // Only access-denied and anti-forgery failures on page requests reach logout.
            if (!logout)
            {
                return;
            }

            logger.Debug("Exception requires logout");

            if (controller == null)
            {
                logger.Warn("Exception requires logout but can't find BaseApiController");
                return;
            }

            if (webEnv == null)
            {
                logger.Warn("Exception requires logout but can't find BaseApiController WebEnv object");
                return;
            }

            // Logout failures are caught and logged so the error reply already built is not
            // replaced by a new exception.
            try
            {
                webEnv.Logout();
                logger.Debug("Successfully cleared user session and data");
            }
            catch (Exception ex2)
            {
                logger.Warn("Exception requires logout but failed to do so", ex2);
            }
        }

        /// <summary>
        /// Login and version mismatch checks run for both REST and page requests and take priority
        /// over the MinorCode mapping.
        /// </summary>
        private HttpStatusCode GetStatusCode(Exception ex, HttpError err, bool rest)
        {
            var loginFailureException = ex as LoginFailureException;
            if (loginFailureException != null)
            {
                err["error-id"] = RvmMessageIds.GetBadCredentialsMessageId(loginFailureException.Win32Error);
                err["win32-err"] = loginFailureException.Win32Error;
                return HttpStatusCode.Unauthorized;
            }

            var apiVersionMismatchException = ex as ApiVersionMismatchException;
            if (apiVersionMismatchException != null)
            {
                err["error-id"] = RvmMessageIds.GetApiVersionMismatchMessageId();
                return HttpStatusCode.InternalServerError;
            }

            // Page requests always get 500; only REST requests map fault minor codes.
            if (!rest) {
                return HttpStatusCode.InternalServerError;
            }

            return GetCorrectStatusCode(err);
        }

        /// <summary>
        /// Without a MinorCode key (any non-fault exception) the result is 500.
        /// </summary>
        private HttpStatusCode GetCorrectStatusCode(HttpError err)
        {
            if (!err.Keys.Any(key => key.Equals("MinorCode")))
            {
                return HttpStatusCode.InternalServerError;
            }

            // Cast succeeds because FaultExceptionMessageDecorator stored detail.MinorCode under
            // this key.
            switch ((ServerEventMinorCode) err["MinorCode"])
            {
                case (ServerEventMinorCode) 20010:
                case (ServerEventMinorCode) 20011:
                case (ServerEventMinorCode) 20161:
                case (ServerEventMinorCode) 20218:
                case (ServerEventMinorCode) 20219:
                case (ServerEventMinorCode) 20222:
                case (ServerEventMinorCode) 20228:
                case (ServerEventMinorCode) 20241:
                case (ServerEventMinorCode) 20243:
                    return HttpStatusCode.NotFound;
                case (ServerEventMinorCode) 20239:
                case (ServerEventMinorCode) 20240:
                    return HttpStatusCode.Unauthorized;
                case (ServerEventMinorCode) 20220:
                case (ServerEventMinorCode) 20221:
                case (ServerEventMinorCode) 20223:
                case (ServerEventMinorCode) 20224:
                case (ServerEventMinorCode) 20236:
                case (ServerEventMinorCode) 20237:
                case (ServerEventMinorCode) 20238:
                    return HttpStatusCode.BadRequest;
            }

            return HttpStatusCode.InternalServerError;
        }

        /// <summary>
        /// A null controller counts as a page request.
        /// </summary>
        private bool IsRestApiController(BaseApiController controller)
        {
            return ((controller != null) && controller.IsRestApiController());
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof (ExceptionAttribute));

        /// <summary>
        /// Walks ActionContext, ControllerContext, Controller, returning null at the first missing
        /// link; a controller not derived from BaseApiController also yields null.
        /// </summary>
        private BaseApiController GetBaseApiController(HttpActionExecutedContext context)
        {
            logger.Trace("Trying to locate controller");
            HttpActionContext ac = context.ActionContext;
            if (ac == null) {
                logger.Trace("Failed to locate controller [ActionContext is null]");
                return null;
            }
            HttpControllerContext cc = ac.ControllerContext;
            if (cc == null) {
                logger.Trace("Failed to locate controller [ControllerContext is null]");
                return null;
            }
            IHttpController c = cc.Controller;
            if (c == null) {
                logger.Trace("Failed to locate controller [Controller is null]");
                return null;
            }
            logger.Trace("Located controller from type [" + c.GetType() + "]");
            return c as BaseApiController;
        }
    }
}
