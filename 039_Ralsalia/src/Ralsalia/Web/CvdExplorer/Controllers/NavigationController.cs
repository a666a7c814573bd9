using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Web;
using System.Web.Mvc;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Management.Common;
using Ralsalia.Web.CvdExplorer.ViewModels;

namespace Ralsalia.Web.CvdExplorer.Controllers
{
    /// <summary>
    /// Browses the signed-in user's CVDs through the management server's explorer API: the CVD
    /// list, a CVD's archives, the folders of a CVD or archive, and file and batch downloads.
    /// Paths arrive in URL form (PathUtils.FilePathToURL) and go to the server as CVD paths
    /// without a leading or trailing backslash, "" being the root. A fault of the server is shown
    /// on the FaultException page, any other failure on the WebAppError page.
    /// </summary>
    public class NavigationController : ControllerInterceptor
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(NavigationController));

        /// <summary>
        /// In admin mode a search string is remembered on the session, and the list is only
        /// fetched once there is one; a user with a single CVD goes straight to its root folder.
        /// </summary>
        public virtual ActionResult ListCvds(string filterType, string searchString)
        {
            return Run(token =>
            {
                if (token.AdminMode)
                {
                    if (searchString == null)
                    {
                        searchString = token.LastSearchString;
                    }
                    token.LastSearchString = searchString;
                    if (string.IsNullOrEmpty(searchString))
                    {
                        return View(Views.CvdList, new CvdListPresentationModel(SafeGetCurrentUserName(), true, searchString));
                    }
                }

                IList<ExplorerCvdInfo> cvds;
                using (var proxy = WebEnvironment.CreateExplorerApiProxy(token))
                {
                    cvds = proxy.GetCvds(searchString);
                }
                if (!token.AdminMode && cvds.Count == 1)
                {
                    return RedirectToCvd(cvds[0].Id, string.Empty);
                }
                return View(Views.CvdList, new CvdListPresentationModel(SafeGetCurrentUserName(), token.AdminMode, searchString, cvds));
            });
        }

        public virtual ActionResult ListCvdArchives(long longCvdId)
        {
            return Run(token =>
            {
                FullCvdInfo cvdInfo;
                using (var proxy = WebEnvironment.CreateExplorerApiProxy(token))
                {
                    cvdInfo = proxy.GetCvdArchives(new PvdId(longCvdId));
                }
                return View(Views.CvdArchiveList, new CvdArchiveListPresentationModel(token.AdminMode, SafeGetCurrentUserName())
                {
                    CvdId = longCvdId,
                    CvdName = cvdInfo.Cvd.Name,
                    TimeZone = TimeUtils.GetTimeZoneString(cvdInfo.TimeZoneId),
                    Archives = cvdInfo.Archives,
                    HasMoreCvds = cvdInfo.AllCvds.Count > 1
                });
            });
        }

        public virtual ActionResult List(long longCvdId, string path)
        {
            return ListContents(longCvdId, null, path);
        }

        public virtual ActionResult ArchiveList(long longCvdId, string archiveVersion, string path)
        {
            return ListContents(longCvdId, ImageVersion.Parse(archiveVersion), path);
        }

        public virtual ActionResult Download(long longCvdId, string path)
        {
            return DownloadFile(longCvdId, null, path);
        }

        public virtual ActionResult ArchiveDownload(long longCvdId, string archiveVersion, string path)
        {
            return DownloadFile(longCvdId, ImageVersion.Parse(archiveVersion), path);
        }

        /// <summary>
        /// The selected entries come as the List page's "path" checkbox values; the zip is named
        /// after the folder they were picked in (parentName), or after the CVD at its root.
        /// </summary>
        public ActionResult BatchDownload(long longCvdId, string[] path, string parentName)
        {
            return DownloadFiles(longCvdId, null, path, parentName);
        }

        public ActionResult ArchiveBatchDownload(long longCvdId, string archiveVersion, string[] path, string parentName)
        {
            return DownloadFiles(longCvdId, ImageVersion.Parse(archiveVersion), path, parentName);
        }

        /// <summary>
        /// Answers the List page's script: status 0 when an entry is EFS-encrypted, 1 when none is,
        /// 2 with a message when the check failed.
        /// </summary>
        public ActionResult CheckEFS(long longCvdId, string[] path)
        {
            return CheckEfs(longCvdId, null, path);
        }

        public ActionResult ArchiveCheckEFS(long longCvdId, string archiveVersion, string[] path)
        {
            return CheckEfs(longCvdId, ImageVersion.Parse(archiveVersion), path);
        }

        public virtual ActionResult Error()
        {
            return View(MVC.Shared.Views.Error, null);
        }

        /// <summary>
        /// Every URL that no route takes lands here, a GET of the login address too: whoever is
        /// not signed in gets the login page, others a 404 page.
        /// </summary>
        public virtual ActionResult PageNotFound()
        {
            if (!Request.IsAuthenticated)
            {
                return View(MVC.Login.Views.Login, new LoginPresentationModel(GetAppPath().Equals("/AdminExplorer")));
            }
            SetHttpStatusCode(404);
            return View(MVC.Shared.Views.WebAppError, new WebAppErrorPresentationModel(ResourceUtils.GetResourceString("Global", "pageNotFound"), null));
        }

        private ActionResult ListContents(long cvdId, ImageVersion version, string path)
        {
            return Run(token =>
            {
                var urlPath = (path ?? string.Empty).Trim('/');
                DirectoryContents contents;
                using (var proxy = WebEnvironment.CreateExplorerApiProxy(token))
                {
                    contents = proxy.ListDirectoryContents(new PvdId(cvdId), version, ToCvdPath(urlPath));
                }
                return View(Views.List, new CvdPresentationModel(token.AdminMode, SafeGetCurrentUserName())
                {
                    CvdId = new PvdId(cvdId),
                    CvdName = contents.Cvd.Name,
                    ArchiveVersion = version,
                    Path = urlPath,
                    PathElements = GetPathElements(urlPath),
                    DirectoryContents = contents,
                    HasMoreCvds = contents.AllCvds.Count > 1,
                    ContentTime = contents.ContentTime.HasValue ? contents.ContentTime.Value.ToString(ResourceUtils.GetUserCulture()) : null,
                    TimeZone = TimeUtils.GetTimeZoneString(contents.TimeZoneId)
                });
            });
        }

        /// <summary>
        /// One crumb per folder of the path, root first; each links to the path up to that folder.
        /// </summary>
        internal static IList<DirectoryNameAndURL> GetPathElements(string urlPath)
        {
            var elements = new List<DirectoryNameAndURL>();
            var url = string.Empty;
            foreach (var name in urlPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                url = url.Length == 0 ? name : url + "/" + name;
                elements.Add(new DirectoryNameAndURL { Name = PathUtils.URLToFilePath(null, name), URL = url });
            }
            return elements;
        }

        internal static string ToCvdPath(string urlPath)
        {
            return PathUtils.URLToFilePath(null, urlPath).Trim('\\');
        }

        /// <summary>
        /// The API proxy stays open while the response streams the file, and is closed once the
        /// writing ended. A file larger than the API binding can carry is refused up front.
        /// </summary>
        private ActionResult DownloadFile(long cvdId, ImageVersion version, string path)
        {
            return Run(token =>
            {
                var pvdId = new PvdId(cvdId);
                var cvdPath = ToCvdPath(path ?? string.Empty);
                var proxy = WebEnvironment.CreateExplorerApiProxy(token);
                try
                {
                    var fileInfo = proxy.GetFileInfo(pvdId, version, cvdPath);
                    if (fileInfo.Size > WebEnvironment.GetMaxFileSizeConfig())
                    {
                        throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.DOWNLOAD_FILE_FAILED, ServerEventMinorCode.FILE_TOO_BIG, fileInfo.Name));
                    }
                    var stream = proxy.DownloadFile(pvdId, version, cvdPath);
                    var result = CreateFileStreamResult(fileInfo.Name, stream, WebEnvironment.GetMimeType(fileInfo.Name), fileInfo.Size, SafeGetCurrentUserName());
                    return Streaming(result, fileInfo.Name, proxy);
                }
                catch
                {
                    proxy.Dispose();
                    throw;
                }
            });
        }

        private ActionResult DownloadFiles(long cvdId, ImageVersion version, string[] path, string parentName)
        {
            return Run(token =>
            {
                var cvdPaths = (path ?? new string[0]).Select(p => ToCvdPath(HttpUtility.UrlDecode(p))).ToArray();
                var proxy = WebEnvironment.CreateExplorerApiProxy(token);
                try
                {
                    var stream = proxy.DownloadFiles(new PvdId(cvdId), version, cvdPaths);
                    var zipName = (string.IsNullOrEmpty(parentName) ? cvdId.ToString() : HttpUtility.UrlDecode(parentName)) + ".zip";
                    var result = CreateFileStreamResult(zipName, stream, WebEnvironment.GetMimeType(zipName), SafeGetCurrentUserName());
                    return Streaming(result, zipName, proxy);
                }
                catch
                {
                    proxy.Dispose();
                    throw;
                }
            });
        }

        private static ActionResult Streaming(NonBufferredFileStreamResult result, string fileName, IUnifiedExplorerApiProxy proxy)
        {
            result.FileDownloadName = fileName;
            result.WriteFileEnded += (sender, e) =>
            {
                if (e.FileStream != null)
                {
                    e.FileStream.Dispose();
                }
                proxy.Dispose();
            };
            return result;
        }

        private ActionResult CheckEfs(long cvdId, ImageVersion version, string[] path)
        {
            try
            {
                var token = GetCurrentUserToken();
                var cvdPaths = (path ?? new string[0]).Select(p => ToCvdPath(HttpUtility.UrlDecode(p))).ToArray();
                using (var proxy = WebEnvironment.CreateExplorerApiProxy(token))
                {
                    return Json(new { status = proxy.CheckEFS(new PvdId(cvdId), version, cvdPaths) ? 0 : 1 });
                }
            }
            catch (FaultException<ManagementServerFaultCode> fe)
            {
                return Json(new { status = 2, message = new FaultExceptionPresentationModel(fe).MinorCodeString });
            }
        }

        private ActionResult Run(Func<SessionToken, ActionResult> action)
        {
            SessionToken token = null;
            try
            {
                token = GetCurrentUserToken();
                return action(token);
            }
            catch (FaultException<ManagementServerFaultCode> fe)
            {
                logger.DebugFormat("Management server fault: {0}", fe.Message);
                return View(MVC.Shared.Views.FaultException, new FaultExceptionPresentationModel(fe)
                {
                    AdminMode = token != null && token.AdminMode,
                    UserName = SafeGetCurrentUserName()
                });
            }
            catch (Exception e)
            {
                logger.Warn("Unhandled exception", e);
                return View(MVC.Shared.Views.WebAppError, new WebAppErrorPresentationModel(ResourceUtils.GetResourceString("Global", "unhandledException"), e));
            }
        }

        #region T4MVC

        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Area = "";

        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Name = "Navigation";

        private static readonly ActionNamesClass s_actions = new ActionNamesClass();
        private static readonly ViewNames s_views = new ViewNames();

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public NavigationController()
        {
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected NavigationController(T4MVC.Dummy dummy)
        {
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionResult ListCvds()
        {
            return new T4MVC_ActionResult(Area, Name, ActionNames.ListCvds);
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
            public readonly string ListCvds = "ListCvds";
            public readonly string ListCvdArchives = "ListCvdArchives";
            public readonly string List = "List";
            public readonly string ArchiveList = "ArchiveList";
            public readonly string Download = "Download";
            public readonly string ArchiveDownload = "ArchiveDownload";
            public readonly string Error = "Error";
            public readonly string PageNotFound = "PageNotFound";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ViewNames
        {
            public readonly string CvdList = "~/Views/Navigation/CvdList.aspx";
            public readonly string CvdArchiveList = "~/Views/Navigation/CvdArchiveList.aspx";
            public readonly string List = "~/Views/Navigation/List.aspx";
        }

        #endregion
    }
}
