using System;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Tools.Common
{
    /// <summary>
    /// The paths of a volume whose SIS config asks for an extension (SisV2Config.AddExtension): a
    /// path is stored with "." and the extension appended, and read back without it.
    /// </summary>
    public class ExtensionAddingPathConverter : IPathConverter
    {
        private readonly string suffix;

        public ExtensionAddingPathConverter(string extension)
        {
            suffix = "." + extension.TrimStart('.');
        }

        public string Encode(string path)
        {
            if (string.IsNullOrEmpty(path) || path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            return path + suffix;
        }

        public string Decode(string path)
        {
            if (path != null && path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return path.Substring(0, path.Length - suffix.Length);
            }
            return path;
        }

        public string Decode(string pathBase, string decodeTarget)
        {
            return Decode(decodeTarget);
        }
    }
}
