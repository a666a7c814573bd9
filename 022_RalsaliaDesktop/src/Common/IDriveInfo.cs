/*
 * Mirrors the drive properties of System.IO DriveInfo so that drive queries can be substituted.
 */
using System.IO;

namespace Ralsalia.Desktop.Common
{
    public interface IDriveInfo
    {
        string Name { get; }

        DriveType DriveType { get; }

        long TotalFreeSpace { get; }

        long TotalSize { get; }

        string Label { get; }
    }
}
