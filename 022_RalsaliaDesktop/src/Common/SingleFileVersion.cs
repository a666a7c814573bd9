/*
 * Describes one stored version of a file: the image version it belongs to, when its snapshot was
 * made, its size and its modification time.
 */
namespace Ralsalia.Desktop.Common
{
    using System;
    using Ralsalia.Common.SerializedObjects;

    [Serializable]
    public struct SingleFileVersion
    {
        public ImageVersion imageVersion;
        public DateTime snapshotCreationTime;
        public Int64 size;
        public DateTime modifyTime;
        public override string ToString()
        {
            return string.Format("SingleFileVersion [imageVersion {0}, snapshotCreationTime {1}, size {2}, modify time {3}]", imageVersion, snapshotCreationTime, size, modifyTime);
        }
    }
}
