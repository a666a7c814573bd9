using System.IO;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// IDriveInfo over System.IO.DriveInfo.
    /// </summary>
    public class RealDriveInfo : IDriveInfo
    {
        private readonly DriveInfo inner;

        public RealDriveInfo(DriveInfo driveInfo)
        {
            inner = driveInfo;
        }

        public string Name { get { return inner.Name; } }
        public DriveType DriveType { get { return inner.DriveType; } }
        public long TotalFreeSpace { get { return inner.TotalFreeSpace; } }
        public long TotalSize { get { return inner.TotalSize; } }
        public string Label { get { return inner.VolumeLabel; } }
    }
}
