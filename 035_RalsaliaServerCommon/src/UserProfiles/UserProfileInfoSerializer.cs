using System.Linq;
using System.Xml.Linq;
using C = Ralsalia.Server.Common.UserProfiles.UserProfileInfoSerializationConsts;

namespace Ralsalia.Server.Common.UserProfiles
{
    /// <summary>
    /// Writes a user's profile folders as the XML kept with the desktop's user: a UserProfileInfo
    /// element of the current version, one element a library holding its Folder elements, and one
    /// element a folder, each with its display name and path.
    /// </summary>
    public static class UserProfileInfoSerializer
    {
        public static string Serialize(UserProfileInfo profileInfo)
        {
            return new XElement(C.UserProfileElementName,
                new XAttribute(C.VersionAttributeName, C.CurrentVersion),
                Library(C.DocumentsElementName, profileInfo.Documents),
                Library(C.VideosElementName, profileInfo.Videos),
                Library(C.PicturesElementName, profileInfo.Pictures),
                Library(C.MusicElementName, profileInfo.Music),
                Folder(C.FavoritesElementName, profileInfo.Favorites),
                Folder(C.DesktopElementName, profileInfo.Desktop)).ToString(SaveOptions.DisableFormatting);
        }

        private static XElement Library(string name, UserProfileInfo.ShellLibrary library)
        {
            return new XElement(name, DisplayName(library.DisplayName), library.Folders.Select(f => Folder(C.FolderElementName, f)));
        }

        private static XElement Folder(string name, UserProfileInfo.ShellFolder folder)
        {
            return new XElement(name, DisplayName(folder.DisplayName),
                folder.Path == null ? null : new XAttribute(C.PathAttributeName, folder.Path));
        }

        private static XAttribute DisplayName(string displayName)
        {
            return displayName == null ? null : new XAttribute(C.DisplayNameAttributeName, displayName);
        }
    }
}
