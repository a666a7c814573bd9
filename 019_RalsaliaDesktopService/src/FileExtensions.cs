using System.Linq;
using Ralsalia.Common.DesktopConfiguration;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// File extensions by kind, each with its leading dot (".dll").
    /// </summary>
    public static class FileExtensions
    {
        /// <summary>
        /// Extensions of executable and related files, from the peFileTypes setting.
        /// </summary>
        public static string[] PeExtensions
        {
            get
            {
                return T.Self.GetConfiguration().GetConfigMultiString(ConfigurationKeys.PeFileTypes)
                    .Select(ext => "." + ext.TrimStart('.')).ToArray();
            }
        }
    }
}
