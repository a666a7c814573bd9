using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.UserProfiles
{
    /// <summary>
    /// The shell folders and libraries of a desktop user's profile, as the server keeps them to
    /// show the user's files: the Documents, Videos, Pictures and Music libraries and the Favorites
    /// and Desktop folders.
    /// </summary>
    public class UserProfileInfo
    {
        public class ShellFolder
        {
            public string DisplayName { get; set; }
            public string Path { get; set; }
        }

        public class ShellLibrary
        {
            public ShellLibrary()
            {
                Folders = new List<ShellFolder>();
            }

            public string DisplayName { get; set; }
            public IList<ShellFolder> Folders { get; set; }
        }

        public ShellLibrary Documents { get; set; }
        public ShellLibrary Videos { get; set; }
        public ShellLibrary Pictures { get; set; }
        public ShellLibrary Music { get; set; }
        public ShellFolder Favorites { get; set; }
        public ShellFolder Desktop { get; set; }

        /// <summary>
        /// The folders of a profile a desktop reported; a folder or library it did not report is
        /// empty.
        /// </summary>
        public static UserProfileInfo CreateFromUserProfile(UserProfile profile)
        {
            return new UserProfileInfo
            {
                Documents = Library(profile.Documents),
                Videos = Library(profile.Videos),
                Pictures = Library(profile.Pictures),
                Music = Library(profile.Music),
                Favorites = Folder(profile.Favorites),
                Desktop = Folder(profile.Desktop)
            };
        }

        private static ShellFolder Folder(Ralsalia.Common.SerializedObjects.ShellFolder folder)
        {
            return folder == null ? new ShellFolder() : new ShellFolder { DisplayName = folder.DisplayName, Path = folder.Path };
        }

        private static ShellLibrary Library(Ralsalia.Common.SerializedObjects.ShellLibrary library)
        {
            return library == null
                ? new ShellLibrary()
                : new ShellLibrary { DisplayName = library.DisplayName, Folders = (library.Folder ?? new Ralsalia.Common.SerializedObjects.ShellFolder[0]).Select(Folder).ToList() };
        }

        internal static Ralsalia.Common.SerializedObjects.ShellFolder ToShellFolder(ShellFolder folder)
        {
            return new Ralsalia.Common.SerializedObjects.ShellFolder { DisplayName = folder.DisplayName, Path = folder.Path };
        }

        internal static Ralsalia.Common.SerializedObjects.ShellLibrary ToShellLibrary(ShellLibrary library)
        {
            return new Ralsalia.Common.SerializedObjects.ShellLibrary { DisplayName = library.DisplayName, Folder = library.Folders.Select(ToShellFolder).ToArray() };
        }
    }
}
