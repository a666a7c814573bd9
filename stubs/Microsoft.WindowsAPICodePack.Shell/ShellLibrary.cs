// Stand-in for Microsoft.WindowsAPICodePack.Shell.ShellLibrary, IKnownFolder and KnownFolders: a
// shell library is read from its definition file (%APPDATA%\Microsoft\Windows\Libraries\
// <name>.library-ms), whose locations are listed as <url> elements: a folder path, or
// "knownfolder:{id}", resolved through SHGetKnownFolderPath.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public interface IKnownFolder
    {
        string LocalizedName { get; }

        /// <summary>
        /// The library's definition file.
        /// </summary>
        string Path { get; }
    }

    public static class KnownFolders
    {
        public static IKnownFolder DocumentsLibrary { get { return new LibraryFolder("Documents"); } }
        public static IKnownFolder MusicLibrary { get { return new LibraryFolder("Music"); } }
        public static IKnownFolder PicturesLibrary { get { return new LibraryFolder("Pictures"); } }
        public static IKnownFolder VideosLibrary { get { return new LibraryFolder("Videos"); } }

        private class LibraryFolder : IKnownFolder
        {
            public LibraryFolder(string name)
            {
                LocalizedName = name;
                Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft", "Windows", "Libraries", name + ".library-ms");
            }

            public string LocalizedName { get; private set; }

            public string Path { get; private set; }
        }
    }

    public class ShellLibrary : IEnumerable<ShellFileSystemFolder>, IDisposable
    {
        private const string KnownFolderPrefix = "knownfolder:";
        private readonly List<ShellFileSystemFolder> folders = new List<ShellFileSystemFolder>();

        /// <summary>
        /// Throws when the library's definition file cannot be read. Locations that are not
        /// existing folders are left out.
        /// </summary>
        public static ShellLibrary Load(IKnownFolder sourceKnownFolder, bool readOnly)
        {
            var library = new ShellLibrary();
            var document = new XmlDocument { XmlResolver = null };
            document.Load(sourceKnownFolder.Path);
            foreach (XmlNode url in document.GetElementsByTagName("url"))
            {
                string path = Resolve(url.InnerText.Trim());
                if (path != null && Directory.Exists(path))
                {
                    library.folders.Add(ShellFileSystemFolder.FromFolderPath(path));
                }
            }

            return library;
        }

        private static string Resolve(string location)
        {
            if (!location.StartsWith(KnownFolderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return location;
            }

            string path;
            Guid id = new Guid(location.Substring(KnownFolderPrefix.Length));
            return SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out path) == 0 ? path : null;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, [MarshalAs(UnmanagedType.LPWStr)] out string pszPath);

        public IEnumerator<ShellFileSystemFolder> GetEnumerator()
        {
            return folders.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
