using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Ralsalia.Server.Common.UserProfiles;
using C = Ralsalia.Server.Common.UserProfiles.UserProfileInfoSerializationConsts;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Writes and reads the CVD objects file (cvd.info) as UTF-8 XML: the machine's properties as
    /// attributes, its drivers' description, and the users' profiles in the profile format of
    /// <see cref="UserProfileInfoSerializer"/>, each under the local user it belongs to.
    /// </summary>
    public class CvdObjectsSerializer
    {
        private const string RootElementName = "CvdObjects";
        private const string DriversInfoElementName = "DriversInfo";

        public byte[] Serialize(CvdObjects cvdObjects)
        {
            var root = new XElement(RootElementName,
                Attribute("Name", cvdObjects.Name),
                new XAttribute("OSVersion", cvdObjects.OSVersion),
                Attribute("OSLicenseType", cvdObjects.OSLicenseType),
                Attribute("Laptop", cvdObjects.Laptop),
                Attribute("MachineVendorName", cvdObjects.MachineVendorName),
                cvdObjects.DriversInfo == null ? null : new XElement(DriversInfoElementName, cvdObjects.DriversInfo),
                cvdObjects.ExtendedProfileInfos == null ? null : new XElement(C.ExtendedUserProfileListRootElementName,
                    cvdObjects.ExtendedProfileInfos.Select(p => new XElement(C.ExtendedUserProfileElementName,
                        Attribute(C.LocalSidAttributeName, p.LocalSid),
                        Attribute(C.LocalUserNameAttributeName, p.LocalUserName),
                        XElement.Parse(UserProfileInfoSerializer.Serialize(p.ProfileInfo))))));
            return Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting));
        }

        public CvdObjects Deserialize(byte[] buffer)
        {
            XElement root;
            using (var reader = new StreamReader(new MemoryStream(buffer), Encoding.UTF8))
            {
                root = XElement.Load(reader);
            }
            XElement drivers = root.Element(DriversInfoElementName);
            XElement profiles = root.Element(C.ExtendedUserProfileListRootElementName);
            return new CvdObjects
            {
                Name = (string)root.Attribute("Name"),
                OSVersion = (int?)root.Attribute("OSVersion") ?? 0,
                OSLicenseType = (string)root.Attribute("OSLicenseType"),
                Laptop = (bool?)root.Attribute("Laptop"),
                MachineVendorName = (string)root.Attribute("MachineVendorName"),
                DriversInfo = drivers == null ? null : drivers.Value,
                ExtendedProfileInfos = profiles == null ? null : profiles.Elements(C.ExtendedUserProfileElementName)
                    .Select(p => new ExtendedUserProfileInfo((string)p.Attribute(C.LocalSidAttributeName),
                                                             (string)p.Attribute(C.LocalUserNameAttributeName),
                                                             ReadProfile(p.Element(C.UserProfileElementName))))
                    .ToList()
            };
        }

        private static XAttribute Attribute(string name, object value)
        {
            return value == null ? null : new XAttribute(name, value);
        }

        private static UserProfileInfo ReadProfile(XElement profile)
        {
            return new UserProfileInfo
            {
                Documents = ReadLibrary(profile.Element(C.DocumentsElementName)),
                Videos = ReadLibrary(profile.Element(C.VideosElementName)),
                Pictures = ReadLibrary(profile.Element(C.PicturesElementName)),
                Music = ReadLibrary(profile.Element(C.MusicElementName)),
                Favorites = ReadFolder(profile.Element(C.FavoritesElementName)),
                Desktop = ReadFolder(profile.Element(C.DesktopElementName))
            };
        }

        private static UserProfileInfo.ShellLibrary ReadLibrary(XElement library)
        {
            var result = new UserProfileInfo.ShellLibrary { DisplayName = (string)library.Attribute(C.DisplayNameAttributeName) };
            foreach (XElement folder in library.Elements(C.FolderElementName))
            {
                result.Folders.Add(ReadFolder(folder));
            }
            return result;
        }

        private static UserProfileInfo.ShellFolder ReadFolder(XElement folder)
        {
            return new UserProfileInfo.ShellFolder
            {
                DisplayName = (string)folder.Attribute(C.DisplayNameAttributeName),
                Path = (string)folder.Attribute(C.PathAttributeName)
            };
        }
    }
}
