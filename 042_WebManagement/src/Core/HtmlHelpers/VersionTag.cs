/*
 * Emits script tags and image URLs for views. Each URL is prefixed with the application path and
 * ends with CacheBuster's version suffix. Script first looks on disk for a locale-specific copy of
 * the file, then for an English copy, and otherwise uses the URL as given.
 */
using System.Web;
using System.Web.Mvc;
using System.IO;

using Ralsalia.Common.Logger;

namespace Web.Management.Core.HtmlHelpers
{
    public static class VersionTag
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VersionTag));
        
        public static IHtmlString Script(this HtmlHelper helper, string appPath, string relativeUrl, string locale="")
        {
            string resourceUrl = GetLocaleResourceUrl(appPath, relativeUrl, locale);

            logger.TraceFormat("Get Script for {0}, url: {1}, locale: {2}, locale url: {3}",
                               appPath, relativeUrl, locale, resourceUrl);
            // An application path of "/" contributes nothing, so a root app doesn't prepend a
            // slash that the relative URL may already have.
            return helper.Raw(
                string.Format ("<script type='text/javascript' src='{0}{1}{2}'></script>",appPath== "/"?string.Empty:appPath, resourceUrl, CacheBuster.Versify())

                );
        }

        public static IHtmlString Image(this HtmlHelper helper, string appPath, string extEnv, string imagePath)
        {
            // For example, appPath "/mgmt", extEnv "x" and imagePath "a.png" give
            // "/mgmt/Scripts/x/app/resources/images/a.png?v=" followed by the version.
            return helper.Raw(string.Format("{0}/Scripts/{1}/app/resources/images/{2}{3}", appPath == "/" ? string.Empty : appPath, extEnv, imagePath, CacheBuster.Versify()));
        }

        private static bool FileExists(string appPath, string relativeUrl)
        {
            // MapPath needs a current HTTP request, so this only works while a request is being
            // handled.
            string serverPath = HttpContext.Current.Server.MapPath(appPath + relativeUrl);
            return File.Exists(serverPath);
        }

        private static string GetLocaleResourceUrl(string appPath, string relativeUrl, string locale)
        {
            if (!string.IsNullOrEmpty(locale))
            {
                string resourceUrl = relativeUrl;
                // The locale goes in before the last dot. For example, "/Scripts/app.js" with
                // locale "fr" tries "/Scripts/app-fr.js" and then "/Scripts/app-en.js"; a URL with
                // no dot just gets "-fr" appended.
                int extPos = relativeUrl.LastIndexOf('.');
                string formatUrl = null;
                if (extPos != -1)
                {
                    string fileName = relativeUrl.Substring(0, extPos);
                    string fileExt = relativeUrl.Substring(extPos);
                    formatUrl = fileName + "-{0}" + fileExt;
                }
                else formatUrl = relativeUrl + "-{0}";
                resourceUrl = string.Format(formatUrl, locale);
                logger.TraceFormat("GetLocaleResourceUrl: Try {0}", resourceUrl);
                if (FileExists(appPath, resourceUrl))
                {
                    return resourceUrl;
                }
                else
                {// fallback on english
                    resourceUrl = string.Format(formatUrl, "en");
                    logger.TraceFormat("GetLocaleResourceUrl: Try {0}", resourceUrl);
                    if (FileExists(appPath, resourceUrl))
                    {
                        return resourceUrl;
                    }
                }
            }
            // This point is reached when the locale is empty or when neither localized file exists
            // on disk.
            return relativeUrl;
        }
    }
}
