using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.UserProfiles;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class UserProfileTests
    {
        [Fact]
        public void ReportedProfileIsKeptAsVersionedXmlOfItsLibrariesAndFolders()
        {
            var reported = new UserProfile
            {
                Sid = "S-1-5-21-1",
                UserName = "ann",
                Documents = new ShellLibrary
                {
                    DisplayName = "Documents",
                    Folder = new[] { new ShellFolder { DisplayName = "My Documents", Path = @"C:\Users\ann\Documents" } }
                },
                Desktop = new ShellFolder { DisplayName = "Desktop", Path = @"C:\Users\ann\Desktop" }
            };

            string xml = UserProfileInfoSerializer.Serialize(UserProfileInfo.CreateFromUserProfile(reported));

            Assert.Equal("<UserProfileInfo Version=\"2\">" +
                         "<Documents DisplayName=\"Documents\"><Folder DisplayName=\"My Documents\" Path=\"C:\\Users\\ann\\Documents\" /></Documents>" +
                         "<Videos /><Pictures /><Music /><Favorites />" +
                         "<Desktop DisplayName=\"Desktop\" Path=\"C:\\Users\\ann\\Desktop\" /></UserProfileInfo>", xml);
        }
    }
}
