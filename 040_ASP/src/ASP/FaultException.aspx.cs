/*
 * Renders a fault page inside the Site.Master master page by filling two content placeholders.
 * userNameContent gets the logged-in user's name and a logout link. mainContent gets the model's
 * major and minor code strings and, optionally, a link to the ListCvds action. The constructor
 * records the page file and the master file as dependencies once per type. The template build
 * methods only attach render delegates, which write their markup when the master instantiates the
 * templates.
 */
namespace ASP {
    public class views_shared_faultexception_aspx : System.Web.Mvc.ViewPage<Ralsalia.Web.CvdExplorer.ViewModels.FaultExceptionPresentationModel>, System.Web.SessionState.IRequiresSessionState, System.Web.IHttpHandler {
        private static bool __initialized;
        private static object __fileDependencies;
        [System.Diagnostics.DebuggerNonUserCode]
        public views_shared_faultexception_aspx() {
            base.AppRelativeVirtualPath = "~/Views/Shared/FaultException.aspx";
            if (!__initialized) {
                string[] m = new string[2];
                m[0] = "~/Views/Shared/FaultException.aspx";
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
        private void __BuildControluserName(System.Web.UI.Control __ctrl) {
            __ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(__RenderuserName));
        }
        private void __RenderuserName(System.Web.UI.HtmlTextWriter __w, System.Web.UI.Control parameterContainer) {
            __w.Write("\r\n\t<div class=\"loggedInUser\"><span class=\"userName\">");
            // The page's model is typed as FaultExceptionPresentationModel but is cast here to
            // SiteMasterModel, so the runtime model object must be a SiteMasterModel or this line
            // throws InvalidCastException. The user name is HTML-encoded.
            __w.Write(((System.Web.Mvc.HtmlHelper)base.Html).Encode(((Ralsalia.Web.CvdExplorer.ViewModels.SiteMasterModel)base.Model).UserName));
            __w.Write("</span>");
            // The logout link text comes from the "logout" key in the "Login" resources, and its
            // target is the Login controller's Logout action.
            __w.Write((object)System.Web.Mvc.T4Extensions.ActionLink((System.Web.Mvc.HtmlHelper)base.Html, Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Login", "logout", new object[0]), MVC.Login.Logout()));
            __w.Write("</div>\r\n");
        }
        [System.Diagnostics.DebuggerNonUserCode]
        private void __BuildControlmain(System.Web.UI.Control __ctrl) {
            __ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(__Rendermain));
        }
        private void __Rendermain(System.Web.UI.HtmlTextWriter __w, System.Web.UI.Control parameterContainer) {
            __w.Write("\r\n\t<div class=\"exception\">\r\n\t\t<h1 id=\"errorMessage\">");
            // Both code strings are HTML-encoded before being written into the heading and the
            // minor-message span.
            __w.Write(((System.Web.Mvc.HtmlHelper)base.Html).Encode(base.Model.MajorCodeString));
            __w.Write("</h1>\r\n\t\t<span id=\"minorErrorMessage\">");
            __w.Write(((System.Web.Mvc.HtmlHelper)base.Html).Encode(base.Model.MinorCodeString));
            __w.Write("</span><br />\r\n\t\t<br />\r\n        ");
            // Defaults to a non-breaking space, so the link span still has content when
            // ShowHomepageLink is false. When it is true, the value becomes the "clickToReturn"
            // text formatted with an anchor of class link-text-decoration, written unencoded.
            string m = "&nbsp;";
            if (base.Model.ShowHomepageLink) {
                string o = "Global";
                string p = "clickToReturn";
                object[] n = new object[1];
                n[0] = ((object)System.Web.Mvc.T4Extensions.ActionLink((System.Web.Mvc.HtmlHelper)base.Html, Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Global", "here", new object[0]), MVC.Navigation.ListCvds(), (object)new { @class = "link-text-decoration" })).ToString();
                m = Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString(o, p, n);
            }
            __w.Write("\r\n\t\t<span id=\"link\">");
            __w.Write(m);
            __w.Write("\r\n\t\t</span>\r\n\t</div>   \r\n");
        }
        [System.Diagnostics.DebuggerNonUserCode]
        private void __BuildControlTree(views_shared_faultexception_aspx __ctrl) {
            // The master page file is set before the content templates are registered. The names
            // "userNameContent" and "mainContent" must match placeholder IDs in Site.Master for
            // the content to appear.
            __ctrl.MasterPageFile = "~/Views/Shared/Master/Site.Master";
            this.InitializeCulture();
            base.AddContentTemplate("userNameContent", (System.Web.UI.ITemplate)new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(__BuildControluserName)));
            base.AddContentTemplate("mainContent", (System.Web.UI.ITemplate)new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(__BuildControlmain)));
            System.Web.UI.IParserAccessor m = __ctrl;
            m.AddParsedSubObject((object)new System.Web.UI.LiteralControl("\r\n\r\n"));
            m.AddParsedSubObject((object)new System.Web.UI.LiteralControl("\r\n"));
        }
        [System.Diagnostics.DebuggerNonUserCode]
        protected override void FrameworkInitialize() {
            // Same sequence as the other shared views: base setup, then the tree, then the
            // dependency object holding both the page and master paths.
            base.FrameworkInitialize();
            __BuildControlTree(this);
            base.AddWrappedFileDependencies(__fileDependencies);
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public override int GetTypeHashCode() {
            return -168965579;
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public virtual void ProcessRequest(System.Web.HttpContext context) {
            base.ProcessRequest(context);
        }
    }
}
