using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.UserProfiles;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class CvdObjectsTests
    {
        [Fact]
        public void TheCvdInfoAnUploadWritesGivesBackTheMachineAndItsUsersProfiles()
        {
            var reported = new UserProfile
            {
                Documents = new ShellLibrary { DisplayName = "Documents", Folder = new[] { new ShellFolder { Path = @"C:\Users\ann\Documents" } } },
                Desktop = new ShellFolder { Path = @"C:\Users\ann\Desktop" }
            };
            var profiles = new List<ExtendedUserProfileInfo> { new ExtendedUserProfileInfo("S-1-5-21-1", "ann", UserProfileInfo.CreateFromUserProfile(reported)) };
            var cvd = new Pvd { Name = "pc-7", OSVersion = (int)OSVersion.Win7, Laptop = true };
            var serializer = new CvdObjectsSerializer();

            CvdObjects read = serializer.Deserialize(serializer.Serialize(new CvdObjects(cvd, "drivers", profiles)));

            Assert.Equal("pc-7", read.ToCvd().Name);
            Assert.Equal((int)OSVersion.Win7, read.OSVersion);
            Assert.True(read.Laptop);
            Assert.Null(read.MachineVendorName);
            Assert.Equal("drivers", read.DriversInfo);
            Assert.Equal("ann", read.ExtendedProfileInfos[0].LocalUserName);
            Assert.Equal(@"C:\Users\ann\Documents", read.ExtendedProfileInfos[0].ToUserProfile().Documents.Folder[0].Path);
            Assert.Equal(@"C:\Users\ann\Desktop", read.ExtendedProfileInfos[0].ProfileInfo.Desktop.Path);
        }
    }
}
