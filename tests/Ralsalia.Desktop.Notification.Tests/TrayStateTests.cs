using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Desktop.Notification.Tests
{
    public class TrayStateTests
    {
        private static DesktopServiceStatus Status(DesktopState state, bool connected = true)
        {
            return new DesktopServiceStatus { state = state, connected = connected };
        }

        [Fact]
        public void IconFollowsTheStatusInPriorityOrder()
        {
            Assert.Equal("MalfunctionIcon", FaceSelector.SelectIconForStatus(Status(DesktopState.Malfunction, false)));
            Assert.Equal("RecordingIcon", FaceSelector.SelectIconForStatus(Status(DesktopState.PostLayerRecording_Initializing)));
            Assert.Equal("PendingIcon", FaceSelector.SelectIconForStatus(Status(DesktopState.UploadChanges | DesktopState.PasswordPending, false)));
            Assert.Equal("DisconnectedIcon", FaceSelector.SelectIconForStatus(Status(DesktopState.UploadChanges, false)));
            Assert.Equal("InitializingIcon", FaceSelector.SelectIconForStatus(Status(DesktopState.Restore_Initializing)));
            Assert.Equal("PendingIcon", FaceSelector.SelectIconForStatus(Status(DesktopState.DownloadImage | DesktopState.PausedSubstate)));
            Assert.Equal("SnoozedIcon", FaceSelector.SelectIconForStatus(Status(DesktopState.Snoozed)));
            Assert.Equal("ConnectedIcon", FaceSelector.SelectIconForStatus(Status(DesktopState.PvdPending)));
        }

        [Fact]
        public void CurrentActionShowsIgnitionStepsOrTheStateWithProgressUnlessPaused()
        {
            var ignition = Status(DesktopState.Idle);
            ignition.ignitionStepDescriptionResourceKey = "Step";
            ignition.currentIgnitionStepIndex = 3;
            ignition.totalIgnitionSteps = 7;
            Assert.Equal("Completing system update: step 3 of 7", FaceSelector.GetCurrentActionString(ignition));

            var streaming = Status(DesktopState.Streaming);
            streaming.progress.currentBytes = 1;
            streaming.progress.totalBytes = 4;
            Assert.Equal("Streaming - 25%", FaceSelector.GetCurrentActionString(streaming));

            streaming.state |= DesktopState.PausedSubstate;
            Assert.DoesNotContain("%", FaceSelector.GetCurrentActionString(streaming));
        }

        [Fact]
        public void SyncNowIsOfferedWhenIdleSnoozedOrAroundABranchReflectorOnly()
        {
            Assert.True(DesktopStateLore.IsStateRelevantForSyncNow(Status(DesktopState.Idle)));
            Assert.True(DesktopStateLore.IsStateRelevantForSyncNow(Status(DesktopState.BranchReflectorIsBusy)));
            Assert.False(DesktopStateLore.IsStateRelevantForSyncNow(Status(DesktopState.UploadChanges)));
            Assert.True(DesktopStateLore.IsInLayerCapture(DesktopState.PreLayerRecording));
            Assert.False(DesktopStateLore.IsInLayerCapture(DesktopState.Restore));
        }

        [Fact]
        public void BaseImageIsShownOnlyOutsideTheLoadingStates()
        {
            var status = Status(DesktopState.Idle);
            Assert.False(DesktopStateLore.ActualBaseImageAvailable(status));
            status.actualBaseImage = new BiInfo();
            Assert.True(DesktopStateLore.ActualBaseImageAvailable(status));
            status.state = DesktopState.DownloadImage;
            Assert.False(DesktopStateLore.ActualBaseImageAvailable(status));
        }

        [Fact]
        public void SnoozeLengthsReadAsMinutesHoursOrDays()
        {
            Assert.Equal("1 minute", SnoozeStrings.GetHumanReadableMinutesString(0));
            Assert.Equal("30 minutes", SnoozeStrings.GetHumanReadableMinutesString(30));
            Assert.Equal("1 hour", SnoozeStrings.GetHumanReadableMinutesString(90));
            Assert.Equal("2 hours", SnoozeStrings.GetHumanReadableMinutesString(150));
            Assert.Equal("1 day", SnoozeStrings.GetHumanReadableMinutesString(47 * 60));
            Assert.Equal("2 days", SnoozeStrings.GetHumanReadableMinutesString(2880));
            Assert.Equal("15 minutes", SnoozeStrings.GetShortSnoozeString());
        }

        [Fact]
        public void OnlyTheUsersOwnAndThePublicProfileAreSafeUnderTheProfilesRoot()
        {
            const string root = @"C:\Users";
            const string mine = @"C:\Users\me";
            Assert.True(UserProfileFetcher.IsSafeUserProfileFolder(@"C:\Users\me\Documents", root, mine));
            Assert.True(UserProfileFetcher.IsSafeUserProfileFolder(@"C:\Users\Public\Documents", root, mine));
            Assert.True(UserProfileFetcher.IsSafeUserProfileFolder(@"D:\Data", root, mine));
            Assert.False(UserProfileFetcher.IsSafeUserProfileFolder(@"C:\Users\other\Documents", root, mine));
            Assert.False(UserProfileFetcher.IsSafeUserProfileFolder(@"C:\", root, mine));
            Assert.False(UserProfileFetcher.IsSafeUserProfileFolder(root, root, mine));
        }
    }
}
