using System;
using System.Collections.Generic;
using Timer = System.Threading.Timer;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Xunit;

namespace Ralsalia.Desktop.Notification.Tests
{
    [CollectionDefinition("World", DisableParallelization = true)]
    public class WorldCollection
    {
    }

    /// <summary>
    /// A tray world without windows or a service: GUIs and the time machine are recorders, the
    /// file-restore lock, the threads, the configuration and the teller logic are the tray's own, and
    /// the service's channel answers a policy request with Policy, or fails as a timed-out channel
    /// does while Policy is null.
    /// </summary>
    public class TestWorld : T, ITeller, IDisposable
    {
        public readonly List<string> Calls = new List<string>();
        public readonly FakeGui Gui = new FakeGui();
        public readonly FakeTimeMachine TimeMachine = new FakeTimeMachine();
        public readonly FakeBootNagGui BootNag = new FakeBootNagGui();
        public readonly Configuration Configuration = new Configuration();
        public DesktopPolicy Policy = new DesktopPolicy();
        public volatile int PolicyRequests;
        private readonly ITellerLogic tellerLogic;

        public TestWorld()
        {
            T.SetWorld(this);
            tellerLogic = new TellerLogic();
            FileRestoreGuiLock.ReleaseLock();
        }

        /// <summary>
        /// Waits until the tray has taken the policy of that id from the service (two seconds at most).
        /// </summary>
        public void AssertTakesPolicy(int policyId)
        {
            for (int i = 0; i < 100 && (Configuration.PolicyId == null || Configuration.PolicyId.ID != policyId); i++)
            {
                System.Threading.Thread.Sleep(20);
            }
            Assert.Equal(policyId, Configuration.PolicyId.ID);
        }

        /// <summary>
        /// The service sends a new policy that sets the key, and the tray takes it.
        /// </summary>
        public void SendPolicy(int policyId, string key, string value)
        {
            Policy = new DesktopPolicy { Configuration = new DesktopPolicyConfiguration { Config = new[] { new ConfigurationType { Name = key, Value = value } } } };
            Configuration.UpdatePolicyIfNeeded(new PolicyIdentifier(policyId));
            AssertTakesPolicy(policyId);
        }

        public void Dispose()
        {
            FileRestoreGuiLock.ReleaseLock();
            T.SetWorld(null);
        }

        public override INotifyGui GetNotifyGui() { return Gui; }
        public override IRecycleBinGui CreateRecycleBinGui(IRecycleBinLogic logic) { return Gui; }
        public override ISingleFileRestoreGui CreateSingleFileRestoreGui(string path, bool isFile, ISingleFileRestoreLogic logic) { return Gui; }
        public override ITimeMachineProxy CreateTimeMachine(ITimeMachineCallback callback) { return TimeMachine; }
        public override IBootNagGui GetBootNagGui() { return BootNag; }
        public override bool GrabFileRestoreLock() { return FileRestoreGuiLock.AttemptLock(); }
        public override void ReleaseFileRestoreLock() { FileRestoreGuiLock.ReleaseLock(); }
        public override void Call(Action action) { action(); }
        public override Timer SetTimer(int dueTime, int period, Action callback) { Calls.Add("SetTimer"); return null; }
        public override void CancelTimer(Timer timerToCancel) { Calls.Add("CancelTimer"); }
        public override string GetCurrentUserSid() { return "S-1-5-21-1"; }
        public override int GetCurrentProcessId() { return 42; }
        public override string GetUserName() { return @"DOM\user"; }
        public override string GetActiveDirectoryGroups() { return "g1;g2"; }
        public override string GetExecutableDescription(string path) { return "Editor"; }
        public override void MoveFile(string source, string target) { Calls.Add("Move " + source + " > " + target); }
        public override void ServiceIsAlive() { Calls.Add("ServiceIsAlive"); }
        public override IPolicyContainer GetPolicyContainer() { return Configuration; }
        public override IConfiguration GetConfiguration() { return Configuration; }
        public override IThread CreateThread(System.Threading.ThreadStart func) { return new RealThread(func, true); }
        public override ITeller CreateTeller() { return this; }
        public override ITellerLogic GetTellerLogic() { return tellerLogic; }

        public DesktopPolicy RequestPolicy()
        {
            PolicyRequests++;
            if (Policy == null)
            {
                throw new TellerException("Command timeout");
            }
            return Policy;
        }
        public void UploadNow() { }
        public void Snooze(int snoozeMs, string username) { }
        public void CancelPendingIo() { }
        public void CancelPendingIoForProcess(uint requestorPid) { }
        public void SupplyCredentials(string sid, string userName, string password, AuthenticateType createCvd) { }
        public void CheckWebAccessActivation(string sid) { }
        public void RecordPreAppData() { }
        public void RecordPostAppData() { }
    }

    /// <summary>
    /// Records every call made on the tray, recycle bin and single-file restore windows.
    /// </summary>
    public class FakeGui : INotifyGui, IRecycleBinGui, ISingleFileRestoreGui
    {
        public readonly List<string> Calls = new List<string>();
        public DesktopServiceStatus Status;
        public BalloonClickResult ClickResult;
        public string BalloonText;

        public void ShowServiceIsDownMessage() { Calls.Add("ServiceIsDown"); }
        public void SetStatus(DesktopServiceStatus status) { Status = status; Calls.Add("SetStatus"); }
        public void SetStreamingStatus(DesktopStreamingStatus status) { Calls.Add("SetStreamingStatus"); }
        public void ShowBalloon(BalloonClickResult balloonClickResult, int timeout, string tipTitle, string tipText, ToolTipIcon icon) { ClickResult = balloonClickResult; BalloonText = tipText; Calls.Add("Balloon"); }
        public void ShowStreamingBalloon(string message, string filename, string requestorPath, string requestorName, StreamingAnnounceType type) { Calls.Add("StreamingBalloon " + message + "|" + filename + "|" + requestorName); }
        public void HideStreamingBalloon(string filename) { Calls.Add("HideStreamingBalloon " + filename); }
        public void SetVisible(bool visible) { }
        public void OnSelfKittingProvisionInitializing() { }
        public void AskForCredentials(string userMessage, AuthenticateType authType) { Calls.Add("AskForCredentials " + userMessage + " " + authType); }
        public void OnActivateFailure(ServerError error) { }
        public void OnActivateSuccess() { }
        public void ShowMenu() { }

        public void ShowGui() { Calls.Add("ShowGui"); }
        public void SetArchives(IEnumerable<ArchiveItem> archives) { Calls.Add("SetArchives"); }
        public void Initialize(IEnumerable<string> recycleFiles, IEnumerable<string> recycleDirs) { Calls.Add("Initialize " + string.Join(",", recycleFiles) + "|" + string.Join(",", recycleDirs)); }
        public void FailInitialize(string message) { Calls.Add("FailInitialize " + message); }
        public void UpdateProgress(ulong current, ulong total) { }
        public void SetViewArchivedFilesLook(bool enabled) { Calls.Add("ViewArchivedFilesLook " + enabled); }
        public void Enable() { Calls.Add("Enable"); }
        public void Disable() { Calls.Add("Disable"); }
        public void DownloadCompleted(string path, bool isFile) { Calls.Add("DownloadCompleted " + path); }

        public void ShowVersion(SingleFileVersion version) { Calls.Add("ShowVersion " + version.size); }
        public void StartDownload() { Calls.Add("StartDownload"); }
        public void FinishDownload() { Calls.Add("FinishDownload"); }
        public void FailDownload(string message) { Calls.Add("FailDownload " + message); }
        public void UpdateProgress(TimeMachineProgress progress) { }
    }

    public class FakeTimeMachine : ITimeMachineProxy
    {
        public readonly List<string> Calls = new List<string>();

        public void GetFileVersions(string userSid, string path, bool isFile, ImageVersion archive) { Calls.Add("GetFileVersions " + path); }
        public void GetArchives() { Calls.Add("GetArchives"); }
        public void GetDeletedFiles(string userSid, string[] directories, ImageVersion archive) { Calls.Add("GetDeletedFiles " + string.Join(",", directories)); }
        public void CancelGetDeletedFiles() { Calls.Add("CancelGetDeletedFiles"); }
        public void RestoreFile(string userSid, string path, ImageVersion imageVersion, int notifierPid) { Calls.Add("RestoreFile " + path + " " + notifierPid); }
        public void CancelRestoreFile() { Calls.Add("CancelRestoreFile"); }
        public TimeMachineProgress GetFileRestoreProgress() { return new TimeMachineProgress(); }
        public TimeMachineProgress GetDeletedFilesProgress() { return new TimeMachineProgress(); }
        public void Dispose() { Calls.Add("Dispose"); }
    }

    public class FakeBootNagGui : IBootNagGui
    {
        public readonly List<string> Calls = new List<string>();
        public bool IsVisible { get; set; }

        public void SetRebootRequestType(RebootRequestType rebootRequestType, bool showProgress) { Calls.Add("Type " + rebootRequestType); }
        public void ShowGui(bool showProgress, uint bootNagTimeoutInSeconds) { IsVisible = true; Calls.Add("Show " + showProgress + " " + bootNagTimeoutInSeconds); }
        public void HideGui() { IsVisible = false; Calls.Add("Hide"); }
        public void UpdateProgress(int seconds) { Calls.Add("Progress " + seconds); }
    }
}
