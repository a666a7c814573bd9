using Ralsalia.Common;

namespace Ralsalia.Desktop.AppConvert
{
    /// <summary>
    /// Where the mounted app stack disk and its svroot (the layer's c:) are, set once per process
    /// by AppConverter.
    /// </summary>
    public static class PathConvert
    {
        public static string VirtualDiskMountPath { get; set; }
        public static string VirtualDiskSvrFolder { get; set; }
        public static string CacheDir { get; set; }
        public static string Unique { get; set; }

        /// <summary>
        /// A path of the layer's c: in the svroot: "c:\windows\assembly" gives
        /// "&lt;svroot&gt;\windows\assembly".
        /// </summary>
        public static string PathInVirtualDiskSvrFolder(string path)
        {
            return PathUtils.FullPath(VirtualDiskSvrFolder, PathUtils.PathWithoutVolume(path));
        }

        public static string PathInVirtualDiskMountPath(string relativePath)
        {
            return PathUtils.FullPath(VirtualDiskMountPath, relativePath);
        }
    }
}
