/*
 * Renders the standalone login page with no master page. FrameworkInitialize builds a tree whose
 * only child is an HtmlHead, and the page's own render delegate writes the whole document,
 * rendering that head where the markup places it. The head holds four child controls, which
 * __Render__control2 picks out by index. The body shows a greeting and an optional failure message
 * chosen from the model, then a form that posts the user name, password and remember flag. A user
 * name read from the auth cookie fills in the name field and ticks the remember box.
 */
namespace ASP {
    using System;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Web.UI.HtmlControls;
    using System.Web.Security;
    using System.Web.Profile;
    using System.Web.Mvc;
    /// <summary>
    /// A view page typed to LoginPresentationModel, with session access through
    /// IRequiresSessionState and request handling through IHttpHandler.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", Justification="For ASP.NET compilation.")]
    [global::System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    public class views_login_login_aspx : global::System.Web.Mvc.ViewPage<global::Ralsalia.Web.CvdExplorer.ViewModels.LoginPresentationModel>, global::System.Web.SessionState.IRequiresSessionState, global::System.Web.IHttpHandler {
        
        #region Any framework code of the current file

        /// <summary>
        /// Static and shared by all instances, so the dependency list is built only while it is
        /// false.
        /// </summary>
        private static bool __initialized;
        
        /// <summary>
        /// Lists only Login.aspx because the page has no master page. FrameworkInitialize registers
        /// it on every instance.
        /// </summary>
        private static object @__fileDependencies;

        [global::System.Diagnostics.DebuggerNonUserCode()]
        public views_login_login_aspx() {
            // Unlike the navigation views, this page reads no string resource, and
            // FrameworkInitialize sets no resource pointer.
            this.AppRelativeVirtualPath = "~/Views/Login/Login.aspx";
            if ((global::ASP.views_login_login_aspx.__initialized == false)) {
                global::ASP.views_login_login_aspx.__fileDependencies = this.GetWrappedFileDependencies(new string[] {
                        "~/Views/Login/Login.aspx"});
                global::ASP.views_login_login_aspx.__initialized = true;
            }
        }

        /// <summary>
        /// A plain cast of Context.Profile to DefaultProfile, which throws if the profile is of
        /// another type.
        /// </summary>
        protected global::System.Web.Profile.DefaultProfile Profile {
            get {
                return ((global::System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }

        /// <summary>
        /// The application object typed as global_asax.
        /// </summary>
        protected global::ASP.global_asax ApplicationInstance {
            get {
                return ((global::ASP.global_asax)(this.Context.ApplicationInstance));
            }
        }

        #endregion

        /// <summary>
        /// The title's text is supplied at render time from the Login "title" resource, not at
        /// build time.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.HtmlControls.HtmlTitle @__BuildControl__control3() {
            global::System.Web.UI.HtmlControls.HtmlTitle @__ctrl;
            @__ctrl = new global::System.Web.UI.HtmlControls.HtmlTitle();
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control3));
            return @__ctrl;
        }

        private void @__Render__control3(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Login", "title"));
        }

        /// <summary>
        /// This meta tag and the expires meta below ask browsers not to serve the login page from
        /// cache.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.HtmlControls.HtmlMeta @__BuildControl__control4() {
            global::System.Web.UI.HtmlControls.HtmlMeta @__ctrl;
            @__ctrl = new global::System.Web.UI.HtmlControls.HtmlMeta();
            ((System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("http-equiv", "cache-control");
            @__ctrl.Content = "no-cache";
            return @__ctrl;
        }

        /// <summary>
        /// An expires value of "0" marks the page as already expired.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.HtmlControls.HtmlMeta @__BuildControl__control5() {
            global::System.Web.UI.HtmlControls.HtmlMeta @__ctrl;
            @__ctrl = new global::System.Web.UI.HtmlControls.HtmlMeta();
            ((System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("http-equiv", "expires");
            @__ctrl.Content = "0";
            return @__ctrl;
        }

        /// <summary>
        /// The Href is app-relative, and HtmlLink resolves the "~" against the application root
        /// when it renders.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.HtmlControls.HtmlLink @__BuildControl__control6() {
            global::System.Web.UI.HtmlControls.HtmlLink @__ctrl;
            @__ctrl = new global::System.Web.UI.HtmlControls.HtmlLink();
            ((System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("rel", "icon");
            ((System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("type", "image/x-icon");
            @__ctrl.Href = "~/Content/Img/favicon.ico";
            return @__ctrl;
        }

        /// <summary>
        /// Children are added as title, cache-control meta, expires meta and icon link.
        /// __Render__control2 relies on that order when it indexes Controls[0] to [3], so
        /// reordering here moves what renders where.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private global::System.Web.UI.HtmlControls.HtmlHead @__BuildControl__control2() {
            global::System.Web.UI.HtmlControls.HtmlHead @__ctrl;
            @__ctrl = new global::System.Web.UI.HtmlControls.HtmlHead("head");
            System.Web.UI.HtmlControls.HtmlTitle @__control3 = this.@__BuildControl__control3();
            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(@__control3);
            System.Web.UI.HtmlControls.HtmlMeta @__control4 = this.@__BuildControl__control4();
            @__parser.AddParsedSubObject(@__control4);
            System.Web.UI.HtmlControls.HtmlMeta @__control5 = this.@__BuildControl__control5();
            @__parser.AddParsedSubObject(@__control5);
            System.Web.UI.HtmlControls.HtmlLink @__control6 = this.@__BuildControl__control6();
            @__parser.AddParsedSubObject(@__control6);
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control2));
            return @__ctrl;
        }

        /// <summary>
        /// Writes the title first, then the Site.css link written directly, then the two meta tags
        /// and the icon link.
        /// </summary>
        private void @__Render__control2(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            parameterContainer.Controls[0].RenderControl(@__w);
            @__w.Write("\r\n    <link rel=\"Stylesheet\" type=\"text/css\" href=\"");
            // Url.Content turns the app-relative path into one that works from any request URL.
            @__w.Write(this.Url.Content("~/Content/Site.css"));
            @__w.Write("\" />\r\n    ");
            parameterContainer.Controls[1].RenderControl(@__w);
            parameterContainer.Controls[2].RenderControl(@__w);
            parameterContainer.Controls[3].RenderControl(@__w);
        }

        [global::System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlTree(global::ASP.views_login_login_aspx @__ctrl) {
            this.InitializeCulture();
            System.Web.UI.HtmlControls.HtmlHead @__control2 = this.@__BuildControl__control2();
            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(@__control2);
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Render__control1));
        }

        /// <summary>
        /// Writes the full HTML document, with the head control rendered between the html tag and
        /// the body.
        /// </summary>
        private void @__Render__control1(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            // A null or empty cookie name means no prefill. Writing it encoded then leaves the
            // field empty.
            string prefilledUserName = Ralsalia.Web.CvdExplorer.WebEnvironment.GetAuthCookieUserName();
            bool isPrefilled = !String.IsNullOrEmpty(prefilledUserName);
            @__w.Write("\r\n\r\n");
            @__w.Write("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">\r\n<html xmlns=\"http://www.w3.org/1999/xhtml\">\r\n");
            parameterContainer.Controls[0].RenderControl(@__w);
            @__w.Write("\r\n\r\n<body>\r\n    <div class=\"bg-img\">\r\n    <div class=\"page\">\r\n        <div id=\"header\">\r\n\t\t\t<div id=\"mainLogo\"> </div>\r\n        </div>\r\n        <div id=\"main\">\r\n\t\t\t<div id=\"loginPageContent\">\r\n\t\t\t\t<div>");
            // Admins and other users get different greeting resources, and the footer below makes
            // the same choice.
            @__w.Write(this.Model.IsAdmin ? global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Login", "adminGreeting") : global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Login", "greeting"));
            @__w.Write("</div>\r\n\t\t\t\t<div>\r\n\t\t\t\t\t");
            // The failure message appears only when the model marks the previous attempt as
            // failed.
            if (this.Model.IsFailed) {
            @__w.Write("\r\n\t\t\t\t\t\t<span id=\"loginError\">");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Login", "failedLogin"));
            @__w.Write("</span>\r\n\t\t\t\t\t");
            }
            @__w.Write("\r\n\t\t\t\t</div>\r\n\t\t\t\t<form id=\"loginForm\" \r\n                      method=\"post\" \r\n                      action=\"");
            @__w.Write(this.Url.Action(global::MVC.Login.Views.Login));
            // Before submitting, the browser replaces the password with its encodeURIComponent
            // form, so the server reads percent-encoded text from the form, for example a&b
            // arrives as a%26b.
            @__w.Write("\" \r\n                      onsubmit=\"document.forms['loginForm']['password'].value = encodeURIComponent(document.forms['loginForm']['password'].value)\">\r\n\t\t\t\t\t<table>\r\n\t\t\t\t\t<tr>\r\n\t\t\t\t\t\t<td id=\"loginFormUser\">");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Login", "userName"));
            @__w.Write("</td>\r\n\t\t\t\t\t\t<td><input type=\"text\" name=\"userName\" value=\"");
            @__w.Write(this.Html.Encode(prefilledUserName));
            @__w.Write("\"/></td>\r\n\t\t\t\t\t</tr>\r\n\t\t\t\t\t<tr>\r\n\t\t\t\t\t\t<td id=\"loginFormPassword\">");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Login", "password"));
            // autocomplete="off" asks the browser not to store or fill in the password.
            @__w.Write("</td>\r\n\t\t\t\t\t\t<td><input type=\"password\" name=\"password\" autocomplete=\"off\"/></td>\r\n\t\t\t\t\t</tr>\r\n\t\t\t\t\t<tr>\r\n\t\t\t\t\t\t<td id=\"loginFormRemember\" colspan=\"2\"> \r\n\t\t\t\t\t\t\t");
            // When a name is prefilled the box starts ticked. Any checked attribute ticks it, even
            // an empty one.
            if (isPrefilled) {
            @__w.Write("\r\n\t\t\t\t\t\t\t\t<input type=\"checkbox\" name=\"remember\" value=\"true\" checked=\"\" />\r\n\t\t\t\t\t\t\t");
            }
            else {
            @__w.Write("\r\n\t\t\t\t\t\t\t\t<input type=\"checkbox\" name=\"remember\" value=\"true\" />\r\n\t\t\t\t\t\t\t");
            }
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Login", "rememberMe"));
            @__w.Write("\r\n\t\t\t\t\t\t</td>\t\t\t\t\t\t\r\n\t\t\t\t\t</tr>\r\n\t\t\t\t\t<tr>\r\n\t\t\t\t\t\t<td colspan=\"2\" align=\"center\"><input id=\"loginSubmit\" type=\"submit\" value=\"");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Login", "login"));
            @__w.Write("\" /></td>\r\n\t\t\t\t\t</tr>\r\n\t\t\t\t\t</table>\r\n\t\t\t\t</form>\r\n\t\t\t</div>\r\n\t\t\t<div id=\"footer\">\r\n\t\t\t\t");
            // The footer text is chosen by IsAdmin, just as the greeting is.
            @__w.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetFooterString(this.Model.IsAdmin));
            @__w.Write(" \r\n\t\t\t</div>             \r\n        </div>      \r\n    </div>\r\n    </div>\r\n</body>\r\n</html>\r\n\r\n");
        }

        /// <summary>
        /// Builds the tree and registers the dependency list, with no string resource step.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            this.@__BuildControlTree(this);
            this.AddWrappedFileDependencies(global::ASP.views_login_login_aspx.@__fileDependencies);
        }

        /// <summary>
        /// A fixed value for this page type that Page uses when it checks view state.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public override int GetTypeHashCode() {
            return 125637886;
        }

        /// <summary>
        /// The IHttpHandler entry point, which hands the request to Page.ProcessRequest.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public virtual void ProcessRequest(System.Web.HttpContext context) {
            base.ProcessRequest(context);
        }
    }
}
