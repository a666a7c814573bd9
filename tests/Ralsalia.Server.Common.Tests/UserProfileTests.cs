using System;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class UserProfileTests : IDisposable
    {
        private readonly SqliteDatabase sqlite = new SqliteDatabase();

        public void Dispose()
        {
            sqlite.Dispose();
        }

        /// <summary>
        /// The profiles a device reports are kept on its CVD's user rows, a user by SID: one no
        /// longer reported leaves.
        /// </summary>
        [Fact]
        public void ReportedProfileIsKeptAsVersionedXmlOfItsLibrariesAndFolders()
        {
            var operations = sqlite.Environment.CommonStorageOperations;
            var cvd = new Pvd { Name = "pc" };
            sqlite.Storage.RunUpdate(s => s.Save(cvd));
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

            sqlite.Storage.RunUpdate(s => operations.UpdateCvdUsers(s, cvd.PvdId, new[] { new UserProfile { Sid = "S-1-5-21-2", UserName = "bob" } }));
            sqlite.Storage.RunUpdate(s => operations.UpdateCvdUsers(s, cvd.PvdId, new[] { reported }));

            CvdUserProfile kept = sqlite.Storage.RunQuery(s => operations.FetchCvdUsers(s, cvd.PvdId)).Single();
            Assert.Equal(new[] { "S-1-5-21-1", "ann" }, new[] { kept.LocalSid, kept.LocalUserName });
            Assert.Equal("<UserProfileInfo Version=\"2\">" +
                         "<Documents DisplayName=\"Documents\"><Folder DisplayName=\"My Documents\" Path=\"C:\\Users\\ann\\Documents\" /></Documents>" +
                         "<Videos /><Pictures /><Music /><Favorites />" +
                         "<Desktop DisplayName=\"Desktop\" Path=\"C:\\Users\\ann\\Desktop\" /></UserProfileInfo>", kept.ProfileInfo);
        }
    }
}
