#pragma warning disable 1591

using System;
using System.Diagnostics;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using System.Web.Routing;
using System.CodeDom.Compiler;
using System.Linq;

namespace T4MVC
{
    public class SharedController
    {
        static readonly ViewNames s_views = new ViewNames();
        [DebuggerNonUserCode, GeneratedCode("T4MVC", "2.0")]
        public ViewNames Views { get { return s_views; } }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public class ViewNames
        {
            public readonly string Error = @"~/Views/Shared/Error.aspx";
            public readonly string FaultException = @"~/Views/Shared/FaultException.aspx";
            public readonly string WebAppError = @"~/Views/Shared/WebAppError.aspx";
        }
    }
}

/// <summary>
/// For T4MVC integration
/// </summary>
[GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
public static class MVC
{
    public static Ralsalia.Web.CvdExplorer.Controllers.LoginController Login = new Ralsalia.Web.CvdExplorer.Controllers.T4MVC_LoginController();
    public static Ralsalia.Web.CvdExplorer.Controllers.NavigationController Navigation = new Ralsalia.Web.CvdExplorer.Controllers.T4MVC_NavigationController();
    public static T4MVC.SharedController Shared = new T4MVC.SharedController();
}


// Model representation of calling the action
/// <summary>
/// An ActionResult that is strongly-typed for this action.
/// Refactoring friendly. Find all references to the action name to find out where it is being called from
/// </summary>
[DebuggerNonUserCode, GeneratedCode("T4MVC", "2.0")]
public class T4MVC_ActionResult : ActionResult, IT4MVCActionResult
{
    public T4MVC_ActionResult(string area, string controller, string action)
    {
        T4Extensions.InitMVCT4Result(this, area, controller, action);
    }
    public override void ExecuteResult(System.Web.Mvc.ControllerContext context) { }
    public string Controller { get; set; }
    public string Action { get; set; }
    public RouteValueDictionary RouteValueDictionary { get; set; }
}

namespace Links
{
    ///<summary>
    ///Model for Scripts
    ///</summary>
    [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
    public static class Scripts
    {
        ///<summary>
        ///Returns the root
        ///</summary>
        public static string Url() { return T4MVCHelpers.ProcessVirtualPath(URLPATH); }
        ///<summary>
        ///Returns the path for the given file name
        ///</summary>
        public static string Url(string fileName) { return T4MVCHelpers.ProcessVirtualPath("~/Scripts/" + fileName); }
        private const string URLPATH = "~/Scripts";
    }
}
namespace Links
{
    ///<summary>
    ///Model for Content
    ///</summary>
    [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
    public static class Content
    {
        ///<summary>
        ///Returns the root
        ///</summary>
        public static string Url() { return T4MVCHelpers.ProcessVirtualPath(URLPATH); }
        ///<summary>
        ///Returns the path for the given file name
        ///</summary>
        public static string Url(string fileName) { return T4MVCHelpers.ProcessVirtualPath("~/Content/" + fileName); }
        private const string URLPATH = "~/Content";

        public static readonly string Navigation_css = Url("Navigation.css");
        public static readonly string Site_css = Url("Site.css");
        ///<summary>
        ///Model for Img
        ///</summary>
        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public static class Img
        {
            ///<summary>
            ///Returns the root
            ///</summary>
            public static string Url() { return T4MVCHelpers.ProcessVirtualPath(URLPATH); }
            ///<summary>
            ///Returns the path for the given file name
            ///</summary>
            public static string Url(string fileName) { return T4MVCHelpers.ProcessVirtualPath("~/Content/Img/" + fileName); }
            private const string URLPATH = "~/Content/Img";

            public static readonly string file_png = Url("file.png");
            public static readonly string folder_png = Url("folder.png");
            public static readonly string logo_png = Url("logo.png");
        }
    }
}

namespace T4MVC
{
    [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
    public class Dummy
    {
        private Dummy() { }
        public static Dummy Instance = new Dummy();
    }
}

internal static class T4MVCHelpers
{
    // You can change the ProcessVirtualPath method to modify the path that gets returned to the client.
    // e.g. you can prepend a domain, or append a query string.
    static string ProcessVirtualPathDefault(string virtualPath)
    {
        // The path that comes in starts with ~/
        string retVal = VirtualPathUtility.ToAbsolute(virtualPath);
        return retVal;
    }
    public static bool IsProduction()
    {
        // these classes are only for building urls and they only do it
        // if a web request is available - if its not  we're not in production
        return System.Web.HttpContext.Current != null &&
               !System.Web.HttpContext.Current.IsDebuggingEnabled;
    }
    // Calling ProcessVirtualPath through a Func makes it replaceable right from the T4MVC-generated code
    public static Func<string, string> ProcessVirtualPath = ProcessVirtualPathDefault;
}


#pragma warning restore 1591
