using System.Reflection;
using System.Threading;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Desktop.Notification.Tests
{
    [Collection("World")]
    public class NotifierTests : System.IDisposable
    {
        private readonly TestWorld world = new TestWorld();

        public void Dispose()
        {
            world.Dispose();
        }

        [Fact]
        public void StatusIsAHeartbeatCarriesThePolicyAndReachesTheTray()
        {
            var status = new DesktopServiceStatus { policyId = new PolicyIdentifier(7) };
            new Notifier().SetStatus(status);
            Assert.Equal(new[] { "ServiceIsAlive" }, world.Calls);
            world.AssertTakesPolicy(7);
            Assert.Same(status, world.Gui.Status);
        }

        [Fact]
        public void AnnouncementsBecomeBalloonsThatOpenTheStatusOrTheDiskCleanup()
        {
            var notifier = new Notifier();
            Assert.False(notifier.Announce(Announcement.None, ""));
            Assert.True(notifier.Announce(Announcement.MigrationCompleted, "done"));
            Assert.Equal(BalloonClickResult.ShowStatusWindow, world.Gui.ClickResult);
            Assert.Equal(NotificationResources.GetString("MigrationCompletedMessage") + System.Environment.NewLine + "done", world.Gui.BalloonText);

            notifier.AnnounceNotEnoughDiskSpace("C", 3 * 1024 * 1024, DiskSpaceIssueType.DownloadDiskSpaceIssue);
            Assert.Equal(BalloonClickResult.StartDiskCleanup, world.Gui.ClickResult);
            Assert.Equal(string.Format(NotifyResources.NotEnoughDiskSpaceWithSizeMessageFormat, "C", 3), world.Gui.BalloonText);
        }

        [Fact]
        public void StreamingAnnouncementNamesTheRequestingProgram()
        {
            var notifier = new Notifier();
            notifier.AnnounceStreaming(@"C:\f.doc", @"C:\w.exe", StreamingAnnounceType.Downloading);
            notifier.HideStreamingAnnouncement(@"C:\f.doc");
            Assert.Equal(new[] { @"StreamingBalloon Streaming downloading|C:\f.doc|Editor", @"HideStreamingBalloon C:\f.doc" }, world.Gui.Calls);
        }

        [Fact]
        public void AClickOnTheStreamingBalloonsMessageClicksTheBalloonOnce()
        {
            // A form needs an X display under Mono: where none is set, one is started for the test.
            System.Diagnostics.Process display = null;
            if (string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("DISPLAY")))
            {
                display = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
                System.Environment.SetEnvironmentVariable("DISPLAY", ":" + display.StandardOutput.ReadLine());
            }
            try
            {
                using (var balloon = new StreamingBalloon())
                {
                    var clicks = 0;
                    balloon.Click += (sender, e) => clicks++;
                    var message = typeof(StreamingBalloon).GetField("messageLabel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(balloon);
                    typeof(System.Windows.Forms.Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(message, new object[] { System.EventArgs.Empty });
                    Assert.Equal(1, clicks);
                }
            }
            finally
            {
                if (display != null)
                {
                    display.Kill();
                    display.WaitForExit();
                    System.Environment.SetEnvironmentVariable("DISPLAY", null);
                }
            }
        }

        [Fact]
        public void UserDataAndWebAccessActivationComeFromTheTraysUser()
        {
            var notifier = new Notifier();
            Assert.Equal(new UserData(@"DOM\user", "g1;g2"), notifier.GetUserData());
            notifier.RequestWebAccessActivation("please");
            Assert.Equal("AskForCredentials please WebAccess", world.Gui.Calls[0]);
        }

        [Fact]
        public void RebootWithoutTimeoutOnlyTellsTheUser()
        {
            bool cancelled;
            BootNagLogic.Go(RebootRequestType.Restore, false, out cancelled);
            Assert.False(cancelled);
            Assert.Equal(new[] { "Type Restore", "Show False 900" }, world.BootNag.Calls);
        }

        [Fact]
        public void RebootWithTimeoutWaitsForTheAnswerAndLaterCancels()
        {
            world.SendPolicy(1, "bootNagTimeoutInSeconds", "30");
            new Thread(() => { Thread.Sleep(200); BootNagLogic.Answer(false); }).Start();
            bool cancelled;
            BootNagLogic.Go(RebootRequestType.WindowsUpdate, true, out cancelled);
            Assert.True(cancelled);
            Assert.Equal("Hide", world.BootNag.Calls[world.BootNag.Calls.Count - 1]);
            Assert.False(BootNagLogic.ShowNagIfNeeded());
        }

        [Fact]
        public void RebootWithTimeoutGoesAheadWhenNobodyAnswers()
        {
            world.SendPolicy(1, "bootNagTimeoutInSeconds", "1");
            bool cancelled;
            BootNagLogic.Go(RebootRequestType.DownloadImage, true, out cancelled);
            Assert.False(cancelled);
            Assert.Contains("Progress 0", world.BootNag.Calls);
        }
    }
}
