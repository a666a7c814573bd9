/*
 * Builds and renders the site-wide page shell that every content view using this master is placed
 * into. FrameworkInitialize calls __BuildControlTree, which creates the head control with its
 * meta, title, stylesheet placeholder and icon children, then the user-name and main placeholders.
 * Each placeholder takes the matching content template from ContentTemplates when one exists;
 * otherwise it stays empty, except the title, which falls back to a resource string. Rendering
 * runs through delegates that write fixed HTML and render children by position. Because of this,
 * the order in which children are added must match the indices the render methods use. The model's
 * AdminMode picks the title and footer text.
 */
#pragma warning disable 1591

namespace ASP {
    using System;
    using System.Linq;
    using System.Web;
    using System.Web.Helpers;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Profile;
    using System.Web.Routing;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Xml.Linq;
    
    
    /// <summary>
    /// Master page typed on SiteMasterModel, so Model.AdminMode can be read while rendering; a null
    /// model makes every AdminMode read throw NullReferenceException.
    /// </summary>
    public class views_shared_master_site_master : System.Web.Mvc.ViewMasterPage<Ralsalia.Web.CvdExplorer.ViewModels.SiteMasterModel> {
        
        /// <summary>
        /// Assigned only when __BuildControltitleContent runs, so it is null until
        /// FrameworkInitialize has built the tree; the other placeholder fields follow the same
        /// rule with their own build methods.
        /// </summary>
        protected System.Web.UI.WebControls.ContentPlaceHolder titleContent;
        
        /// <summary>
        /// Holds the content page's template for the title; when it is null at build time, the
        /// default resource-based title is used instead.
        /// </summary>
        private System.Web.UI.ITemplate __Template_titleContent;
        
        protected System.Web.UI.WebControls.ContentPlaceHolder specificCSSContent;
        
        private System.Web.UI.ITemplate __Template_specificCSSContent;
        
        protected System.Web.UI.WebControls.ContentPlaceHolder userNameContent;
        
        private System.Web.UI.ITemplate __Template_userNameContent;
        
        protected System.Web.UI.WebControls.ContentPlaceHolder mainContent;
        
        private System.Web.UI.ITemplate __Template_mainContent;
        
        /// <summary>
        /// Flipped to true by the first construction of this class; nothing shown here reads it
        /// afterwards.
        /// </summary>
        private static bool __initialized;
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public views_shared_master_site_master() {
            // The app-relative path to the markup this class renders.
            this.AppRelativeVirtualPath = "~/Views/Shared/Master/Site.Master";
            if ((views_shared_master_site_master.__initialized == false)) {
                views_shared_master_site_master.__initialized = true;
            }
            // Registers the four placeholder names in lowercase, one per placeholder built below,
            // so content pages can be matched against them.
            this.ContentPlaceHolders.Add("titlecontent");
            this.ContentPlaceHolders.Add("specificcsscontent");
            this.ContentPlaceHolders.Add("usernamecontent");
            this.ContentPlaceHolders.Add("maincontent");
        }
        
        /// <summary>
        /// Direct cast of the request's profile; any other profile type throws InvalidCastException
        /// on access.
        /// </summary>
        protected System.Web.Profile.DefaultProfile Profile {
            get {
                return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
        
        /// <summary>
        /// Direct cast, so it throws InvalidCastException if the running application object is not
        /// global_asax.
        /// </summary>
        protected global_asax ApplicationInstance {
            get {
                return ((global_asax)(this.Context.ApplicationInstance));
            }
        }
        
        /// <summary>
        /// Exposes the title template; TemplateInstance.Single means the template is instantiated
        /// once and not repeated.
        /// </summary>
        [System.Web.UI.TemplateContainer(typeof(System.Web.Mvc.ViewMasterPage))]
        [System.Web.UI.TemplateInstanceAttribute(System.Web.UI.TemplateInstance.Single)]
        public virtual System.Web.UI.ITemplate Template_titleContent {
            get {
                return this.__Template_titleContent;
            }
            set {
                this.__Template_titleContent = value;
            }
        }
        
        [System.Web.UI.TemplateInstanceAttribute(System.Web.UI.TemplateInstance.Single)]
        [System.Web.UI.TemplateContainer(typeof(System.Web.Mvc.ViewMasterPage))]
        public virtual System.Web.UI.ITemplate Template_specificCSSContent {
            get {
                return this.__Template_specificCSSContent;
            }
            set {
                this.__Template_specificCSSContent = value;
            }
        }
        
        [System.Web.UI.TemplateContainer(typeof(System.Web.Mvc.ViewMasterPage))]
        [System.Web.UI.TemplateInstanceAttribute(System.Web.UI.TemplateInstance.Single)]
        public virtual System.Web.UI.ITemplate Template_userNameContent {
            get {
                return this.__Template_userNameContent;
            }
            set {
                this.__Template_userNameContent = value;
            }
        }
        
        [System.Web.UI.TemplateInstanceAttribute(System.Web.UI.TemplateInstance.Single)]
        [System.Web.UI.TemplateContainer(typeof(System.Web.Mvc.ViewMasterPage))]
        public virtual System.Web.UI.ITemplate Template_mainContent {
            get {
                return this.__Template_mainContent;
            }
            set {
                this.__Template_mainContent = value;
            }
        }
        #region Generated Page Methods
		
        /// <summary>
        /// Meta tag asking Internet Explorer to use its latest rendering mode; it becomes child 0
        /// of the head.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private System.Web.UI.HtmlControls.HtmlMeta __BuildControl__control3() {
            System.Web.UI.HtmlControls.HtmlMeta @__ctrl;
            @__ctrl = new System.Web.UI.HtmlControls.HtmlMeta();
            ((System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("http-equiv", "X-UA-Compatible");
            @__ctrl.Content = "IE=edge";
            return @__ctrl;
        }
        
        /// <summary>
        /// Carries the page's full generic base type name; it is added only as the fallback child
        /// of the title placeholder.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private System.Web.Mvc.ViewType __BuildControl__control5() {
            System.Web.Mvc.ViewType @__ctrl;
            @__ctrl = new System.Web.Mvc.ViewType();
            @__ctrl.TypeName = "System.Web.Mvc.ViewMasterPage<Ralsalia.Web.CvdExplorer.ViewModels.SiteMasterModel>";
            return @__ctrl;
        }
        
        /// <summary>
        /// Builds the title placeholder and chooses between the content page's template and the
        /// default title. Example: a view with no titleContent section leaves the template null, so
        /// the ViewType child and __RendertitleContent are used.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private System.Web.UI.WebControls.ContentPlaceHolder __BuildControltitleContent() {
            System.Web.UI.WebControls.ContentPlaceHolder @__ctrl;
            @__ctrl = new System.Web.UI.WebControls.ContentPlaceHolder();
            this.titleContent = @__ctrl;
            @__ctrl.ID = "titleContent";
            // When ContentTemplates exists, its lookup replaces whatever the property held before,
            // so a value set through Template_titleContent does not survive the build.
            if ((this.ContentTemplates != null)) {
                this.__Template_titleContent = ((System.Web.UI.ITemplate)(this.ContentTemplates["titleContent"]));
            }
            if ((this.__Template_titleContent != null)) {
                this.InstantiateInContentPlaceHolder(@__ctrl, this.__Template_titleContent);
            }
            else {
                // Fallback path: the ViewType becomes child 0, and __RendertitleContent depends on
                // that position.
                System.Web.Mvc.ViewType @__ctrl1;
                @__ctrl1 = this.__BuildControl__control5();
                System.Web.UI.IParserAccessor @__parser;
                @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
                @__parser.AddParsedSubObject(@__ctrl1);
            }
            // The render delegate is set only on the fallback path; with a template, the
            // placeholder renders the instantiated content normally.
            if ((this.__Template_titleContent == null)) {
                @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.__RendertitleContent));
            }
            return @__ctrl;
        }
        
        /// <summary>
        /// Writes the default title: renders child 0, then the admin or normal title text, framed
        /// by whitespace.
        /// </summary>
        private void __RendertitleContent(System.Web.UI.HtmlTextWriter __w, System.Web.UI.Control parameterContainer) {
            __w.Write("\r\n");
            __w.Write("\t\t\t");
            parameterContainer.Controls[0].RenderControl(__w);
            // AdminMode true reads the "adminTitle" key of the "Global" resource set; false reads
            // "title".
            __w.Write((base.Model.AdminMode ? global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Global", "adminTitle", new object[0]) : global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Global", "title", new object[0])));
            __w.Write("\r\n");
            __w.Write("\t\t");
        }
        
        /// <summary>
        /// Builds the title element as whitespace, the title placeholder and whitespace; it sets no
        /// render delegate, so the children render in order.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private System.Web.UI.HtmlControls.HtmlTitle __BuildControl__control4() {
            System.Web.UI.HtmlControls.HtmlTitle @__ctrl;
            @__ctrl = new System.Web.UI.HtmlControls.HtmlTitle();
            System.Web.UI.IParserAccessor @__parser;
            @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            System.Web.UI.LiteralControl @__ctrl1;
            @__ctrl1 = new System.Web.UI.LiteralControl();
            @__ctrl1.Text = "\r\n";
            @__ctrl1.Text += "\t\t";
            @__parser.AddParsedSubObject(@__ctrl1);
            System.Web.UI.WebControls.ContentPlaceHolder @__ctrl2;
            @__ctrl2 = this.__BuildControltitleContent();
            @__parser.AddParsedSubObject(@__ctrl2);
            System.Web.UI.LiteralControl @__ctrl3;
            @__ctrl3 = new System.Web.UI.LiteralControl();
            @__ctrl3.Text = "\r\n";
            @__ctrl3.Text += "\t";
            @__parser.AddParsedSubObject(@__ctrl3);
            return @__ctrl;
        }
        
        /// <summary>
        /// The page-specific stylesheet placeholder has no default content; without a template it
        /// renders nothing.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private System.Web.UI.WebControls.ContentPlaceHolder __BuildControlspecificCSSContent() {
            System.Web.UI.WebControls.ContentPlaceHolder @__ctrl;
            @__ctrl = new System.Web.UI.WebControls.ContentPlaceHolder();
            this.specificCSSContent = @__ctrl;
            @__ctrl.ID = "specificCSSContent";
            if ((this.ContentTemplates != null)) {
                this.__Template_specificCSSContent = ((System.Web.UI.ITemplate)(this.ContentTemplates["specificCSSContent"]));
            }
            if ((this.__Template_specificCSSContent != null)) {
                this.InstantiateInContentPlaceHolder(@__ctrl, this.__Template_specificCSSContent);
            }
            return @__ctrl;
        }
        
        /// <summary>
        /// Meta tag with cache-control set to no-cache, so browsers revalidate instead of using a
        /// stored copy.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private System.Web.UI.HtmlControls.HtmlMeta __BuildControl__control6() {
            System.Web.UI.HtmlControls.HtmlMeta @__ctrl;
            @__ctrl = new System.Web.UI.HtmlControls.HtmlMeta();
            ((System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("http-equiv", "cache-control");
            @__ctrl.Content = "no-cache";
            return @__ctrl;
        }
        
        /// <summary>
        /// Meta tag with expires set to 0, which marks the page as already expired.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private System.Web.UI.HtmlControls.HtmlMeta __BuildControl__control7() {
            System.Web.UI.HtmlControls.HtmlMeta @__ctrl;
            @__ctrl = new System.Web.UI.HtmlControls.HtmlMeta();
            ((System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("http-equiv", "expires");
            @__ctrl.Content = "0";
            return @__ctrl;
        }
        
        /// <summary>
        /// Favicon link; the "~" path is resolved against the application root when it renders.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private System.Web.UI.HtmlControls.HtmlLink __BuildControl__control8() {
            System.Web.UI.HtmlControls.HtmlLink @__ctrl;
            @__ctrl = new System.Web.UI.HtmlControls.HtmlLink();
            ((System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("rel", "icon");
            ((System.Web.UI.IAttributeAccessor)(@__ctrl)).SetAttribute("type", "image/x-icon");
            @__ctrl.Href = "~/Content/Img/favicon.ico";
            return @__ctrl;
        }
        
        /// <summary>
        /// Assembles the head with six children in a fixed order: compatibility meta, title, CSS
        /// placeholder, cache-control meta, expires meta, favicon link. __Render__control2 reads
        /// them by index, so inserting or reordering one shifts every later index.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private System.Web.UI.HtmlControls.HtmlHead __BuildControl__control2() {
            System.Web.UI.HtmlControls.HtmlHead @__ctrl;
            @__ctrl = new System.Web.UI.HtmlControls.HtmlHead("head");
            System.Web.UI.HtmlControls.HtmlMeta @__ctrl1;
            @__ctrl1 = this.__BuildControl__control3();
            System.Web.UI.IParserAccessor @__parser;
            @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(@__ctrl1);
            System.Web.UI.HtmlControls.HtmlTitle @__ctrl2;
            @__ctrl2 = this.__BuildControl__control4();
            @__parser.AddParsedSubObject(@__ctrl2);
            System.Web.UI.WebControls.ContentPlaceHolder @__ctrl4;
            @__ctrl4 = this.__BuildControlspecificCSSContent();
            @__parser.AddParsedSubObject(@__ctrl4);
            System.Web.UI.HtmlControls.HtmlMeta @__ctrl6;
            @__ctrl6 = this.__BuildControl__control6();
            @__parser.AddParsedSubObject(@__ctrl6);
            System.Web.UI.HtmlControls.HtmlMeta @__ctrl7;
            @__ctrl7 = this.__BuildControl__control7();
            @__parser.AddParsedSubObject(@__ctrl7);
            System.Web.UI.HtmlControls.HtmlLink @__ctrl8;
            @__ctrl8 = this.__BuildControl__control8();
            @__parser.AddParsedSubObject(@__ctrl8);
            // Without this delegate the head would render its children plainly and leave out the
            // Site.css link written between them.
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.__Render__control2));
            return @__ctrl;
        }
        
        /// <summary>
        /// Renders the compatibility meta and title, then writes the site stylesheet link before
        /// the page-specific CSS. This lets page styles override site styles. The remaining meta
        /// tags and the icon follow.
        /// </summary>
        private void __Render__control2(System.Web.UI.HtmlTextWriter __w, System.Web.UI.Control parameterContainer) {
            parameterContainer.Controls[0].RenderControl(__w);
            parameterContainer.Controls[1].RenderControl(__w);
            __w.Write("\r\n    <link rel=\"Stylesheet\" type=\"text/css\" href=\"");
            // Url.Content turns the app-relative path into one the browser can request, even when
            // the site is hosted under a virtual directory.
            __w.Write(base.Url.Content("~/Content/Site.css"));
            __w.Write("\" />\r\n    ");
            parameterContainer.Controls[2].RenderControl(__w);
            parameterContainer.Controls[3].RenderControl(__w);
            parameterContainer.Controls[4].RenderControl(__w);
            parameterContainer.Controls[5].RenderControl(__w);
        }
        
        /// <summary>
        /// Builds the user-name area of the header; empty unless the content page supplies a
        /// template.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private System.Web.UI.WebControls.ContentPlaceHolder __BuildControluserNameContent() {
            System.Web.UI.WebControls.ContentPlaceHolder @__ctrl;
            @__ctrl = new System.Web.UI.WebControls.ContentPlaceHolder();
            this.userNameContent = @__ctrl;
            @__ctrl.ID = "userNameContent";
            if ((this.ContentTemplates != null)) {
                this.__Template_userNameContent = ((System.Web.UI.ITemplate)(this.ContentTemplates["userNameContent"]));
            }
            if ((this.__Template_userNameContent != null)) {
                this.InstantiateInContentPlaceHolder(@__ctrl, this.__Template_userNameContent);
            }
            return @__ctrl;
        }
        
        /// <summary>
        /// Builds the main body placeholder; it becomes child 2 of the page and is rendered inside
        /// the main div.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private System.Web.UI.WebControls.ContentPlaceHolder __BuildControlmainContent() {
            System.Web.UI.WebControls.ContentPlaceHolder @__ctrl;
            @__ctrl = new System.Web.UI.WebControls.ContentPlaceHolder();
            this.mainContent = @__ctrl;
            @__ctrl.ID = "mainContent";
            if ((this.ContentTemplates != null)) {
                this.__Template_mainContent = ((System.Web.UI.ITemplate)(this.ContentTemplates["mainContent"]));
            }
            if ((this.__Template_mainContent != null)) {
                this.InstantiateInContentPlaceHolder(@__ctrl, this.__Template_mainContent);
            }
            return @__ctrl;
        }
        
        /// <summary>
        /// Adds the head, user-name placeholder and main placeholder as children 0, 1 and 2, the
        /// indices __Render__control1 uses, then installs that delegate to write the surrounding
        /// HTML.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void __BuildControlTree(views_shared_master_site_master @__ctrl) {
            System.Web.UI.HtmlControls.HtmlHead @__ctrl1;
            @__ctrl1 = this.__BuildControl__control2();
            System.Web.UI.IParserAccessor @__parser;
            @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(@__ctrl1);
            System.Web.UI.WebControls.ContentPlaceHolder @__ctrl2;
            @__ctrl2 = this.__BuildControluserNameContent();
            @__parser.AddParsedSubObject(@__ctrl2);
            System.Web.UI.WebControls.ContentPlaceHolder @__ctrl3;
            @__ctrl3 = this.__BuildControlmainContent();
            @__parser.AddParsedSubObject(@__ctrl3);
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.__Render__control1));
        }
        
        /// <summary>
        /// Writes the XHTML Strict doctype and html element, renders the head, then the body frame
        /// with header, main area and footer.
        /// </summary>
        private void __Render__control1(System.Web.UI.HtmlTextWriter __w, System.Web.UI.Control parameterContainer) {
            __w.Write("\r\n");
            __w.Write("\r\n<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.o" +
                    "rg/TR/xhtml1/DTD/xhtml1-strict.dtd\">\r\n<html xmlns=\"http://www.w3.org/1999/xhtml\"" +
                    ">\r\n");
            parameterContainer.Controls[0].RenderControl(__w);
            __w.Write("\r\n");
            // The heading that follows sits inside an HTML comment, so browsers do not show it,
            // but the link and resource lookups below are still run on each render.
            __w.Write("\r\n<body>\r\n    <div class=\"bg-img\">\r\n    <div class=\"page\">\r\n        <div id=\"" +
                    "header\">\r\n\t\t\t<div id=\"mainLogo\"> </div>\r\n            <!--\r\n\t\t\t<h1 class" +
                    "=\"Title\">");
            // Builds a link to the Navigation ListCvds action, with the admin or normal title as
            // its text.
            __w.Write(global::System.Web.Mvc.T4Extensions.ActionLink(this.Html, (base.Model.AdminMode ? global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Global", "adminTitle", new object[0]) : global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Global", "title", new object[0])), global::MVC.Navigation.ListCvds()));
            __w.Write("</h1>\r\n            -->\r\n\t\t\t");
            // User-name placeholder, rendered in the header next to the logo div.
            parameterContainer.Controls[1].RenderControl(__w);
            __w.Write("\r\n        </div>\r\n\r\n        <div id=\"main\">\r\n            ");
            parameterContainer.Controls[2].RenderControl(__w);
            __w.Write("\r\n\t\t\t<div id=\"footer\">\r\n\t\t\t\t");
            // Footer text comes from GetFooterString, chosen by AdminMode.
            __w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetFooterString(base.Model.AdminMode));
            __w.Write(" \r\n\t\t\t</div>             \r\n        </div>      \r\n    </div>\r\n\t<br style=\"cl" +
                    "ear:both;\"/>\r\n     </div>\r\n</body>\r\n</html>\r\n");
        }
        #endregion
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            this.__BuildControlTree(this);
        }
    }
}
#pragma warning restore 1591
