// Stand-in for Microsoft.Web.Mvc.MvcDynamicSessionControllerFactory of the ASP.NET MVC Futures
// library, which no package registry here serves. That factory let each controller choose how it
// uses session state; MVC 3's DefaultControllerFactory does the same from a controller's
// [SessionState] attribute, so this one hands all its work to it.
using System.Web.Mvc;

namespace Microsoft.Web.Mvc
{
    public class MvcDynamicSessionControllerFactory : DefaultControllerFactory
    {
    }
}
