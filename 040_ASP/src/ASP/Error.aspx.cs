/*
 * Renders a standalone error page, with no master page, showing a localized "invalid URL or
 * parameters" heading and a localized sentence that contains a link to the Navigation controller's
 * ListCvds action. The constructor records the page's own file as a dependency once per type, in
 * static fields. FrameworkInitialize then builds the control tree. That tree is a head control
 * holding a title, a stylesheet link, two no-cache meta tags and an icon link, plus a render
 * delegate. At render time the delegate writes the fixed markup around that head and renders the
 * head as the page's first child control.
 */
namespace ASP {
    public class views_shared_error_aspx : System.Web.Mvc.ViewPage, System.Web.SessionState.IRequiresSessionState {
        /// <summary>
        /// Backing field for Head1; the attribute ties it to that property, through which
        /// __BuildControlHead1 stores the head control it creates.
        /// </summary>
        [System.Runtime.CompilerServices.AccessedThroughProperty("Head1")]
        private System.Web.UI.HtmlControls.HtmlHead _Head1;
        /// <summary>
        /// Static, so shared by every instance of this page type; once set, later constructors skip
        /// recomputing the dependency list kept in __fileDependencies.
        /// </summary>
        private static bool __initialized;
        private static object __fileDependencies;
        protected virtual System.Web.UI.HtmlControls.HtmlHead Head1 {
            get {
                System.Web.UI.HtmlControls.HtmlHead m = _Head1;
                return m;
            }
            // The setter runs under a lock on the page instance (MethodImplOptions.Synchronized),
            // while the getter reads the field without locking.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                _Head1 = value;
            }
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public views_shared_error_aspx() {
            this.AppRelativeVirtualPath = "~/Views/Shared/Error.aspx";
            // Only the first construction builds the dependency list; every instance reuses the
            // stored result in FrameworkInitialize.
            if (!__initialized) {
                string[] m = new string[1];
                m[0] = "~/Views/Shared/Error.aspx";
                // The wrapped dependency object holds just this page's own virtual path and is
                // re-added to each instance in FrameworkInitialize.
                __fileDependencies = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(this.GetWrappedFileDependencies(m));
                __initialized = true;
            }
        }
        /// <summary>
        /// Explicit cast of Context.Profile: a profile object of another type throws
        /// InvalidCastException, while null passes through as null.
        /// </summary>
        protected System.Web.Profile.DefaultProfile Profile {
            get {
                System.Web.Profile.DefaultProfile m = (System.Web.Profile.DefaultProfile)(object)this.Context.Profile;
                return m;
            }
        }
        /// <summary>
        /// Same cast pattern for the application instance, which must be a global_asax or null.
        /// </summary>
        protected global_asax ApplicationInstance {
            get {
                global_asax m = (global_asax)(object)this.Context.ApplicationInstance;
                return m;
            }
        }
        [System.Diagnostics.DebuggerNonUserCode]
        private System.Web.UI.HtmlControls.HtmlTitle __BuildControl__control2() {
            System.Web.UI.HtmlControls.HtmlTitle m = new System.Web.UI.HtmlControls.HtmlTitle();
            System.Web.UI.IParserAccessor n = m;
            n.AddParsedSubObject((object)new System.Web.UI.LiteralControl("Error"));
            System.Web.UI.HtmlControls.HtmlTitle o = m;
            return o;
        }
        [System.Diagnostics.DebuggerNonUserCode]
        private System.Web.UI.HtmlControls.HtmlLink __BuildControl__control3() {
            System.Web.UI.HtmlControls.HtmlLink m = new System.Web.UI.HtmlControls.HtmlLink();
            ((System.Web.UI.IAttributeAccessor)m).SetAttribute("rel", "Stylesheet");
            ((System.Web.UI.IAttributeAccessor)m).SetAttribute("type", "text/css");
            m.Href = "~/Content/Site.css";
            System.Web.UI.HtmlControls.HtmlLink n = m;
            return n;
        }
        [System.Diagnostics.DebuggerNonUserCode]
        private System.Web.UI.HtmlControls.HtmlMeta __BuildControl__control4() {
            System.Web.UI.HtmlControls.HtmlMeta m = new System.Web.UI.HtmlControls.HtmlMeta();
            ((System.Web.UI.IAttributeAccessor)m).SetAttribute("http-equiv", "cache-control");
            m.Content = "no-cache";
            System.Web.UI.HtmlControls.HtmlMeta n = m;
            return n;
        }
        [System.Diagnostics.DebuggerNonUserCode]
        private System.Web.UI.HtmlControls.HtmlMeta __BuildControl__control5() {
            System.Web.UI.HtmlControls.HtmlMeta m = new System.Web.UI.HtmlControls.HtmlMeta();
            ((System.Web.UI.IAttributeAccessor)m).SetAttribute("http-equiv", "expires");
            m.Content = "0";
            System.Web.UI.HtmlControls.HtmlMeta n = m;
            return n;
        }
        [System.Diagnostics.DebuggerNonUserCode]
        private System.Web.UI.HtmlControls.HtmlLink __BuildControl__control6() {
            System.Web.UI.HtmlControls.HtmlLink m = new System.Web.UI.HtmlControls.HtmlLink();
            ((System.Web.UI.IAttributeAccessor)m).SetAttribute("rel", "icon");
            ((System.Web.UI.IAttributeAccessor)m).SetAttribute("type", "image/x-icon");
            m.Href = "~/Content/Img/favicon.ico";
            System.Web.UI.HtmlControls.HtmlLink n = m;
            return n;
        }
        [System.Diagnostics.DebuggerNonUserCode]
        private System.Web.UI.HtmlControls.HtmlHead __BuildControlHead1() {
            System.Web.UI.HtmlControls.HtmlHead m = new System.Web.UI.HtmlControls.HtmlHead("head");
            Head1 = m;
            m.ID = "Head1";
            System.Web.UI.HtmlControls.HtmlTitle n = __BuildControl__control2();
            System.Web.UI.IParserAccessor o = m;
            o.AddParsedSubObject((object)n);
            System.Web.UI.HtmlControls.HtmlLink p = __BuildControl__control3();
            o.AddParsedSubObject((object)p);
            System.Web.UI.HtmlControls.HtmlMeta q = __BuildControl__control4();
            o.AddParsedSubObject((object)q);
            System.Web.UI.HtmlControls.HtmlMeta r = __BuildControl__control5();
            o.AddParsedSubObject((object)r);
            System.Web.UI.HtmlControls.HtmlLink s = __BuildControl__control6();
            o.AddParsedSubObject((object)s);
            System.Web.UI.HtmlControls.HtmlHead t = m;
            return t;
        }
        [System.Diagnostics.DebuggerNonUserCode]
        private void __BuildControlTree(views_shared_error_aspx __ctrl) {
            this.InitializeCulture();
            System.Web.UI.HtmlControls.HtmlHead m = __BuildControlHead1();
            System.Web.UI.IParserAccessor n = __ctrl;
            n.AddParsedSubObject((object)m);
            __ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(__Render__control1));
        }
        /// <summary>
        /// Writes the doctype and opening html tag, renders the head at Controls[0], then writes
        /// the body. The heading is the "invalidUrlOrParams" string from the "Global" resources,
        /// written without HTML encoding.
        /// </summary>
        private void __Render__control1(System.Web.UI.HtmlTextWriter __w, System.Web.UI.Control parameterContainer) {
            __w.Write("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">\r\n");
            __w.Write("\r\n<html xmlns=\"http://www.w3.org/1999/xhtml\">\r\n");
            parameterContainer.Controls[0].RenderControl(__w);
            __w.Write("\r\n\r\n<body>\r\n    <div class=\"bg-img\">\r\n    <div class=\"page\">\r\n        <div id=\"header\">\r\n\t\t\t<div id=\"mainLogo\"> </div>\r\n        </div>\r\n\r\n        <div id=\"main\">\r\n\t\t\t<div class=\"exception\">\r\t\t\t\t<h1>");
            __w.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Global", "invalidUrlOrParams", new object[0]));
            __w.Write("</h1>\r\t\t\t\t<span id=\"link\">");
            System.Web.UI.HtmlTextWriter n = __w;
            string o = "Global";
            string p = "clickToReturn";
            // The anchor from ActionLink, with "here" as its text, is turned into a string and
            // passed as the single argument to the "clickToReturn" lookup. The result is written
            // raw so the anchor markup reaches the browser as HTML.
            object[] m = new object[1];
            m[0] = System.Web.Mvc.T4Extensions.ActionLink((System.Web.Mvc.HtmlHelper)(System.Web.Mvc.HtmlHelper<object>)Html, Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Global", "here", new object[0]), MVC.Navigation.ListCvds()).ToString();
            n.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString(o, p, m));
            __w.Write("\t\t\t\t   \r\n\t\t\t\t</span>\r\t\t\t</div>\r        </div>      \r\n    </div>\r\n    </div>\r\n</body>\r\n</html>\r\n");
        }
        [System.Diagnostics.DebuggerNonUserCode]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            __BuildControlTree(this);
            this.AddWrappedFileDependencies(System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(__fileDependencies));
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public override int GetTypeHashCode() {
            int m = -495281146;
            return m;
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public virtual void ProcessRequest(System.Web.HttpContext context) {
            base.ProcessRequest(context);
        }
    }
}
