/*
 * Renders a web application error page into Site.Master's mainContent placeholder. It shows the
 * encoded error message, a debug section with the encoded exception when the model carries one,
 * and a localized link to the ListCvds action. Dependency setup runs once per type, and
 * FrameworkInitialize uses the same build order as the other shared error views.
 */
namespace ASP {
    public class views_shared_webapperror_aspx : System.Web.Mvc.ViewPage<Ralsalia.Web.CvdExplorer.ViewModels.WebAppErrorPresentationModel>, System.Web.SessionState.IRequiresSessionState, System.Web.IHttpHandler {
        private static bool __initialized;
        private static object __fileDependencies;
        [System.Diagnostics.DebuggerNonUserCode]
        public views_shared_webapperror_aspx() {
            base.AppRelativeVirtualPath = "~/Views/Shared/WebAppError.aspx";
            if (!__initialized) {
                string[] m = new string[2];
                m[0] = "~/Views/Shared/WebAppError.aspx";
                m[1] = "~/Views/Shared/Master/Site.Master";
                __fileDependencies = base.GetWrappedFileDependencies(m);
                __initialized = true;
            }
        }
        protected System.Web.Profile.DefaultProfile Profile {
            get {
                return (System.Web.Profile.DefaultProfile)(object)this.Context.Profile;
            }
        }
        protected global_asax ApplicationInstance {
            get {
                return (global_asax)(object)this.Context.ApplicationInstance;
            }
        }
        [System.Diagnostics.DebuggerNonUserCode]
        private void __BuildControlmain(System.Web.UI.Control __ctrl) {
            __ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(__Rendermain));
        }
        private void __Rendermain(System.Web.UI.HtmlTextWriter __w, System.Web.UI.Control parameterContainer) {
            __w.Write("\r\n\t<div class=\"exception\">\r\n\t\t<h1 id=\"errorMessage\">");
            // Model.Error is HTML-encoded, so markup in the message is shown as text.
            __w.Write(((System.Web.Mvc.HtmlHelper)base.Html).Encode(base.Model.Error));
            __w.Write("</h1>\r\r\t\t");
            // The debug block appears only when the model holds an exception. Encode(object)
            // converts the exception to its string form, which includes type, message and stack
            // trace, then HTML-encodes it.
            if (base.Model.Exception != null) {
                __w.Write("\r\t\t<div id=\"debugInfo\">\r\t\t\t<div>");
                __w.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Global", "debugInfo", new object[0]));
                __w.Write("</div>\r\t\t\t<div id=\"stackTrace\">");
                __w.Write(((System.Web.Mvc.HtmlHelper)base.Html).Encode((object)base.Model.Exception));
                __w.Write("</div>\r\t\t</div>\r\t\t");
            }
            __w.Write("\r\t\t\r\t\t<br /><br />\r\t\t<span id=\"link\">");
            System.Web.UI.HtmlTextWriter n = __w;
            string o = "Global";
            string p = "clickToReturn";
            // Unlike the fault page, this link is always rendered; the anchor string is the single
            // argument to "clickToReturn", and the result is written raw.
            object[] m = new object[1];
            m[0] = ((object)System.Web.Mvc.T4Extensions.ActionLink((System.Web.Mvc.HtmlHelper)base.Html, Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Global", "here", new object[0]), MVC.Navigation.ListCvds(), (object)new { @class = "link-text-decoration" })).ToString();
            n.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString(o, p, m));
            __w.Write("\t\t    \r\n\t\t</span>\r\t</div>   \r");
        }
        [System.Diagnostics.DebuggerNonUserCode]
        private void __BuildControlTree(views_shared_webapperror_aspx __ctrl) {
            // Only mainContent is supplied, so any other placeholder in Site.Master, such as
            // userNameContent, falls back to the master's own default content.
            __ctrl.MasterPageFile = "~/Views/Shared/Master/Site.Master";
            this.InitializeCulture();
            base.AddContentTemplate("mainContent", (System.Web.UI.ITemplate)new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(__BuildControlmain)));
            System.Web.UI.IParserAccessor m = __ctrl;
            m.AddParsedSubObject((object)new System.Web.UI.LiteralControl("\r\n"));
        }
        [System.Diagnostics.DebuggerNonUserCode]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            __BuildControlTree(this);
            base.AddWrappedFileDependencies(__fileDependencies);
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public override int GetTypeHashCode() {
            return 1969403225;
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public virtual void ProcessRequest(System.Web.HttpContext context) {
            base.ProcessRequest(context);
        }
    }
}
