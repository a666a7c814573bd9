// Stand-in for ASP.NET MVC 4's System.Web.Mvc.AllowAnonymousAttribute, which Mono's MVC 3 lacks:
// marks a controller or action that the authorization filter lets through without a signed-in user.
namespace System.Web.Mvc
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class AllowAnonymousAttribute : Attribute
    {
    }
}
