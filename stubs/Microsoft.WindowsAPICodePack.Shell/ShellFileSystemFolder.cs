// Stand-in for Microsoft.WindowsAPICodePack.Shell.ShellFileSystemFolder: a file-system folder; its
// display name is the folder's own name.
using System;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum DisplayNameType
    {
        Default
    }

    public class ShellFileSystemFolder : IDisposable
    {
        private ShellFileSystemFolder(string path)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(Name))
            {
                Name = path;
            }
        }

        public string Name { get; private set; }

        public string Path { get; private set; }

        /// <summary>
        /// Throws DirectoryNotFoundException for a folder that does not exist.
        /// </summary>
        public static ShellFileSystemFolder FromFolderPath(string path)
        {
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException(path);
            }

            return new ShellFileSystemFolder(path);
        }

        public string GetDisplayName(DisplayNameType displayNameType)
        {
            return Name;
        }

        public void Dispose()
        {
        }
    }
}
