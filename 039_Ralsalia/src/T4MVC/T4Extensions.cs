using System.Web.Mvc.Html;
using System.Web.Routing;

namespace System.Web.Mvc
{
    /// <summary>
    /// The T4MVC helpers the controllers and views call: they turn the T4MVC_ActionResult that an
    /// MVC.Controller.Action(...) call returns into links and URLs through the route table.
    /// </summary>
    public static class T4Extensions
    {
        public static void InitMVCT4Result(this IT4MVCActionResult result, string area, string controller, string action)
        {
            result.Controller = controller;
            result.Action = action;
            result.RouteValueDictionary = new RouteValueDictionary { { "controller", controller }, { "action", action } };
            if (!string.IsNullOrEmpty(area))
            {
                result.RouteValueDictionary.Add("area", area);
            }
        }

        public static IT4MVCActionResult GetT4MVCResult(this ActionResult result)
        {
            var t4Result = result as IT4MVCActionResult;
            if (t4Result == null)
            {
                throw new InvalidOperationException("Not an action result built by MVC.<Controller>.<Action>(...)");
            }
            return t4Result;
        }

        public static string Action(this UrlHelper urlHelper, ActionResult result)
        {
            return urlHelper.RouteUrl(result.GetT4MVCResult().RouteValueDictionary);
        }

        public static MvcHtmlString ActionLink(this HtmlHelper htmlHelper, string linkText, ActionResult result)
        {
            return htmlHelper.RouteLink(linkText, result.GetT4MVCResult().RouteValueDictionary);
        }

        public static MvcHtmlString ActionLink(this HtmlHelper htmlHelper, string linkText, ActionResult result, object htmlAttributes)
        {
            return htmlHelper.RouteLink(linkText, result.GetT4MVCResult().RouteValueDictionary, new RouteValueDictionary(htmlAttributes));
        }
    }
}
