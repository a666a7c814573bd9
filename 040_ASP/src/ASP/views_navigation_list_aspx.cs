/*
 * Renders a file-browser page for one CvdPresentationModel: a stylesheet link, the signed-in user
 * with a logout link, and a main area with a breadcrumb trail, a table of directories and then
 * files, client-side selection and batch-download script, and a footer naming the content time and
 * version. The constructor fills three static fields once, and FrameworkInitialize then uses them.
 * It builds the control tree, which registers three content templates. Each template's build
 * method attaches a render delegate that writes HTML straight to the writer. Throughout, whether
 * Model.ArchiveVersion is null decides between the live routes and the archive routes, which also
 * carry the version.
 */
namespace ASP {
    using Ralsalia.Web.CvdExplorer.ViewModels;
    using System.Web;
    using System.Web.Mvc;
    
    
    /// <summary>
    /// Strongly typed page over CvdPresentationModel, so Model, Html and Url are available in every
    /// render method. IRequiresSessionState makes session state available to the request, and
    /// ProcessRequest lets the class serve requests as a handler.
    /// </summary>
    public class views_navigation_list_aspx : System.Web.Mvc.ViewPage<CvdPresentationModel>, System.Web.SessionState.IRequiresSessionState, System.Web.IHttpHandler {
        
        /// <summary>
        /// Shared by all instances. After the first constructor sets it, later instances reuse the
        /// string resource and dependency list instead of reading them again.
        /// </summary>
        private static bool @__initialized;
        
        /// <summary>
        /// Filled once from ReadStringResource and handed to SetStringResourcePointer in
        /// FrameworkInitialize.
        /// </summary>
        private static object @__stringResource;
        
        /// <summary>
        /// Wrapped list of files the page depends on, built once in the constructor and attached to
        /// each instance in FrameworkInitialize.
        /// </summary>
        private static object @__fileDependencies;
        
        [System.Diagnostics.DebuggerNonUserCode()]
        public views_navigation_list_aspx() {
            // Set on every instance before the static guard, so each page knows its own virtual
            // path even when the statics are already filled.
            this.AppRelativeVirtualPath = "~/Views/Navigation/List.aspx";
            if ((@__initialized == false)) {
                @__stringResource = this.ReadStringResource();
                // Two dependencies: this page and the master page named in __BuildControlTree.
                // Both paths must change together if either file moves.
                string[] dependencies = new string[2];
                dependencies[0] = "~/Views/Navigation/List.aspx";
                dependencies[1] = "~/Views/Shared/Master/Site.Master";
                @__fileDependencies = this.GetWrappedFileDependencies(dependencies);
                @__initialized = true;
            }
        }
        
        /// <summary>
        /// Typed view of Context.Profile; the cast assumes the profile object is a DefaultProfile.
        /// </summary>
        protected System.Web.Profile.DefaultProfile Profile {
            get {
                return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
        
        /// <summary>
        /// Typed view of the application instance; the cast assumes it is the application's
        /// global_asax class.
        /// </summary>
        protected global_asax ApplicationInstance {
            get {
                return ((global_asax)(this.Context.ApplicationInstance));
            }
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlheadContent(System.Web.UI.Control @__ctrl) {
            // Instead of adding child controls, the container gets a render delegate, so the
            // stylesheet link is written only when the container renders.
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderheadContent));
        }
        
        /// <summary>
        /// Fills the "specificCSSContent" placeholder with a single stylesheet link whose href
        /// comes from Links.Content.Navigation_css.
        /// </summary>
        private void @__RenderheadContent(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n	<link rel=\"Stylesheet\" type=\"text/css\" href=\"");
            
            #line 5 "C:\Views\Navigation\List.aspx"
            @__w.Write(Links.Content.Navigation_css);
            
            #line default
            #line hidden
            @__w.Write("\" />\r\n");
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControluserName(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__RenderuserName));
        }
        
        /// <summary>
        /// Fills the "userNameContent" placeholder. The user name is HTML-encoded, and the logout
        /// link text comes from the "Login"/"logout" resource.
        /// </summary>
        private void @__RenderuserName(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            @__w.Write("\r\n	<div class=\"loggedInUser\">\r\n		<span class=\"userName\">\r\n			");
            
            #line 10 "C:\Views\Navigation\List.aspx"
            @__w.Write(Html.Encode(Model.UserName));
            
            #line default
            #line hidden
            @__w.Write("</span>");
            
            #line 11 "C:\Views\Navigation\List.aspx"
            @__w.Write(Html.ActionLink(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Login", "logout"), MVC.Login.Logout()));
            
            #line default
            #line hidden
            @__w.Write("</div>\r\n");
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlmain(System.Web.UI.Control @__ctrl) {
            @__ctrl.SetRenderMethodDelegate(new System.Web.UI.RenderMethod(this.@__Rendermain));
        }
        
        /// <summary>
        /// Fills the "mainContent" placeholder. Local values computed here (the two batch URLs and
        /// the three selection templates) are written both into the inline script and into the
        /// form, so the script and the markup must stay in this order inside one method.
        /// </summary>
        private void @__Rendermain(System.Web.UI.HtmlTextWriter @__w, System.Web.UI.Control parameterContainer) {
            // The message area starts hidden; it is placed before the crumb trail and the table.
            @__w.Write("\r\n	<div id=\"warningDiv\" class=\"messageArea\" style=\"display:none\">\r\n	</div>\r\n    <div class=\"crumbTrailRight\">\r\n		<a href=\"");
            
            #line 25 "C:\Views\Navigation\List.aspx"
            // Link to the other archives of this CVD, built from the application-relative path
            // plus Model.CvdId.Id.
            @__w.Write(Url.Content("~/Archives/" + Model.CvdId.Id));
            
            #line default
            #line hidden
            @__w.Write("\">\r\n			<img src=\"");
            
            #line 26 "C:\Views\Navigation\List.aspx"
            @__w.Write(Url.Content("~/Content/Img/time.png"));
            
            #line default
            #line hidden
            @__w.Write("\" alt=\"Snapshots\" class=\"clock\" />\r\n			");
            
            #line 27 "C:\Views\Navigation\List.aspx"
            @__w.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "otherArchives"));
            
            #line default
            #line hidden
            @__w.Write("\r\n		</a>\r\n	</div>\r\n		");
            
            #line 30 "C:\Views\Navigation\List.aspx"
            
                // The live and archive branches each assign both URLs. With ArchiveVersion null
                // only longCvdId is routed; otherwise archiveVersion is added, so every batch
                // action stays on the same snapshot the page shows.
                string batchDownloadURL = null;
                string batchEncryptedURL = null;
                if (Model.ArchiveVersion == null)
                {
                    batchDownloadURL = Url.Action("BatchDownload", "Navigation", new { longCvdId = Model.CvdId.Id });
                    batchEncryptedURL = Url.Action("CheckEFS", "Navigation", new { longCvdId = Model.CvdId.Id });
                }
                else
                {
                    batchDownloadURL = Url.Action("ArchiveBatchDownload", "Navigation", new { archiveVersion = Model.ArchiveVersion, longCvdId = Model.CvdId.Id });
                    batchEncryptedURL = Url.Action("ArchiveCheckEFS", "Navigation", new { archiveVersion = Model.ArchiveVersion, longCvdId = Model.CvdId.Id });
                }

                // These three texts serve as client-side templates. Their "{0}" and "{1}"
                // placeholders are replaced in refreshSelection by the directory and file counts,
                // so translations must keep those markers.
                string fileSelected = Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "fileSelected");
                string folderSelected = Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "folderSelected");
                string fileFolderSelected = Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "fileFolderSelected");

            
            #line default
            #line hidden
            // The confirmation text is placed inside a single-quoted script string.
            // confirmDownload returns the user's choice, and callers cancel on false.
            @__w.Write("\r\n		<script type=\"text/javascript\">\r\n			function confirmDownload()\r\n			{\r\n				return confirm('");
            
            #line 49 "C:\Views\Navigation\List.aspx"
            @__w.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "downloadDecryptedConfirm"));
            
            #line default
            #line hidden
            // batchDownload stops with an alert unless the form's selectedFile counter is above
            // zero. If any checked box has class exactly "selectFile efs", it asks once for
            // confirmation. It then escapes each checked value, skipping the select-all box, and
            // navigates with repeated parameters; for example, checked "x" and "y" give
            // "?path=x&path=y" appended to batchDownloadURL.
            @__w.Write("');\r\n			}\r\n			\r\n			function onListLoad()\r\n			{\r\n				\r\n			}\r\n			\r\n			function batchDownload()\r\n			{\r\n				var form = document.frmTable;\r\n				if (!(form.selectedFile > 0))\r\n				{\r\n					alert('");
            @__w.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "downloadNoSelection"));
            @__w.Write("');\r\n					return false;\r\n				}\r\n				for (var i = 0; i < form.path.length; i++)\r\n				{\r\n					if (form.path[i].checked == true &&\r\n							form.path[i].getAttribute(\"class\") == \"selectFile efs\")\r\n					{\r\n						if (!confirmDownload())\r\n							return false;\r\n						break;\r\n					}\r\n				}\r\n				\r\n				var pathList = [];\r\n				for (var i = 0; i < form.path.length; i++)\r\n				{	\r\n					if (form.path[i].checked == true && form.path[i].getAttribute(\"class\") != \"action_selectAllCheckBox\")\r\n					{\r\n						pathList.push(escape(form.path[i].value));\r\n					}\r\n				}\r\n				if (pathList.length > 0)\r\n				{\r\n					window.location.href = \"");
            @__w.Write(batchDownloadURL);
            // batchCheckEFS posts the same path list to batchEncryptedURL and disables the menu.
            // It passes the JSON reply through a zero-delay timeout to processEFSResponse. There,
            // status 0 updates the checkbox classes and then submits, status 1 submits at once,
            // and status 2 alerts the server's message. processEFSResults matches each returned
            // key against the escaped checkbox values and swaps the class between "selectFile" and
            // "selectFile efs" according to the returned boolean. Every submit posts frmTable to
            // the form action written below.
            @__w.Write("?path=\" + pathList.join(\"&path=\");\r\n				}\r\n			}\r\n			\r\n			\r\n			function batchCheckEFS()\r\n			{\r\n				var form = document.frmTable;\r\n				if (form.selectedFile > 0)\r\n				{\r\n					var pathList = [];\r\n					for (var i = 0; i < form.path.length; i++)\r\n					{	\r\n						if (form.path[i].checked == true && form.path[i].getAttribute(\"class\") != \"action_selectAllCheckBox\")\r\n						{\r\n							pathList.push(escape(form.path[i].value));\r\n						}\r\n					}\r\n					var url = \"");
            @__w.Write(batchEncryptedURL);
            @__w.Write("\";\r\n					var data = \"path=\" + pathList.join(\"&path=\");\r\n					showMessage('");
            @__w.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "checkingEFS"));
            @__w.Write("');\r\n					disableMenu();\r\n					$.post(\r\n						url, 			// URL\r\n						data, 		// POST params\r\n						function (response) {window.setTimeout(function() { window.processEFSResponse(response); }, 0)}, 	// callback function\r\n						\"json\"			// response type\r\n					);\r\n				}\r\n			}\r\n			\r\n			function processEFSResponse(response)\r\n			{\r\n				enableMenu();\r\n				jQuery(\"#lblMessage\").html(\"\");\r\n				switch(\r\n					response.status\r\n				){\r\n					case 0:\r\n						processEFSResults(response.files);\r\n						break;\r\n					case 1:\r\n						document.frmTable.submit();\r\n						break;\r\n					case 2:\r\n						alert(response.message);\r\n						break;\r\n				}\r\n			}\r\n			\r\n			function processEFSResults(results)\r\n			{\r\n				\r\n				for (u in results)\r\n				{\r\n					//"  +
                    "document.getElementById(\"dirContents\")\r\n					for (var i = 0; i < document.frmTable.path.length; i++)\r\n					{\r\n						if (escape(document.frmTable.path[i].value) == unescape(u))\r\n						{\r\n							var attr = document.frmTable.path[i].getAttribute(\"class\");\r\n							if (results[u] == false)\r\n							{	\r\n								if (attr == \"selectFile efs\")\r\n									document.frmTable.path[i].setAttribute(\"class\", \"selectFile\");\r\n							}\r\n							else\r\n							{	\r\n								if (attr == \"selectFile\")\r\n									document.frmTable.path[i].setAttribute(\"class\", \"selectFile efs\");\r\n							}\r\n							break;\r\n						}\r\n					}\r\n				}\r\n				document.frmTable.submit();\r\n			}\r\n			\r\n			function refreshSelection()\r\n "+
                    "			{\r\n				var form = document.frmTable;\r\n				var colSelection = document.getElementById(\"colSelection\");\r\n				if (form.selectedDir > 0 && form.selectedFile == 0)\r\n 					colSelection.innerHTML = \"");
            
            #line 169 "C:\Views\Navigation\List.aspx"
            // Chosen when only directories are selected. For example, selectedDir 2 and
            // selectedFile 0 turns "{0}" into 2.
            @__w.Write(folderSelected);
            
            #line default
            #line hidden
            @__w.Write("\".replace(\"{0}\", form.selectedDir);\r\n \t\t\t\t\telse if (form.selectedDir == 0)\r\n \t\t\t\t\t\tcolSelection.innerHTML = \"");
            
            #line 171 "C:\Views\Navigation\List.aspx"
            // Chosen whenever selectedDir is 0, including when nothing is selected; "{0}" becomes
            // the file count.
            @__w.Write(fileSelected);
            
            #line default
            #line hidden
            @__w.Write("\".replace(\"{0}\", form.selectedFile);\r\n \t\t\t\t\telse\r\n \t\t\t\t\t\tcolSelection.innerHTML = \"");
            
            #line 173 "C:\Views\Navigation\List.aspx"
            // Mixed case: "{0}" takes the directory count and "{1}" the file count. For example, 2
            // and 3 fill the template in that order. Each JavaScript string replace changes only
            // the first occurrence of its marker.
            @__w.Write(fileFolderSelected);
            
            #line default
            #line hidden
            @__w.Write("\".replace(\"{0}\", form.selectedDir).replace(\"{1}\", form.selectedFile);\r\n			}\r\n			//note that this method works with the assumption that the input param is an ");
            @__w.Write("<input type=\"checkbox\" />.");
            // entrySelectedChanged keeps the form's selectedFile and selectedDir counters in step
            // with the checkboxes. A single click adds or removes one from the counter picked by
            // the box's class, shows colDownload when the total goes from 0 to 1 and hides it
            // again at 0. It ticks select-all only when every path box is checked and path.length
            // exceeds selectedFile, and clears select-all on any uncheck. Toggling select-all sets
            // selectedFile to path.length and selectedDir to 0, so directories are then counted as
            // files. refreshSelection runs after either path.
            @__w.Write("  To make it more flexible\r\n			function entrySelectedChanged(checkBoxId, isItemClick)\r\n			{\r\n				var colDownload = document.getElementById(\"colDownload\");\r\n				var chkAll = document.frmTable.selectAll;\r\n				var selectAll = false;\r\n				\r\n				if (isItemClick == true)//we came from entry selection\r\n				{\r\n					if (checkBoxId.checked == true)\r\n					{\r\n						//count how many entry are marked\r\n						if (document.frmTable.path.length > document.frmTable.selectedFile)\r\n						{\r\n							//we are not setting \"select all\" if there are no other entries in this folder!\r\n							selectAll = true;\r\n							\r\n							//if all items were marked select all as well\r\n							for (var i = 0; i < document.frmTable.path.length; i++)\r\n							{\r\n								if (document.frmTable.path[i].checked == false)\r\n								{\r\n									selectAll = fals" +
                    "e;\r\n									break;\r\n								}\r\n							}\r\n						}\r\n						\r\n						//if this is the first entry selected all becomes visible\r\n						if (document.frmTable.selectedFile + document.frmTable.selectedDir == 0)\r\n						{\r\n							colDownload.style.display = \"block\";\r\n						}\r\n						\r\n						//mark entry\r\n						if (checkBoxId.getAttribute(\"class\") == \"selectFile\" || checkBoxId.getAttribute(\"class\") == \"selectFile efs\")\r\n						{\r\n							document.frmTable.selectedFile++;\r\n						} else\r\n						{\r\n							document.frmTable.selectedDir++;\r\n						}\r\n						\r\n						//set Download \"select all\" \r\n						if (selectAll == true && document.frmTable.selectAll != undefined)\r\n						{\r\n							document.frmTable.selectAll.checked = true;\r\n						}\r\n					} else\r\n					{\r\n						//user clearan entry\r\n						if (checkBoxId.getAttribute(\"cla" +
                    "ss\") == \"selectFile\" || checkBoxId.getAttribute(\"class\") == \"selectFile efs\")\r\n						{\r\n							document.frmTable.selectedFile--;\r\n						} else\r\n						{\r\n							document.frmTable.selectedDir--;\r\n						}\r\n						\r\n						//clear \"select all\"\r\n						if (document.frmTable.selectAll != undefined)\r\n							document.frmTable.selectAll.checked = false;\r\n						\r\n						//if no other entries are checked make the \"select all\" invisible\r\n						if (document.frmTable.selectedFile + document.frmTable.selectedDir == 0)\r\n						{\r\n							colDownload.style.display = \"none\";\r\n						}\r\n					}\r\n					\r\n				} else//we came from entry selection\r\n				{\r\n					if (chkAll.checked == true)\r\n					{\r\n						//select all entries\r\n						for (var i = 0; i < document.frmTable.path.length; i++)\r\n						{\r\n							document.frmTable.path[i].checked = true;\r\n						}\r\n		" +
                    "				document.frmTable.selectedFile = document.frmTable.path.length;\r\n						document.frmTable.selectedDir = 0;\r\n					} else\r\n					{\r\n						//unselect all entries\r\n						for (var i = 0; i < document.frmTable.path.length; i++)\r\n						{\r\n							document.frmTable.path[i].checked = false;\r\n						}\r\n						document.frmTable.selectedFile = 0;\r\n						document.frmTable.selectedDir = 0;\r\n					}\r\n				}\r\n				//update visual cues for mass selection\r\n				refreshSelection();\r\n				\r\n			}\r\n		</script>\r\n\r\n		<div id=\"container\">\r\n					<form method=\"post\" name=\"frmTable\" action=\"");
            // The form posts to the same batch URL that batchDownload navigates to. Both
            // processEFSResults and a status-1 reply submit here.
            @__w.Write(batchDownloadURL);
            @__w.Write("\">\r\n				<table class=\"tableSummary\" cellspacing=\"0\">\r\n				    \r\n				    <th scope=\"col\" class=\"path folderPath\">\r\n							");
            
            #line 260 "C:\Views\Navigation\List.aspx"
                 // With more CVDs available, the CVD name links to the CVD list; otherwise it is
                 // shown as encoded plain text.
                 if (Model.HasMoreCvds)
				    { 
            
            #line default
            #line hidden
            @__w.Write(Html.ActionLink(Model.CvdName, MVC.Navigation.ListCvds()));
            @__w.Write("\r\n							");
            
            #line 267 "C:\Views\Navigation\List.aspx"
				    }
				    else { 
            
            #line default
            #line hidden
            @__w.Write(Html.Encode(Model.CvdName));
            
            #line 274 "C:\Views\Navigation\List.aspx"
				    }
            
            #line default
            #line hidden
            @__w.Write("\r\n							>\r\n				");
            
            #line 276 "C:\Views\Navigation\List.aspx"
                    // The separator is empty before the first crumb and "&gt;" after it, so crumbs
                    // read "A > B > C". Only the last crumb gets currentPathElement. Every crumb
                    // is a link, including the current one.
                    string separator = "";
					int i;
					for (i = 0; i < Model.PathElements.Count; i++)
					{
						DirectoryNameAndURL pathElement = Model.PathElements[i];
						string pathElementClass = "parentPathElement";
						// Only the last index becomes the current crumb. For example, with Count
						// 3, indexes 0 and 1 stay parentPathElement and index 2 is
						// currentPathElement. With Count 0 the loop writes no crumbs.
						if (i == (Model.PathElements.Count - 1))
						{
							pathElementClass = "currentPathElement";
						}
				
            
            #line default
            #line hidden
            // Written outside the crumb's span, so the separator does not take the crumb's class.
            @__w.Write(separator);
            
            #line 287 "C:\Views\Navigation\List.aspx"
            @__w.Write("\r\n				<span class=\"");
            
            #line 288 "C:\Views\Navigation\List.aspx"
            @__w.Write(pathElementClass);
            
            #line default
            #line hidden
            @__w.Write("\">\r\n					");
            
            #line 289 "C:\Views\Navigation\List.aspx"
                      // Crumb links follow the page's mode: archive links pass the version as a
                      // string together with the crumb URL, and live links pass only the CVD id
                      // and the URL.
                      if (Model.ArchiveVersion != null)
                    {
            
            #line default
            #line hidden
            
            #line 291 "C:\Views\Navigation\List.aspx"
            @__w.Write(Html.ActionLink(pathElement.Name, MVC.Navigation.ArchiveList(Model.CvdId.Id, Model.ArchiveVersion.ToString(), pathElement.URL)));
            
            #line default
            #line hidden
            @__w.Write("\r\n					");
            
            #line 292 "C:\Views\Navigation\List.aspx"
                       }
                    else
                    {
            
            #line default
            #line hidden
            
            #line 295 "C:\Views\Navigation\List.aspx"
            @__w.Write(Html.ActionLink(pathElement.Name, MVC.Navigation.List(Model.CvdId.Id, pathElement.URL)));
            
            #line default
            #line hidden
            @__w.Write("\r\n					");
            
            #line 296 "C:\Views\Navigation\List.aspx"
                         } 
            
            #line default
            #line hidden
            @__w.Write("</span>\r\n				");
            
            #line 297 "C:\Views\Navigation\List.aspx"
                   separator = "&gt;";
					}
					// The name of the current folder is the last crumb's name, or empty at the top
					// level. It is URL-encoded into the hidden parentName field, which is posted
					// with the form.
					string name = null;
					if(Model.PathElements.Count > 0)
					{
						name = Model.PathElements[Model.PathElements.Count -1].Name;
					} else
					{
						name = "";
					}
				
            
            #line default
            #line hidden
            @__w.Write("\r\n				<input type=\"hidden\" name=\"parentName\" value=\"");
            
            #line 307 "C:\Views\Navigation\List.aspx"
            @__w.Write(HttpUtility.UrlEncode(name));
            
            #line default
            #line hidden
            // Starts hidden; entrySelectedChanged shows it when the first entry is checked. Its
            // link calls batchDownload, whose false return stops the "#" navigation.
            @__w.Write("\"/>\r\n				</th>\r\n\r\n\r\n				<thead>\r\n					<tr class=\"dirHeaderRow\">\r\n						<th scope=\"col\" id=\"colDownload\" class=\"batchActions\" style=\"display:none\">\r\n							<span class=\"download\">\r\n								<a href=\"#\" onclick=\"return window.batchDownload()\">");
            
            #line 314 "C:\Views\Navigation\List.aspx"
            @__w.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("cvd", "download"));
            
            #line default
            #line hidden
            @__w.Write("</a>\r\n							</span>\r\n						</th>\r\n						<th scope=\"col\" colspan=\"2\" id=\"colSelection\" style=\"border-right: none;\">\r\n						</th>\r\n						<th scope=\"col\" class=\"name\">\r\n							<div class=\"col-name\">\r\n								");
            
            #line 338 "C:\Views\Navigation\List.aspx"
            @__w.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "name"));
            
            #line default
            #line hidden
            @__w.Write("\r\n							</div>\r\n						</th>\r\n						<th scope=\"col\" class=\"time col-modified\">\r\n							<div class=\"col-modified\">\r\n								");
            
            #line 342 "C:\Views\Navigation\List.aspx"
            @__w.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "modified"));
            
            #line default
            #line hidden
            @__w.Write("\r\n							</div>\r\n						</th>\r\n						<th scope=\"col\" class=\"size col-size\">\r\n							<div class=\"col-size\">\r\n								");
            
            #line 346 "C:\Views\Navigation\List.aspx"
            @__w.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "size"));
            
            #line default
            #line hidden
            @__w.Write("\r\n							</div>\r\n						</th>\r\n						<!--<th scope=\"col\" class=\"buffer\"></th>-->\r\n					</tr>\r\n				</thead>\r\n				<tbody id=\"dirContents\">\r\n					");
            
            #line 352 "C:\Views\Navigation\List.aspx"
                     // The colour flag flips before each row and is shared by both loops, so the
                     // alternation runs across directories and files. For example, two directories
                     // and one file give row0, row1, row0.
                     bool bRowColor = false;
						foreach (var directory in Model.DirectoryContents.Directories)
						{
							bRowColor = !bRowColor;
							string CSSClass = "row" + (bRowColor == true ? 0 : 1);
							string relativeDirectoryPath = "";
							// At the top level Path is empty, so the name alone is converted and
							// no leading slash appears. For example, Path "a" and directory "b"
							// convert "a/b" as a whole.
							if (Model.Path.Length == 0)
							{
								relativeDirectoryPath = Ralsalia.Web.CvdExplorer.Controllers.PathUtils.FilePathToURL(Html, directory.Name);
							} else
							{
								relativeDirectoryPath = Ralsalia.Web.CvdExplorer.Controllers.PathUtils.FilePathToURL(Html, (Model.Path + "/" + directory.Name));
							}
						
            
            #line default
            #line hidden
            @__w.Write("\r\n					<tr class=\"");
            
            #line 367 "C:\Views\Navigation\List.aspx"
            @__w.Write(CSSClass);
            
            #line default
            #line hidden
            @__w.Write("\">\r\n						<td class=\"checkbox\">\t\t\t\t\t\t\r\n							<input type=\"checkbox\" class=\"selectDir\" value=\"");
            
            #line 369 "C:\Views\Navigation\List.aspx"
            // The checkbox value is the URL-encoded relative path. The batch script escapes it
            // again when it builds the path list.
            @__w.Write(HttpUtility.UrlEncode(relativeDirectoryPath));
            
            #line default
            #line hidden
            @__w.Write("\" name=\"path\" onclick=\"window.entrySelectedChanged(this, true);\"/>\r\n						</td>\r\n						<td class=\"path folderPath\">\r\n							");
            
            #line 371 "C:\Views\Navigation\List.aspx"
                         // Directory links use the same live-or-archive choice as the crumbs and
                         // receive the unencoded relative path.
                         var directoryURL = Model.ArchiveVersion != null ? Url.Action(MVC.Navigation.ArchiveList(Model.CvdId.Id, Model.ArchiveVersion.ToString(), relativeDirectoryPath)) : Url.Action(MVC.Navigation.List(Model.CvdId.Id, relativeDirectoryPath));
							
            
            #line default
            #line hidden
            @__w.Write("\r\n							<a href=\"");
            
            #line 372 "C:\Views\Navigation\List.aspx"
            @__w.Write(directoryURL);
            
            #line default
            #line hidden
            @__w.Write("\">");
            
            #line 372 "C:\Views\Navigation\List.aspx"
            @__w.Write(Html.Encode(directory.Name));
            
            #line default
            #line hidden
            @__w.Write("</a>\r\n						</td>\r\n						<td class=\"modifiedDate\">\r\n							");
            
            #line 374 "C:\Views\Navigation\List.aspx"
            // Short date and short time in the current culture, joined by a space.
            @__w.Write(directory.Modified.ToShortDateString() + " " + directory.Modified.ToShortTimeString());
            
            #line default
            #line hidden
            @__w.Write("\r\n						</td>\r\n						<td class=\"fileSize\">\r\n						</td>\r\n						<!--<td class=\"buffer\"></td>-->\r\n					</tr>\r\n					");
            
            #line 379 "C:\Views\Navigation\List.aspx"
						}
						
						foreach (var fileEntry in Model.DirectoryContents.Files)
						{
							bRowColor = !bRowColor;
							string CSSClass = "row" + (bRowColor == true ? 0 : 1);
							// Here only the file name goes through FilePathToURL, and Model.Path
							// is joined raw. The result is URL-encoded and used both as the
							// checkbox value and, after the "action_" prefix, as the link id.
							string fileURL = Model.Path.Length == 0 ? HttpUtility.UrlEncode(Ralsalia.Web.CvdExplorer.Controllers.PathUtils.FilePathToURL(Html, fileEntry.Name)) :
													HttpUtility.UrlEncode(Model.Path + "/" +  Ralsalia.Web.CvdExplorer.Controllers.PathUtils.FilePathToURL(Html,fileEntry.Name));
						
            
            #line default
            #line hidden
            @__w.Write("\r\n					<tr class=\"");
            
            #line 386 "C:\Views\Navigation\List.aspx"
            @__w.Write(CSSClass);
            
            #line default
            #line hidden
            @__w.Write("\">\r\n						<td class=\"checkbox\">\t\t\t\t\t\t\r\n						");
            
            #line 388 "C:\Views\Navigation\List.aspx"
                          // A non-null EfsUsers adds " efs". The script compares the class string
                          // exactly, so the order and spacing of "selectFile efs" must be kept.
                          string cssClassCheckBox = "selectFile";
							if (fileEntry.EfsUsers != null)
							{
								cssClassCheckBox += " efs";
							}
						
            
            #line default
            #line hidden
            @__w.Write("\r\n							<input type=\"checkbox\" class=\"");
            
            #line 393 "C:\Views\Navigation\List.aspx"
            @__w.Write(cssClassCheckBox);
            
            #line default
            #line hidden
            @__w.Write("\" value=\"");
            
            #line 393 "C:\Views\Navigation\List.aspx"
            @__w.Write(fileURL);
            
            #line default
            #line hidden
            @__w.Write("\" name=\"path\" onclick=\"window.entrySelectedChanged(this, true);\"/>\r\n						</td>\r\n						<td class=\"path filePath\"> \r\n						");
            
            #line 395 "C:\Views\Navigation\List.aspx"
                        // Four link variants: archive or live download, each with or without the
                        // confirmation. Unlike fileURL, the download path always joins Model.Path
                        // and a slash, even when Path is empty.
                        if (Model.ArchiveVersion != null)
							{
								if (fileEntry.EfsUsers != null)
								{
            
            #line default
            #line hidden
            
            #line 398 "C:\Views\Navigation\List.aspx"
            // The onclick returns confirmDownload's result, so declining the prompt cancels the
            // link's navigation.
            @__w.Write(Html.ActionLink(fileEntry.Name, MVC.Navigation.ArchiveDownload(Model.CvdId.Id, Model.ArchiveVersion.ToString(), (Model.Path + "/" + Ralsalia.Web.CvdExplorer.Controllers.PathUtils.FilePathToURL(Html, fileEntry.Name))), new { onclick = "return window.confirmDownload()", id = "action_" + fileURL } ));
            
            #line default
            #line hidden
            @__w.Write("\r\n							");
            
            #line 400 "C:\Views\Navigation\List.aspx"
								} else
								{
            
            #line default
            #line hidden
            
            #line 403 "C:\Views\Navigation\List.aspx"
            @__w.Write(Html.ActionLink(fileEntry.Name, MVC.Navigation.ArchiveDownload(Model.CvdId.Id, Model.ArchiveVersion.ToString(), (Model.Path + "/" + Ralsalia.Web.CvdExplorer.Controllers.PathUtils.FilePathToURL(Html, fileEntry.Name))), new { id = "action_" + fileURL } ));
            
            #line default
            #line hidden
            @__w.Write("\r\n							");
            
            #line 405 "C:\Views\Navigation\List.aspx"
								}
							} else
							{
								if (fileEntry.EfsUsers != null)
								{
            
            #line default
            #line hidden
            
            #line 409 "C:\Views\Navigation\List.aspx"
            @__w.Write(Html.ActionLink(fileEntry.Name, MVC.Navigation.Download(Model.CvdId.Id, Model.Path + "/" +  Ralsalia.Web.CvdExplorer.Controllers.PathUtils.FilePathToURL(Html,fileEntry.Name)), new { onclick = "return window.confirmDownload()", id = "action_" + fileURL } ));
            
            #line default
            #line hidden
            @__w.Write("\r\n							");
            
            #line 411 "C:\Views\Navigation\List.aspx"
								} else
								{
            
            #line default
            #line hidden
            
            #line 414 "C:\Views\Navigation\List.aspx"
            @__w.Write(Html.ActionLink(fileEntry.Name, MVC.Navigation.Download(Model.CvdId.Id, Model.Path + "/" +  Ralsalia.Web.CvdExplorer.Controllers.PathUtils.FilePathToURL(Html,fileEntry.Name)), new { id = "action_" + fileURL } ));
            
            #line default
            #line hidden
            @__w.Write("\r\n							");
            
            #line 416 "C:\Views\Navigation\List.aspx"
								}
							}
						
            
            #line default
            #line hidden
            @__w.Write("\r\n						</td>\r\n						<td class=\"modifiedDate\">\r\n							");
            
            #line 420 "C:\Views\Navigation\List.aspx"
            @__w.Write(fileEntry.Modified.ToShortDateString() + " " + fileEntry.Modified.ToShortTimeString());
            
            #line default
            #line hidden
            @__w.Write("\r\n						</td>\r\n						<td class=\"fileSize\">\r\n							");
            
            #line 422 "C:\Views\Navigation\List.aspx"
            // Size goes through SizeUtils.GetReadableSizeInt with a base of 1024 and the KBStr
            // unit text; directories get an empty size cell.
            @__w.Write(Ralsalia.Web.CvdExplorer.Controllers.SizeUtils.GetReadableSizeInt(fileEntry.Size, 1024L, Ralsalia.Web.CvdExplorer.Controllers.SizeUtils.KBStr));
            
            #line default
            #line hidden
            @__w.Write("\r\n						</td>\r\n						<!--<td class=\"buffer\"></td>-->\r\n					</tr>\r\n					");
            
            #line 425 "C:\Views\Navigation\List.aspx"
						}
					
            
            #line default
            #line hidden
            @__w.Write("\r\n				</tbody>\r\n			</table>\r\n			</form>\r\n		</div>\r\n	<div class=\"snapshotInfo\">\r\n	    ");
            
            #line 432 "C:\Views\Navigation\List.aspx"
            @__w.Write(Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "archiveTime"));
            
            #line default
            #line hidden
            @__w.Write(" :\r\n		");
            
            #line 433 "C:\Views\Navigation\List.aspx"
            // ContentTime is HTML-encoded when present and left blank when null; TimeZone follows
            // it.
            @__w.Write(Model.ContentTime != null ? Html.Encode(Model.ContentTime) : "");
            
            #line default
            #line hidden
            @__w.Write("\r\n		");
            
            #line 434 "C:\Views\Navigation\List.aspx"
            @__w.Write(Model.TimeZone);
            
            #line default
            #line hidden
            @__w.Write("\r\n		(");
            
            #line 435 "C:\Views\Navigation\List.aspx"
            // Shows the version label from SizeUtils.GetReadableImageVersion for an archive, or
            // the "latest" resource text when ArchiveVersion is null.
            @__w.Write(Model.ArchiveVersion != null ? Ralsalia.Web.CvdExplorer.Controllers.SizeUtils.GetReadableImageVersion(Model.ArchiveVersion) : Ralsalia.Web.CvdExplorer.Controllers.ResourceUtils.GetResourceString("Cvd", "latest"));
            
            #line default
            #line hidden
            @__w.Write(")\r\n	</div>\r\n");
        }
        
        /// <summary>
        /// Sets the master page and culture, then binds each content template to a placeholder
        /// name. The three names must match the placeholder IDs in the master page, or that content
        /// is not shown.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        private void @__BuildControlTree(ASP.views_navigation_list_aspx @__ctrl) {
            @__ctrl.MasterPageFile = "~/Views/Shared/Master/Site.Master";
            this.InitializeCulture();
            this.AddContentTemplate("specificCSSContent", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControlheadContent)));
            this.AddContentTemplate("userNameContent", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControluserName)));
            this.AddContentTemplate("mainContent", new System.Web.UI.CompiledTemplateBuilder(new System.Web.UI.BuildTemplateMethod(this.@__BuildControlmain)));
            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n"));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n"));
        }
        
        /// <summary>
        /// The order matters: the base class is set up first, then the string resource set in the
        /// constructor is attached, then the control tree is built, and finally the file
        /// dependencies are attached.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        protected override void FrameworkInitialize() {
            base.FrameworkInitialize();
            this.SetStringResourcePointer(@__stringResource, 0);
            this.@__BuildControlTree(this);
            this.AddWrappedFileDependencies(@__fileDependencies);
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        public override int GetTypeHashCode() {
            // Returns a fixed value for this page type.
            return 504262041;
        }
        
        /// <summary>
        /// Passes the request unchanged to the base page pipeline.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        public virtual void ProcessRequest(System.Web.HttpContext context) {
            base.ProcessRequest(context);
        }
    }
}
#pragma warning restore 1591
