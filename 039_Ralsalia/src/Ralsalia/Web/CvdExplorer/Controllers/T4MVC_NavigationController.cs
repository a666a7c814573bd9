#pragma warning disable 1591

namespace Ralsalia.Web.CvdExplorer.Controllers
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("T4MVC", "2.0")]
	[System.Diagnostics.DebuggerNonUserCodeAttribute()]
	public class T4MVC_NavigationController : NavigationController
	{
		public T4MVC_NavigationController() : base(T4MVC.Dummy.Instance) { }

		public override System.Web.Mvc.ActionResult ListCvds(string filterType, string searchString)
		{
			var callInfo = new T4MVC_ActionResult(Area, Name, ActionNames.ListCvds);
			callInfo.RouteValueDictionary.Add("filterType", filterType);
			callInfo.RouteValueDictionary.Add("searchString", searchString);
			return callInfo;
		}

		public override System.Web.Mvc.ActionResult ListCvdArchives(long longCvdId)
		{
			var callInfo = new T4MVC_ActionResult(Area, Name, ActionNames.ListCvdArchives);
			callInfo.RouteValueDictionary.Add("longCvdId", longCvdId);
			return callInfo;
		}

		public override System.Web.Mvc.ActionResult List(long longCvdId, string path)
		{
			var callInfo = new T4MVC_ActionResult(Area, Name, ActionNames.List);
			callInfo.RouteValueDictionary.Add("longCvdId", longCvdId);
			callInfo.RouteValueDictionary.Add("path", path);
			return callInfo;
		}

		public override System.Web.Mvc.ActionResult ArchiveList(long longCvdId, string archiveVersion, string path)
		{
			var callInfo = new T4MVC_ActionResult(Area, Name, ActionNames.ArchiveList);
			callInfo.RouteValueDictionary.Add("longCvdId", longCvdId);
			callInfo.RouteValueDictionary.Add("archiveVersion", archiveVersion);
			callInfo.RouteValueDictionary.Add("path", path);
			return callInfo;
		}

		public override System.Web.Mvc.ActionResult Download(long longCvdId, string path)
		{
			var callInfo = new T4MVC_ActionResult(Area, Name, ActionNames.Download);
			callInfo.RouteValueDictionary.Add("longCvdId", longCvdId);
			callInfo.RouteValueDictionary.Add("path", path);
			return callInfo;
		}

		public override System.Web.Mvc.ActionResult ArchiveDownload(long longCvdId, string archiveVersion, string path)
		{
			var callInfo = new T4MVC_ActionResult(Area, Name, ActionNames.ArchiveDownload);
			callInfo.RouteValueDictionary.Add("longCvdId", longCvdId);
			callInfo.RouteValueDictionary.Add("archiveVersion", archiveVersion);
			callInfo.RouteValueDictionary.Add("path", path);
			return callInfo;
		}

		public override System.Web.Mvc.ActionResult Error()
		{
			var callInfo = new T4MVC_ActionResult(Area, Name, ActionNames.Error);
			return callInfo;
		}

		public override System.Web.Mvc.ActionResult PageNotFound()
		{
			var callInfo = new T4MVC_ActionResult(Area, Name, ActionNames.PageNotFound);
			return callInfo;
		}
	}
}

#pragma warning restore 1591
