using System.Linq;
using System.Xml.Linq;
using C = Ralsalia.Server.Common.UserProfiles.UserProfileInfoSerializationConsts;

namespace Ralsalia.Server.Common.UserProfiles
{
    /// <summary>
    /// Reads the profile XML that UserProfileInfoSerializer writes; a library or folder the XML
    /// lacks comes back empty.
    /// </summary>
    public static class UserProfileInfoDeserializer
    {
        public static UserProfileInfo Deserialize(string xml)
        {
            XElement root = XElement.Parse(xml);
            return new UserProfileInfo
            {
                Documents = Library(root.Element(C.DocumentsElementName)),
                Videos = Library(root.Element(C.VideosElementName)),
                Pictures = Library(root.Element(C.PicturesElementName)),
                Music = Library(root.Element(C.MusicElementName)),
                Favorites = Folder(root.Element(C.FavoritesElementName)),
                Desktop = Folder(root.Element(C.DesktopElementName))
            };
        }

        private static UserProfileInfo.ShellLibrary Library(XElement element)
        {
            var library = new UserProfileInfo.ShellLibrary();
            if (element != null)
            {
                library.DisplayName = (string)element.Attribute(C.DisplayNameAttributeName);
                library.Folders = element.Elements(C.FolderElementName).Select(Folder).ToList();
            }
            return library;
        }

        private static UserProfileInfo.ShellFolder Folder(XElement element)
        {
            return element == null
                ? new UserProfileInfo.ShellFolder()
                : new UserProfileInfo.ShellFolder { DisplayName = (string)element.Attribute(C.DisplayNameAttributeName), Path = (string)element.Attribute(C.PathAttributeName) };
        }
    }
}
