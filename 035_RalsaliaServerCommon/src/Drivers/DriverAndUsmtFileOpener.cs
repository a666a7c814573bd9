using System;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.Drivers
{
    /// <summary>
    /// Opens the files of a driver profile manifest (drivers mounted under "&lt;image root&gt;\Drv\&lt;id&gt;", the
    /// USMT package under "&lt;image root&gt;\USMT") where the service files keep them: the image root is
    /// taken off, "Drv\&lt;id&gt;\..." stays as it is and "USMT\..." is read below the USMT's logical id.
    /// </summary>
    public class DriverAndUsmtFileOpener : IFileOpener
    {
        private const string UsmtFolder = "USMT";

        private readonly IFileOpener fileOpener;
        private readonly string imageRoot;
        private readonly string usmtLogicalId;

        public DriverAndUsmtFileOpener(IFileOpener fileOpener, string imageRoot, string usmtLogicalId)
        {
            this.fileOpener = fileOpener;
            this.imageRoot = (imageRoot ?? string.Empty).TrimEnd('\\', '/');
            this.usmtLogicalId = usmtLogicalId;
        }

        public FileSystemId Id
        {
            get { return fileOpener.Id; }
        }

        public IFileStream OpenFileRead(FileProperties properties)
        {
            return fileOpener.OpenFileRead(Translate(properties));
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            return fileOpener.GetMetadata(Translate(properties));
        }

        private FileProperties Translate(FileProperties properties)
        {
            return properties.path == null ? properties : properties.Clone(TranslatePath(properties.path));
        }

        private string TranslatePath(string path)
        {
            string relative = path;
            if (IsAtOrBelow(path, imageRoot))
            {
                relative = path.Substring(imageRoot.Length);
            }
            relative = relative.TrimStart('\\', '/');

            if (!string.IsNullOrEmpty(usmtLogicalId) && IsAtOrBelow(relative, UsmtFolder))
            {
                return usmtLogicalId.TrimEnd('\\') + relative.Substring(UsmtFolder.Length);
            }
            return relative;
        }

        private static bool IsAtOrBelow(string path, string folder)
        {
            return folder.Length > 0 && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) &&
                   (path.Length == folder.Length || path[folder.Length] == '\\' || path[folder.Length] == '/');
        }
    }
}
