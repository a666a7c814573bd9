namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// A folder of another file system seen as a file system of its own: every path is taken
    /// relative to the mount folder.
    /// </summary>
    public class MountedFileSystem : PathConvertingFileSystem
    {
        public MountedFileSystem(IFileSystem fileSystem, string mountPath)
            : base(fileSystem, new MountPathConverter(mountPath))
        {
        }

        private sealed class MountPathConverter : IPathConverter
        {
            private readonly string root;

            public MountPathConverter(string mountPath)
            {
                root = mountPath.TrimEnd('\\', '/');
            }

            public string Encode(string path)
            {
                string relative = path.TrimStart('\\', '/');
                return relative.Length == 0 ? root : root + "\\" + relative;
            }

            public string Decode(string path)
            {
                if (path.StartsWith(root + "\\", System.StringComparison.OrdinalIgnoreCase))
                {
                    return path.Substring(root.Length + 1);
                }
                return string.Equals(path, root, System.StringComparison.OrdinalIgnoreCase) ? string.Empty : path;
            }

            /// <summary>
            /// Listed names are relative to the listed folder and need no change; a full path is
            /// made relative to the mount folder.
            /// </summary>
            public string Decode(string pathBase, string decodeTarget)
            {
                return Decode(decodeTarget);
            }
        }
    }
}
