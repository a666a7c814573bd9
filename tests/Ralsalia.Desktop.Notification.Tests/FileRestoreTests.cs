using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Xunit;

namespace Ralsalia.Desktop.Notification.Tests
{
    [Collection("World")]
    public class FileRestoreTests : System.IDisposable
    {
        private readonly TestWorld world = new TestWorld();

        public void Dispose()
        {
            world.Dispose();
        }

        private static TimeMachineStatus ServerFailure()
        {
            return TimeMachineStatus.CreateServerStatus(new Ralsalia.Common.ServerError(Ralsalia.Common.ServerError.Code.NetworkError));
        }

        [Fact]
        public void RecycleBinAsksForArchivesThenDeletedFilesOfTheGivenFolders()
        {
            var logic = RecycleBinLogic.CreateRecycleBin();
            logic.Go(new[] { @"C:\Users\me\Documents" });
            Assert.Equal(new[] { "GetArchives" }, world.TimeMachine.Calls);
            Assert.Equal(new[] { "ViewArchivedFilesLook False", "ShowGui" }, world.Gui.Calls);

            logic.OnGetArchivesComplete(new[] { new ArchiveItem() }, TimeMachineStatus.CreateSuccessStatus());
            logic.GetDeletedFiles(new ImageVersion(3, 0));
            Assert.Equal(@"GetDeletedFiles C:\Users\me\Documents", world.TimeMachine.Calls[1]);
            logic.OnGetDeletedFilesComplete(new[] { "a.txt" }, new[] { "Old" }, TimeMachineStatus.CreateSuccessStatus());
            Assert.Equal(new[] { "SetArchives", "Initialize a.txt|Old" }, world.Gui.Calls.GetRange(2, 2));
        }

        [Fact]
        public void RecycleBinReportsFailuresAndAnEmptyBin()
        {
            var logic = RecycleBinLogic.CreateRecycleBin();
            logic.OnGetDeletedFilesComplete(new string[0], new string[0], ServerFailure());
            logic.OnGetDeletedFilesComplete(new string[0], new string[0], TimeMachineStatus.CreateSuccessStatus());
            Assert.StartsWith("FailInitialize ", world.Gui.Calls[0]);
            Assert.Equal("FailInitialize " + NotifyResources.EmptyRecycleBinMessage, world.Gui.Calls[1]);
        }

        [Fact]
        public void OneRestoreSessionAtATimeUntilTheRecycleBinCloses()
        {
            var logic = RecycleBinLogic.CreateRecycleBin();
            logic.Go(new[] { "a" });
            logic.Go(new[] { "b" });
            Assert.Single(world.TimeMachine.Calls);

            logic.Close();
            Assert.Contains("CancelGetDeletedFiles", world.TimeMachine.Calls);
            logic.Go(new[] { "c" });
            Assert.Equal("GetArchives", world.TimeMachine.Calls[world.TimeMachine.Calls.Count - 1]);
        }

        [Fact]
        public void ViewArchivedFilesTravelsAsMarkedFolderList()
        {
            string[] request = TimeMachineHelper.ViewAllArchivedFilesForDirectory(@"C:\Data");
            Assert.True(TimeMachineHelper.ShouldViewAllArchivedFiles(request));
            Assert.False(TimeMachineHelper.ShouldViewAllArchivedFiles(new[] { @"C:\Data" }));

            RecycleBinLogic.CreateRecycleBin().Go(request);
            Assert.Equal("ViewArchivedFilesLook True", world.Gui.Calls[0]);
        }

        [Fact]
        public void SingleFileRestoreMovesTheDownloadedCopyToTheChosenPlace()
        {
            var parent = new FakeGui();
            var logic = new SingleFileRestoreLogic(@"C:\d\a.txt", true, parent, new ArchiveItem());
            Assert.Equal("Disable", parent.Calls[0]);
            Assert.Equal("SetArchives", world.Gui.Calls[0]);

            logic.OnGetFileVersionsComplete(new[] { new SingleFileVersion { size = 2048 } }, TimeMachineStatus.CreateSuccessStatus());
            logic.StartRestore(new ImageVersion(3, 0), @"C:\out\a.txt");
            Assert.Equal(@"RestoreFile C:\d\a.txt 42", world.TimeMachine.Calls[0]);

            logic.OnRestoreFileComplete(@"C:\tmp\x", TimeMachineStatus.CreateSuccessStatus());
            Assert.Contains(@"Move C:\tmp\x > C:\out\a.txt", world.Calls);
            Assert.Equal(new[] { "ShowVersion 2048", "StartDownload", "FinishDownload" }, world.Gui.Calls.GetRange(1, 3));
            Assert.Equal(@"DownloadCompleted C:\out\a.txt", parent.Calls[1]);

            logic.Close();
            Assert.Equal("Enable", parent.Calls[2]);
        }

        [Fact]
        public void SingleFileRestoreFailsWhenTheItemHasNoVersionOrTheRestoreFails()
        {
            var logic = new SingleFileRestoreLogic(@"C:\d\a.txt", true, null, null);
            Assert.Equal("GetArchives", world.TimeMachine.Calls[0]);
            Assert.False(FileRestoreGuiLock.AttemptLock());

            logic.OnGetFileVersionsComplete(new SingleFileVersion[0], TimeMachineStatus.CreateSuccessStatus());
            Assert.Equal("FailInitialize " + TimeMachineStatus.FailedToRetrieveArchivedManifest.ToMessage(), world.Gui.Calls[0]);
            logic.OnRestoreFileComplete(null, ServerFailure());
            Assert.StartsWith("FailDownload ", world.Gui.Calls[1]);
            Assert.DoesNotContain(world.Calls, call => call.StartsWith("Move"));

            logic.Close();
            Assert.True(FileRestoreGuiLock.AttemptLock());
        }
    }
}
