/*
 * Builds a "?v=" query suffix from the running assembly's version string, so asset URLs change
 * whenever the version changes. The HtmlHelper extension returns the suffix as unencoded markup,
 * and the plain overload returns it as a string for code that builds URLs itself.
 */
using System.Web;
using System.Web.Mvc;

using Ralsalia.Common;

namespace Web.Management.Core.HtmlHelpers
{
    public static class CacheBuster
    {
        public static IHtmlString Versify(this HtmlHelper helper)
        {
            string buster = StringUtils.GetCurrentAssemblyVersionString();
            return helper.Raw("?v=" + buster);
        }

        public static string Versify()
        {
            string buster = StringUtils.GetCurrentAssemblyVersionString();
            return "?v=" + buster;
        }
    }
}
