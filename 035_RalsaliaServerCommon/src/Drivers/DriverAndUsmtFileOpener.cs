using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.Drivers
{
    /// <summary>
    /// Opens the files of a driver and USMT download. The device sees them under its image root as
    /// the merged profile manifest mounts them: drivers under "Drv\&lt;logical id&gt;\..." and USMT under
    /// "USMT\..."; they are kept in the service files as "Drv\&lt;logical id&gt;\..." and
    /// "&lt;USMT logical id&gt;\...".
    /// </summary>
    public class DriverAndUsmtFileOpener : IFileOpener
    {
        private const string UsmtFolder = "USMT";

        private readonly IFileOpener serviceFilesOpener;
        private readonly string imageRoot;
        private readonly string usmtLogicalId;

        public DriverAndUsmtFileOpener(IFileOpener serviceFilesOpener, string imageRoot, string usmtLogicalId)
        {
            this.serviceFilesOpener = serviceFilesOpener;
            this.imageRoot = imageRoot.TrimEnd('\\') + "\\";
            this.usmtLogicalId = usmtLogicalId;
        }

        private FileProperties Convert(FileProperties properties)
        {
            string path = properties.path;
            if (path != null && path.StartsWith(imageRoot, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(imageRoot.Length);
            }
            if (!string.IsNullOrEmpty(usmtLogicalId) && path != null &&
                (path.Equals(UsmtFolder, StringComparison.OrdinalIgnoreCase) || path.StartsWith(UsmtFolder + "\\", StringComparison.OrdinalIgnoreCase)))
            {
                path = usmtLogicalId + path.Substring(UsmtFolder.Length);
            }
            return properties.Clone(path);
        }

        public FileSystemId Id
        {
            get { return serviceFilesOpener.Id; }
        }

        public IFileStream OpenFileRead(FileProperties properties)
        {
            return serviceFilesOpener.OpenFileRead(Convert(properties));
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            return serviceFilesOpener.GetMetadata(Convert(properties));
        }
    }
}
