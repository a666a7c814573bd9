/*
 * Normalises Chinese language tags to zh-CN or zh-TW, so "zh-Hans-SG" becomes "zh-CN"; any other
 * tag, null or empty input is returned unchanged.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Common.Web
{
    public class LanguageConverter
    {
        /// <summary>
        /// Lookups use the default case-sensitive comparer, so lowercase zh-cn and zh-tw are listed
        /// separately and a tag such as "ZH-CN" passes through as is.
        /// </summary>
        private static readonly Dictionary<String, String> languagesDictionary = new Dictionary<String, String>
        {
            {"zh-Hans-CN", "zh-CN"},
            {"zh-Hans", "zh-CN"},
            {"zh-SG", "zh-CN"},
            {"zh-Hans-SG", "zh-CN"},
            {"zh-Hant", "zh-TW"},
            {"zh-Hant-TW", "zh-TW"},
            {"zh-cn", "zh-CN"},
            {"zh-tw", "zh-TW"}
        };

        public static String ConvertLanguage(String srcLang)
        {
            if (String.IsNullOrEmpty(srcLang))
            {
                return srcLang;
            }
            String outLang = "";
            // On a miss, TryGetValue sets outLang to null, so the ?? returns the input.
            languagesDictionary.TryGetValue(srcLang, out outLang);
            return outLang ?? srcLang;
        }
    }
}
