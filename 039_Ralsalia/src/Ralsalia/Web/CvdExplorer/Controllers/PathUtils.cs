using System.Web.Mvc;

namespace Ralsalia.Web.CvdExplorer.Controllers
{
    /// <summary>
    /// Provides support for converting file paths to URL format and vice versa.
    /// </summary>
    public static class PathUtils
    {
        /// <summary>
        /// Encodes file paths into a sanitized URL.
        /// </summary>
        /// <param name="path">The file path to encode.</param>
        /// <returns>The encoded file path.</returns>
        public static string FilePathToURL(this HtmlHelper helper, string path)
        {
            // Null and empty paths both map to an empty string.
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            // Backslashes are replaced first, then the characters that would break or be
            // reinterpreted in a URL segment are swapped for ((..)) markers. For example, C:\a.b
            // becomes C((Semi))/a((Dot))b. Paths already containing a marker text do not
            // round-trip.
            return path
                .Replace("\\", "/")
                .Replace("+", "((Pl))")
                .Replace("#", "((Num))")
                .Replace("%", "((Per))")
                .Replace("&", "((Amp))")
                .Replace(":", "((Semi))")
                .Replace(".", "((Dot))");
        }

        /// <summary>
        /// Decodes URLs back into file paths
        /// </summary>
        /// <param name="URL">An already encoded URL</param>
        /// <returns>The original path that was encoded</returns>
        public static string URLToFilePath(this HtmlHelper helper, string URL)
        {
            if (string.IsNullOrEmpty(URL))
            {
                return string.Empty;
            }
            // Reverses FilePathToURL. The slash-to-backslash step runs before the markers are
            // restored, so a path holding a literal '/' returns with a backslash.
            return URL
                .Replace("/", "\\")
                .Replace("((Pl))", "+")
                .Replace("((Num))", "#")
                .Replace("((Per))", "%")
                .Replace("((Amp))", "&")
                .Replace("((Semi))", ":")
                .Replace("((Dot))", ".");
        }
    }
}
