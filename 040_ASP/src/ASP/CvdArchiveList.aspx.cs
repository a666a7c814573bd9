/*
 * Renders the archive list for one Cvd inside the Site.Master layout. FrameworkInitialize builds
 * the control tree, which maps three content placeholders to builders, and each builder attaches a
 * render delegate that writes its part of the HTML straight from the model. The main delegate
 * writes one table row per entry in Model.Archives. Each row links to a versioned archive, or to
 * the current listing when MachineVersion is null. The first constructor call loads the string
 * resource and file dependencies into static fields that later instances reuse, and rendering
 * needs Model, Html and Url set for the current request.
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
    /// A view page typed to CvdArchiveListPresentationModel. IRequiresSessionState gives the
    /// request read-write session access, and IHttpHandler lets the page serve a request through
    /// ProcessRequest.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", Justification="For ASP.NET compilation.")]
    [global::System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    public class views_navigation_cvdarchivelist_aspx : global::System.Web.Mvc.ViewPage<global::Ralsalia.Web.CvdExplorer.ViewModels.CvdArchiveListPresentationModel>, global::System.Web.SessionState.IRequiresSessionState, global::System.Web.IHttpHandler {
        
        #region Any framework code of the current file

        /// <summary>
        /// Static, so it is shared by every instance of this page type. Once it is true,
        /// constructors skip reloading the string resource and the dependency list.
        /// </summary>
        private static bool __initialized;

        /// <summary>
        /// Loaded once, then attached to every instance by SetStringResourcePointer in
        /// FrameworkInitialize.
        /// </summary>
        private static object @__stringResource;
        
        /// <summary>
        /// Holds this view and Site.Master as wrapped dependencies, built once and registered on
        /// each instance in FrameworkInitialize.
        /// </summary>
        private static object @__fileDependencies;

        [global::System.Diagnostics.DebuggerNonUserCode()]
        public views_navigation_cvdarchivelist_aspx() {
            // The same path heads the dependency list below, next to the master page that the view
            // is laid out in.
            this.AppRelativeVirtualPath = "~/Views/Navigation/CvdArchiveList.aspx";
            if ((global::ASP.views_navigation_cvdarchivelist_aspx.__initialized == false)) {
                global::ASP.views_navigation_cvdarchivelist_aspx.__stringResource = this.ReadStringResource();
                global::ASP.views_navigation_cvdarchivelist_aspx.__fileDependencies = this.GetWrappedFileDependencies(new string[] {
                        "~/Views/Navigation/CvdArchiveList.aspx",
                        "~/Views/Shared/Master/Site.Master"});
                global::ASP.views_navigation_cvdarchivelist_aspx.__initialized = true;
            }
        }

        /// <summary>
        /// A plain cast of Context.Profile, so a profile of any other type throws
        /// InvalidCastException here.
        /// </summary>
        protected global::System.Web.Profile.DefaultProfile Profile {
            get {
                return ((global::System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }

        /// <summary>
        /// The application object typed as this site's global_asax class, so members of
        /// MvcApplication can be reached without a cast.
        /// </summary>
        protected global::ASP.global_asax ApplicationInstance {
            get {
                return ((global::ASP.global_asax)(this.Context.ApplicationInstance));
            }
        }

        #endregion

        /// <summary>
        /// Creates no child controls and only hands rendering of the specificCSSContent placeholder
        /// to __RenderheadContent.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlheadContent(global::System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderheadContent));
        }

        /// <summary>
        /// Adds this view's stylesheet, whose URL comes from Links.Content.Navigation_css, to the
        /// master page's head area.
        /// </summary>
        private void @__RenderheadContent(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n    <link rel=\"Stylesheet\" type=\"text/css\" href=\"");
            @__w.Write(Links.Content.Navigation_css);
            @__w.Write("\" />\r\n");
        }

        [global::System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControluserName(global::System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderuserName));
        }

        /// <summary>
        /// Writes the user name, HTML-encoded, and then a logout link whose text is the Login
        /// "logout" resource and whose target is the Login.Logout action.
        /// </summary>
        private void @__RenderuserName(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n\t<div class=\"loggedInUser\"><span class=\"userName\">");
            @__w.Write(this.Html.Encode(this.Model.UserName));
            @__w.Write("</span>");
            @__w.Write(global::System.Web.Mvc.T4Extensions.ActionLink(this.Html, global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Login", "logout"), global::MVC.Login.Logout()));
            @__w.Write("</div>\r\n");
        }

        [global::System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlmain(global::System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Rendermain));
        }

        /// <summary>
        /// Writes a header naming the Cvd, the column headings, one row per archive, and finally a
        /// line showing Model.TimeZone.
        /// </summary>
        private void @__Rendermain(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n\t<div id=\"cvdInfo\">\r\n\t<table class=\"list\">\r\n\t\t<thead>\r\n\t\t\t<tr>\r\n\t\t\t\t<th colspan=\"4\">\r\n\t\t\t\t\t\t<div id=\"navigationElements\">\r\n\t\t\t\t\t<div>");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "computerName"));
            @__w.Write(": <span id=\"cvdName\">\r\n\t\t\t\t\t\t");
            // With HasMoreCvds set, the Cvd name links back to ListCvds so another Cvd can be
            // picked. Otherwise the name is written as encoded text with no link.
            if (this.Model.HasMoreCvds) {
                @__w.Write(global::System.Web.Mvc.T4Extensions.ActionLink(this.Html, this.Model.CvdName, global::MVC.Navigation.ListCvds()));
                @__w.Write("\r\n\t\t\t\t\t\t");
            }
            else {
                @__w.Write(this.Html.Encode(this.Model.CvdName));
            }
            @__w.Write("\r\n\t\t\t\t\t</span>\r\n\t\t</div>\r\n\t</div>\r\n\r\n\t\t\t\t</th>\r\n\t\t\t</tr>\r\n\t\t\t<tr>\r\n\t\t\t\t<th scope=\"col\" class=\"path\">");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "archive"));
            @__w.Write("</th>\r\n\t\t\t\t<th scope=\"col\" class=\"collog\">");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "totalSize"));
            @__w.Write("</th>\r\n\t\t\t\t<th scope=\"col\" class=\"buffer\"></th>\r\n\t\t\t</tr>\r\n\t\t</thead>\r\n\t\t<tbody id=\"archiveListContents\">\r\n\t\t\t");
            // alt flips before each row is written. The first archive makes alt true and gets
            // "row0", the second gets "row1", and the pattern repeats.
            bool alt = false;
            foreach (global::Ralsalia.Common.SerializedObjects.ExtendedArchiveInfo archive in this.Model.Archives) {
                alt = !alt;
                string rowClass = "row" + (alt ? 0 : 1);
                @__w.Write("\r\n\t\t\t<tr class=\"");
                @__w.Write(rowClass);
                @__w.Write("\" qe=\"");
                // The qe attribute holds the version string, or "latest" when MachineVersion is
                // null, the same case that picks the link target below.
                @__w.Write((archive.MachineVersion != null) ?  archive.MachineVersion.ToString() : "latest");
                @__w.Write("\">\r\n\t\t\t\t<td class=\"path folderPath\">\r\n\t\t\t\t    ");
                string linkUrl;
                // A versioned archive links to ArchiveList for that version, and the null-version
                // case links to the plain List action for the Cvd. Both calls pass an empty string
                // as their last argument.
                if (archive.MachineVersion != null) {
                    linkUrl = this.Url.Action(global::MVC.Navigation.ArchiveList(this.Model.CvdId, archive.MachineVersion.ToString(), ""));
                } else {
                    linkUrl = this.Url.Action(global::MVC.Navigation.List(this.Model.CvdId, ""));
                }
                @__w.Write("\r\n\t\t\t\t\t<a href=\"");
                @__w.Write(linkUrl);
                @__w.Write("\">");
                // The archive time is formatted with the user's culture before encoding, so date
                // order and separators follow that culture.
                @__w.Write(this.Html.Encode(archive.ArchiveTime.ToString(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetUserCulture())));
                @__w.Write("</a>\r\n\t\t\t\t</td>\r\n\t\t\t\t<td class=\"size\">");
                // Passes 1073741824, which is 1024 to the third power, together with
                // SizeUtils.GBStr when formatting the size.
                @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.SizeUtils.GetReadableSize(archive.Size, 1073741824L, global::Ralsalia.Web.CvdExplorer.Controllers.SizeUtils.GBStr));
                @__w.Write("</td>\r\n\t\t\t\t<td class=\"buffer\"></td>\r\n\t\t\t</tr>\r\n\t\t\t");
            }
            @__w.Write("\t\t\t\t\t\t\t\t\t\r\n\t\t</tbody>\r\n\t</table>\r\n\t</div>\r\n\t<div class=\"snapshotInfo\">\r\n\t");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "timeZone"));
            @__w.Write(": <span>");
            @__w.Write(this.Model.TimeZone);
            @__w.Write("</span>\r\n\t</div>\r\n");
        }

        /// <summary>
        /// The content names must match ContentPlaceHolder IDs in Site.Master, or ASP.NET rejects
        /// the page. InitializeCulture runs before any template is added.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlTree(global::ASP.views_navigation_cvdarchivelist_aspx @__ctrl) {
            @__ctrl.MasterPageFile = "~/Views/Shared/Master/Site.Master";
            this.InitializeCulture();
            this.AddContentTemplate("specificCSSContent", new System.Web.UI.CompiledTemplateBuilder(@__BuildControlheadContent));
            this.AddContentTemplate("userNameContent", new System.Web.UI.CompiledTemplateBuilder(@__BuildControluserName));
            this.AddContentTemplate("mainContent", new System.Web.UI.CompiledTemplateBuilder(@__BuildControlmain));
            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            // These literals hold the whitespace between the Content blocks in the markup.
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n"));
        }

        /// <summary>
        /// Runs base initialization first, then attaches the shared string resource, builds the
        /// tree, and last registers the file dependencies that the constructor loaded.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            base.SetStringResourcePointer(global::ASP.views_navigation_cvdarchivelist_aspx.@__stringResource, 0);
            this.@__BuildControlTree(this);
            this.AddWrappedFileDependencies(global::ASP.views_navigation_cvdarchivelist_aspx.@__fileDependencies);
        }

        /// <summary>
        /// Returns a fixed value for this page type, which Page uses when it checks view state.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public override int GetTypeHashCode() {
            return 1101763944;
        }

        /// <summary>
        /// The IHttpHandler entry point, which passes straight to Page.ProcessRequest to run the
        /// page lifecycle.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public virtual void ProcessRequest(System.Web.HttpContext context) {
            base.ProcessRequest(context);
        }
    }
}
