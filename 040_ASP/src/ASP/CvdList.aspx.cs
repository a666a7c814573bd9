/*
 * Renders the Cvd list view inside Site.Master, with the same three content placeholders and the
 * same one-time static setup as the other navigation views. The main delegate shows two
 * independent parts. Admins get a user search form that posts back to ListCvds, and when
 * ShowCvdList is set there is a table with one row per ExtendedCvdInfo-like entry in
 * Model.CvdList. Each row links to the List action for that Cvd, shows its id and size, and uses
 * AddArchive to mark archived Cvds beside their name.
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
    /// A view page typed to CvdListPresentationModel, with session access through
    /// IRequiresSessionState and request handling through IHttpHandler.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", Justification="For ASP.NET compilation.")]
    [global::System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    public class views_navigation_cvdlist_aspx : global::System.Web.Mvc.ViewPage<global::Ralsalia.Web.CvdExplorer.ViewModels.CvdListPresentationModel>, global::System.Web.SessionState.IRequiresSessionState, global::System.Web.IHttpHandler {
        
        #region Any framework code of the current file

        /// <summary>
        /// Static and shared by all instances, so the resource and dependency loading in the
        /// constructor happens only while it is false.
        /// </summary>
        private static bool __initialized;

        /// <summary>
        /// Read in the first constructor call and attached to each instance in FrameworkInitialize.
        /// </summary>
        private static object @__stringResource;
        
        /// <summary>
        /// Lists this view and Site.Master, and is registered on every instance in
        /// FrameworkInitialize.
        /// </summary>
        private static object @__fileDependencies;

/// <summary>
/// Builds the suffix shown after a Cvd name. It returns an empty string when isArchive is false.
/// Otherwise it returns a space plus the "archived" resource in parentheses: a resource text X
/// gives " (X)".
/// </summary>
private string AddArchive(bool isArchive) {
	if (!isArchive) {
		return "";
	}
	
	return " (" + global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "archived") + ")"; 
}

        [global::System.Diagnostics.DebuggerNonUserCode()]
        public views_navigation_cvdlist_aspx() {
            this.AppRelativeVirtualPath = "~/Views/Navigation/CvdList.aspx";
            if ((global::ASP.views_navigation_cvdlist_aspx.__initialized == false)) {
                global::ASP.views_navigation_cvdlist_aspx.__stringResource = this.ReadStringResource();
                global::ASP.views_navigation_cvdlist_aspx.__fileDependencies = this.GetWrappedFileDependencies(new string[] {
                        "~/Views/Navigation/CvdList.aspx",
                        "~/Views/Shared/Master/Site.Master"});
                global::ASP.views_navigation_cvdlist_aspx.__initialized = true;
            }
        }

        /// <summary>
        /// A plain cast of Context.Profile to DefaultProfile, which throws if the configured
        /// profile is of another type.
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
        /// Only attaches __RenderheadContent as the renderer for the specificCSSContent
        /// placeholder.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlheadContent(global::System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderheadContent));
        }

        /// <summary>
        /// Puts this view's stylesheet link into the master page's head area.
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
        /// Writes the encoded user name and a logout link to the Login.Logout action.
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
        /// The admin search form and the Cvd table each depend on their own flag, so either one,
        /// both, or neither may appear.
        /// </summary>
        private void @__Rendermain(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n\t");
            // Only admins get the search form, and non-admins see at most the list.
            if (this.Model.AdminMode) {
            // The form posts to the ListCvds action, which shows this view. The hidden filterType
            // field below always fixes the search to user names.
            @__w.Write("\r\n\t<div>\r\n\t\t<form id=\"searchBox\" method=\"post\" action=\"");
            @__w.Write(this.Url.Action(global::MVC.Navigation.ListCvds()));
            @__w.Write("\">\r\n\t\t\t<table>\r\n\t\t\t<tr>\r\n\t\t\t\t<td><input type=\"text\" name=\"searchString\" value=\"");
            // The previous search text is written back HTML-encoded, so quotes in it cannot close
            // the value attribute.
            @__w.Write(this.Html.Encode(this.Model.SearchString));
            @__w.Write("\"/></td>\r\n\t\t\t\t<td><input id=\"searchSubmit\" type=\"submit\" value=\"");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Global", "saerchUser"));
            @__w.Write("\" /></td>\r\n\t\t\t</tr>\r\n\t\t\t</table>\r\n\t\t\t<input type=\"hidden\" name=\"filterType\" value=\"");
            @__w.Write("userName");
            @__w.Write("\" />\r\n\t\t</form>\r\n\t</div>\r\n\t");
            }
            // Checked on its own, so an admin page can show the search form with no table, for
            // example before any search has run.
            if (this.Model.ShowCvdList) {
            @__w.Write("\r\n\t<div id=\"cvdInfo\">\r\n\t\t<table class=\"list\">\r\n\t\t\t<thead>\r\n\t\t\t\t<tr>\r\n\t\t\t\t\t<td colspan=\"4\" style=\"font-weight: bold;\">\r\n\t\t\t\t\t\t<div id=\"navigationElements\">\r\n\t\t\t\t\t\t\t<div><span id=\"cvdList\">");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "cvdList"));
            @__w.Write("</span></div>\r\n\t\t\t\t\t\t</div>\r\n\t\t\t\t\t</td>\r\n\t\t\t\t</tr>\r\n\t\t\t\t<tr>\r\n\t\t\t\t\t<th scope=\"col\" class=\"path\">");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "name"));
            @__w.Write("</th>\r\n\t\t\t\t\t<th scope=\"col\" class=\"collog\">");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "cvd"));
            @__w.Write("</th>\r\n\t\t\t\t\t<th scope=\"col\" class=\"collog\">");
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "totalSize"));
            @__w.Write("</th>\r\n\t\t\t\t\t<th scope=\"col\" class=\"buffer\"></th>\r\n\t\t\t\t</tr>\r\n\t\t\t</thead>\r\n\t\t\t<tbody id=\"cvdListContents\">\r\n\t\t\t\r\n\t\t\t\t");
            // alt flips before each row, so the first Cvd gets "row0", the second "row1", and so
            // on.
            bool alt = false;
            foreach (global::Ralsalia.Management.Common.ExplorerCvdInfo cvd in this.Model.CvdList) {
            alt = !alt;
            string rowClass = "row" + (alt ? 0 : 1);
            @__w.Write("\r\n\t\t\t\t<tr class=\"");
            @__w.Write(rowClass);
            @__w.Write("\">\r\n\t\t\t\t\t<td class=\"path folderPath\">\r\n\t\t\t\t\t\t");
            // Each name links to the List action for that Cvd id, with an empty string as the
            // second argument.
            string linkUrl = this.Url.Action(global::MVC.Navigation.List(cvd.Id, ""));
            @__w.Write("\r\n\t\t\t\t\t\t<a href=\"");
            @__w.Write(linkUrl);
            @__w.Write("\">");
            // Only the name goes through Html.Encode, and AddArchive's suffix is added after
            // encoding.
            @__w.Write(this.Html.Encode(cvd.Name) + AddArchive(cvd.Archived));
            @__w.Write("</a>\r\n\t\t\t\t\t</td>\r\n\t\t\t\t\t<td class=\"size\">");
            @__w.Write(cvd.Id);
            @__w.Write("</td>\r\n\t\t\t\t\t<td class=\"size\">");
            // Formats the size with the unit 1073741824 (1024 to the third power) and
            // SizeUtils.GBStr, the same way as the archive list view.
            @__w.Write(global::Ralsalia.Web.CvdExplorer.Controllers.SizeUtils.GetReadableSize(cvd.Size, 1073741824L, global::Ralsalia.Web.CvdExplorer.Controllers.SizeUtils.GBStr));
            @__w.Write("</td>\r\n\t\t\t\t\t<td class=\"buffer\"></td>\r\n\t\t\t\t</tr>\r\n\t\t\t\t");
            }
            @__w.Write("\t\t\t\t\t\t\t\t\t\r\n\t\t\t</tbody>\r\n\t\t</table>\r\n\t</div>\r\n\t");
            }
        }

        /// <summary>
        /// Sets Site.Master as the master page and binds the three content names, which must match
        /// ContentPlaceHolder IDs there. The literals hold the whitespace between the Content
        /// blocks.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlTree(global::ASP.views_navigation_cvdlist_aspx @__ctrl) {
            @__ctrl.MasterPageFile = "~/Views/Shared/Master/Site.Master";
            this.InitializeCulture();
            this.AddContentTemplate("specificCSSContent", new System.Web.UI.CompiledTemplateBuilder(@__BuildControlheadContent));
            this.AddContentTemplate("userNameContent", new System.Web.UI.CompiledTemplateBuilder(@__BuildControluserName));
            this.AddContentTemplate("mainContent", new System.Web.UI.CompiledTemplateBuilder(@__BuildControlmain));
            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n"));
        }

        /// <summary>
        /// Attaches the shared string resource before building the tree, then registers the
        /// dependencies that the constructor loaded.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            base.SetStringResourcePointer(global::ASP.views_navigation_cvdlist_aspx.@__stringResource, 0);
            this.@__BuildControlTree(this);
            this.AddWrappedFileDependencies(global::ASP.views_navigation_cvdlist_aspx.@__fileDependencies);
        }

        /// <summary>
        /// A fixed value for this page type that Page uses when it checks view state.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public override int GetTypeHashCode() {
            return 216189143;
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
