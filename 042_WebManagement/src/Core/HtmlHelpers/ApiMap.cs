/*
 * The static constructor uses reflection to build a map, once per AppDomain. It finds subclasses
 * of ApiController in the assembly returned by Assembly.GetCallingAssembly, drops the four base
 * controller types, and keys each remaining controller by its name without "Controller". Each key
 * maps to the names of that controller's public instance methods. The Apis HTML helper then writes
 * the map as JavaScript-object-style text, pairing each method name with the URL from
 * UrlHelper.Action for controller "apis/<key>".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using Web.Management.Controllers;
using Web.Management.Controllers.Rvm;

namespace Web.Management.Core.HtmlHelpers
{
    public static class ApiMap
    {
        public static readonly Dictionary<string, List<string>> Map;

        static ApiMap()
        {
            Map = BuildMap();
        }

        private static Dictionary<string, List<string>> BuildMap()
        {
            Dictionary<string, List<string>> map = new Dictionary<string, List<string>>();
            var controllers = GetControllers();
            // Dictionary.Add throws on a duplicate key, so two controllers with the same stripped
            // name would make the type initializer fail.
            controllers.ForEach(controller => map.Add(GetControllerName(controller), GetControllerActions(controller)));

            return map;
        }

        private static List<Type> GetControllers()
        {
            var controllers = new List<Type>();
            var types = GetSubClasses<ApiController>();
            types.ForEach(type => HandleController(type, controllers));

            return controllers;
        }

        private static List<Type> GetSubClasses<T>()
        {
            // IsSubclassOf also matches indirect subclasses but never ApiController itself.
            return Assembly.GetCallingAssembly().GetTypes().Where(type => type.IsSubclassOf(typeof (T))).ToList();
        }

        private static void HandleController(Type controllerType, ICollection<Type> controllers)
        {
            // These are exact type checks, and typeof(RestApiController<>) is the open generic
            // definition, so closed constructions of it are not filtered here.
            if ((controllerType == typeof (BaseController)) || (controllerType == typeof (BaseApiController)) ||
                (controllerType == typeof (RestApiController<>)) || (controllerType == typeof (AdminRestApiController<>)))
            {
                return;
            }

            controllers.Add(controllerType);
        }

        private static List<string> GetControllerActions(Type controller)
        {
            List<string> actions = new List<string>();
            
            // DeclaredOnly leaves out inherited methods, but property accessors count as public
            // methods, and overloads add repeated names.
            actions.AddRange(controller.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance).Select(m => m.Name));
            
            return actions;
        }

        private static string GetControllerName(Type controller)
        {
            var name = controller.Name;
            // Every occurrence is removed, so "UserController" becomes "User".
            return name.Replace("Controller", "");
        }

        public static IHtmlString Apis(this HtmlHelper helper, UrlHelper url)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var map in Map)
            {
                if (sb.Length>0)
                {
                    sb.Append(",").Append(Environment.NewLine);
                }
                sb.Append(map.Key).Append(": {").Append(Environment.NewLine);
                for (int i = 0; i < map.Value.Count(); i++)
                {
                    if (i>0)
                    {
                        sb.Append(",").Append(Environment.NewLine);
                    }
                    // For key "User" and action "List", this writes a line like List: '<url>',
                    // where url comes from url.Action("List", "apis/User").
                    sb.Append('\t').Append(map.Value[i]).Append(": '").Append(url.Action(map.Value[i], "apis/" + map.Key)).Append("'");
                }
                sb.Append(Environment.NewLine).Append("}");
            }

            // Raw keeps Razor from HTML-encoding the generated text.
            return helper.Raw(sb.ToString());
        }
    }
}
