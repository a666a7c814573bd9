/*
 * Picks a supported UI language from the request's Accept-Language list and derives a locale
 * string from it; ExtractUserLocale builds on ExtractUserLanguage, so both share the same fallback
 * to "en".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Ralsalia.Common.Web;

namespace Web.Management.Core.Utils
{
    public class LocalUtils
    {
        private static readonly IList<string> supportedLanguages = new List<string>() {
            "en",
            "fr",
            "de",
            "ja",
            "ko",
            "zh-CN",
            "zh-TW"
        };

        public static string ExtractUserLocale(HttpRequestBase request)
        {
            // Hyphens become underscores, so "zh-TW" turns into "zh_TW" while "fr" passes through
            // unchanged.
            return ExtractUserLanguage(request).Replace('-', '_');
        }

        public static string ExtractUserLanguage(HttpRequestBase request)
        {
            var langs = request.UserLanguages;
            var language = "en";
            if (langs != null && langs.Length > 0)
            {
                // There could be more than one, just use the first.
                language = langs[0];
                language = LanguageConverter.ConvertLanguage(language);
                // Only the two Chinese variants keep their region; any other converted tag is cut
                // at the first hyphen, so "fr-CA" becomes "fr".
                if (!string.Equals(language, "zh-CN", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(language, "zh-TW", StringComparison.OrdinalIgnoreCase))
                {
                    language = language.Split('-')[0];
                }
            }
            
            // The match against the list is exact and case-sensitive; anything it lacks, such as
            // "pt", becomes "en".
            if(!supportedLanguages.Contains(language))
            {
                language = "en";
            }

            return language;
        }
    }
}
