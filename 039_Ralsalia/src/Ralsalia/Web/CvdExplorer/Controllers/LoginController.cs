using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Mvc;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Web.CvdExplorer.ViewModels;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using StringUtils = Ralsalia.Common.StringUtils;

namespace Ralsalia.Web.CvdExplorer.Controllers
{
    [HandleError]
    public class LoginController : ControllerInterceptor
    {        
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(LoginController));
        private static readonly ILogger eventLogger = LogFactory.GetLogger("WebEventLogger");

        public virtual ActionResult Login(string userName, string password, string remember, string returnUrl)
        {
            if (string.IsNullOrEmpty(userName))
            {
                logger.TraceFormat("Skipping login attempt for empty user");
                return View(MVC.Login.Views.Login, new LoginPresentationModel(IsAdminMode()));
            }

            logger.DebugFormat("Login attempt for user: {0}, remember: {1}", userName, GetBoolean(remember));

            SessionToken tokenWithElevation;
            if (ValidateUser(userName, password, out tokenWithElevation))
            {
                logger.DebugFormat("Login successful for user: {0}", userName);
                return CompleteLogin(userName, tokenWithElevation, GetBoolean(remember), returnUrl);
            }

            ReportLoginFailure(userName);
            return FailLogin();
        }        

        public virtual ActionResult Logout()
        {
            WebEnvironment.FormsLogout(false);
            return Redirect(Url.Action(MVC.Login.Login()));
        }

        /// <summary>
        /// Validates that the provided credentials are valid
        /// </summary>
        /// <param name="userName">The user to validate</param>
        /// <param name="password">The URI-encoded password associated with the user to validate</param>
        /// <param name="sessionToken">The resulting sessionToken, if successful</param>
        /// <returns>{@code true} if the credentials are valid, {@code false} otherwise</returns>
        private bool ValidateUser(string userName, string password, out SessionToken sessionToken)
        {
            sessionToken = null;
            try
            {
                var user = StringUtils.GetUserName(userName);
                var domain = StringUtils.GetDomain(userName);
                password = Microsoft.JScript.GlobalObject.decodeURIComponent(password);

                var isAdminMode = IsAdminMode();
                System.IntPtr tokenWithElevation;
                Win32.LogonProvider logonProvider;
                var logonType = GetPreferredLogonType(out logonProvider);
                logger.DebugFormat("Logging on - user: {0}, domain: {1}, admin mode: {2}, LogonType: {3}, Logon Provider: {4}", user, domain, isAdminMode, logonType, logonProvider);
                var result = WebEnvironment.Win32.LogonUser(user, domain, password, logonType, logonProvider, out tokenWithElevation);

                if (result)
                {
                    sessionToken = new SessionToken(tokenWithElevation, isAdminMode, userName);
                }

                return result;
            }
            catch (System.Exception e)
            {
                logger.Error("Error validating user: " + e.Message, e);
                return false;
            }
        }

        /// <summary>
        /// Determines the preferred LogonType.
        /// <para>
        /// Reads the LogonType from the application settings and selects the matching logon provider.
        /// Falls back to a network logon with the default provider.
        /// </para>
        /// </summary>
        /// <param name="logonProvider">The logon provider to use with the returned LogonType.</param>
        /// <returns>The LogonType to use.</returns>
        private Win32.LogonType GetPreferredLogonType(out Win32.LogonProvider logonProvider)
        {
            string logonTypeStr;
            Win32.LogonType logonTypeWeb;
            Win32.LogonType logonType;
            try
            {
                logonTypeStr = ConfigurationManager.AppSettings["LogonType"];
                logonTypeWeb = (Win32.LogonType)System.Enum.Parse(typeof(Win32.LogonType), logonTypeStr);
                switch (logonTypeWeb)
                {
                    case Win32.LogonType.Interactive:
                    case Win32.LogonType.Network:
                    case Win32.LogonType.Batch:
                    case Win32.LogonType.Unlock:
                    case Win32.LogonType.NetworkCleartext:
                        logonProvider = Win32.LogonProvider.Default;
                        logonType = logonTypeWeb;
                        break;
                    case Win32.LogonType.NewCredentials:
                        logonProvider = Win32.LogonProvider.WinNT50;
                        logonType = Win32.LogonType.NewCredentials;
                        break;
                    default:
                        logonProvider = Win32.LogonProvider.Default;
                        logonType = Win32.LogonType.Network;
                        break;
                }
            }
            catch (System.Exception)
            {
                logonProvider = Win32.LogonProvider.Default;
                logonType = Win32.LogonType.Network;
            }
            return logonType;
        }

        private ActionResult CompleteLogin(string userName, SessionToken sessionToken, bool rememberUser, string returnUrl)
        {
            try
            {
                using (var apiProxy = WebEnvironment.CreateExplorerApiProxy(sessionToken))
                {
                    apiProxy.Login();
                }

                WebEnvironment.FormsLogin(userName, sessionToken, IsAdminMode());
                if (rememberUser)
                {
                    WebEnvironment.SetAuthCookie(userName, false);
                    WebEnvironment.UpdateStoredUser(userName);
                }
                else
                {
                    WebEnvironment.SetAuthCookie(userName, true);
                }
                var url = !string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl)
                    ? returnUrl
                    : Url.Action(MVC.Navigation.ListCvds());
                return Redirect(url);
            }
            catch (System.Exception e)
            {
                logger.Warn("Exception during login process", e);
                return FailLogin();
            }
        }

        private static bool GetBoolean(string boolStr)
        {
            return !string.IsNullOrEmpty(boolStr) && bool.Parse(boolStr);
        }

        private ActionResult FailLogin()
        {
            WebEnvironment.FormsLogout(false);
            var loginModel = new LoginPresentationModel(IsAdminMode())
                                 {IsFailed = true};
            return View(MVC.Login.Views.Login, loginModel);
        }

        private static void ReportLoginFailure(string userName)
        {
            var errorMessage = string.Format("Login failed for {0} - {1}", userName, new Win32Exception(WebEnvironment.Win32.GetLastWin32Error()).Message);
            logger.DebugFormat(errorMessage);
            eventLogger.Info(errorMessage);
        }

        private bool IsAdminMode()
        {
            return GetAppPath().Equals("/AdminExplorer");
        }

        #region T4MVC

        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Area = "";

        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Name = "Login";

        private static readonly ActionNamesClass s_actions = new ActionNamesClass();
        private static readonly ViewNames s_views = new ViewNames();

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public LoginController()
        {
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected LoginController(T4MVC.Dummy dummy)
        {
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToAction(ActionResult result)
        {
            var callInfo = result.GetT4MVCResult();
            return RedirectToRoute(callInfo.RouteValueDictionary);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionResult Login()
        {
            return new T4MVC_ActionResult(Area, Name, ActionNames.Login);
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public LoginController Actions
        {
            get { return MVC.Login; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionNamesClass ActionNames
        {
            get { return s_actions; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ViewNames Views
        {
            get { return s_views; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNamesClass
        {
            public readonly string Login = "Login";
            public readonly string Logout = "Logout";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ViewNames
        {
            public readonly string Login = "~/Views/Login/Login.aspx";
        }

        #endregion
    }
}
