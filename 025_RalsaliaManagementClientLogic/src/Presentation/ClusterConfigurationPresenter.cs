/*
 * Presents the cluster configuration dialog. Show loads the server's config parameters, the
 * service-files volume name, the license, the default policy and USMT info for each OS flow, fills
 * the window, and then hooks the commit and value-change events. Every edit reruns a chain of
 * validators that enables or disables OK. On commit, only the parameters that differ from the
 * loaded dictionary are collected, domain credentials are checked, and license, parameter and
 * volume changes go out through the management API. Bandwidth-limit rules are imported from CSV,
 * exported to CSV or written as a sample, and timer refreshes reload them. Close unhooks the
 * window and license handlers before the base close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Helper;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;

namespace Ralsalia.Management.ClientLogic.Presentation {
  /// <summary>
  /// The timer goes to the base presenter, and the PeriodicRefresh override reloads the bandwidth
  /// rules.
  /// </summary>
  public class ClusterConfigurationPresenter : TimerPresenter, IClusterConfigurationPresenter {
    private readonly IManagementApi api;
    private readonly IClusterConfigurationWindow configurationWindow;
    /// <summary>
    /// Server parameters loaded in Show. They fill the window and are also the baseline that
    /// CommitIfChanged and ValidateDomainCredentials read, so they must be loaded before any
    /// commit.
    /// </summary>
    private Dictionary<string, string> serverConfigParams;
    private static readonly ILogger logger = LogFactory.GetLogger(typeof(ClusterConfigurationPresenter));
    /// <summary>
    /// Default policy for auto-created CVDs. Show sets it from the server and
    /// ChangeDefaultUploadPolicy replaces it. Validation and commit both read it.
    /// </summary>
    private PolicyInfo policyInfo = null;
    /// <summary>
    /// When volumeUpdated is true and this is null, the user chose Automatic, and PopulateChanges
    /// sends -1.
    /// </summary>
    private VolumeWithCvdCount selectedVolume = null;
    private bool volumeUpdated = false;
    private readonly IScrambler scrambler = null;
    /// <summary>
    /// Created anew for each import. ValidateAndCommit also cancels it if a transfer is still
    /// running.
    /// </summary>
    private IUsmtTransferer usmtTransferer;
    private readonly IMirageLicensePresenter licensePresenter;
    /// <summary>
    /// Last known USMT info for each flow. Null means nothing is imported: the window shows Missing
    /// and HandleUsmtVersion sees no conflict.
    /// </summary>
    private UsmtInfo win7FlowUsmt;
    private UsmtInfo win8FlowUsmt;
    private UsmtInfo win10FlowUsmt;

    public ClusterConfigurationPresenter(string serverIp, IManagementApi api,
            IClusterConfigurationWindow configurationWindow, IManagementSnapin snapin, IScrambler scrambler, Timer timer)
        : base(serverIp, snapin, timer) {
      this.api = api;
      this.configurationWindow = configurationWindow;
      this.scrambler = scrambler;

      // Same cap of 30 that ValidateMaxSnapshotNumber applies to the sum of the four archive
      // layers.
      this.configurationWindow.MaxSnapshotValue = 30;
      this.configurationWindow.MoveServiceFilesVolume += MoveVolume;
      this.configurationWindow.ChangeDefaultUploadPolicy += ChangeDefaultUploadPolicy;
      this.configurationWindow.ImportUsmt += OnImportUsmt;
      this.configurationWindow.ImportBandwidthLimits += OnImportBandwidthLimits;
      this.configurationWindow.ExportBandwidthLimits += OnExportBandwidthLimits;
      this.configurationWindow.SampleBandwidthLimits += OnSampleBandwidthLimits;
      this.configurationWindow.CloseAndClean += Close;

      // The license control has its own presenter. Its value changes come back through
      // OnLicenseValuesChanged so that license edits rerun validation.
      this.licensePresenter = new MirageLicensePresenter(serverIp, snapin, api, configurationWindow.LicenseControl);
      licensePresenter.OnValuesChanged += OnLicenseValuesChanged;
      // Loads the current bandwidth rules at once. A failure is logged, not thrown.
      UpdateBandwidthLimitsView();
    }

    private void OnImportUsmt() {
      var directoryDialog = ClientEnvironment.FormFactory.CreateSelectDirectoryDialog();

      // Cancelling the folder dialog keeps the previous transferer and starts nothing.
      if (!directoryDialog.ShowDialog().Equals(DialogResult.OK))
        return;

      usmtTransferer = ClientEnvironment.CreateUsmtTransferer(api, directoryDialog.SelectedPath);
      InitiateUsmtTransfer();
    }

    private void OnImportBandwidthLimits() {
      logger.Info("Import Bandwidth Limit rules button was pressed");

      // Asks for confirmation unless the server reports no rules. The confirmation text warns that
      // existing rules will be replaced.
      if (!ContinueOnExistingRules())
        return;

      var openFileDialog = new OpenFileDialog() {
        Multiselect = false,
        Filter = "All files(*.*)|*.*"
      };

      if (!openFileDialog.ShowDialog().Equals(DialogResult.OK))
        return;

      IList<SubnetBandwidthLimitInfo> parsedRules;
      CsvToBandwidthParser csvToBandwidthParser;

      try {
        csvToBandwidthParser = new CsvToBandwidthParser(openFileDialog.FileName);
        // ToList forces the whole file to be parsed inside the try, so parse errors from lazy
        // reading are caught here as well.
        parsedRules = csvToBandwidthParser.ReadCsvRules().ToList();

        // An invalid rule has already produced its own warning, so returning here skips the
        // generic parsing warning below.
        if (!ValidateAndWarnRules(parsedRules))
          return;
      }
      catch (Exception) {
        logger.ErrorFormat("Could not parse file {0}", openFileDialog.FileName);

        configurationWindow.ShowWarningMessage(ManagementStrings.BandwidthLimitingParsingErrorHeader(),
            ManagementStrings.BandwidthLimitingParsingErrorMessage());

        return;
      }

      // This call sits outside the try, so an API failure here propagates instead of being shown
      // as a parsing error.
      api.UpdateSubnetBandwidthLimits(parsedRules);
      UpdateBandwidthLimitsView();
    }

    /// <summary>
    /// Returns null when the API call fails and leaves the view unchanged. Callers treat null
    /// differently from an empty list.
    /// </summary>
    private IList<SubnetBandwidthLimitInfoWithUsage> UpdateBandwidthLimitsView() {
      IList<SubnetBandwidthLimitInfoWithUsage> updatedRules = null;

      try {
        updatedRules = api.GetSubnetBandwidthLimits();
      }
      catch (Exception e) {
        logger.Error("Could not access to management api.", e);
      }

      if (updatedRules != null)
        configurationWindow.RefreshBandwidthLimitsView(updatedRules);

      return updatedRules;
    }

    private bool ContinueOnExistingRules() {
      IList<SubnetBandwidthLimitInfoWithUsage> currentRules = UpdateBandwidthLimitsView();

      // A null result (API failure) falls through to the confirmation, so the user is still asked
      // when the current state is unknown.
      if (currentRules != null && !currentRules.Any())
        // ok to continue, no rules exist
        return true;

      return configurationWindow.ShowOkCancelMessage(ManagementStrings.BandwidthLimitingWarnOnReplacementHeader(),
          ManagementStrings.BandwidthLimitingWarnOnReplacementMessage());
    }

    /// <summary>
    /// Stops at the first invalid rule and reports only that one. For example, with rules A valid,
    /// B invalid and C invalid, only B is shown and logged.
    /// </summary>
    private bool ValidateAndWarnRules(IEnumerable<SubnetBandwidthLimitInfo> rules) {
      foreach (var rule in rules) {
        if (!rule.IsValid) {

          configurationWindow.ShowWarningMessage(ManagementStrings.BandwidthLimitingParsingErrorHeader(),
            string.Format(ManagementStrings.BandwidthLimitingParsingRuleErrorMessage(), rule));

          logger.ErrorFormat("The rule: {0} is invalid.", rule);
          return false;
        }
      }

      return true;
    }

    private void OnExportBandwidthLimits() {
      logger.Info("Export Bandwidth Limit rules button was pressed");

      var saveFileDialog = new SaveFileDialog() {
        Filter = "CSV files(*.csv)|*.csv"
      };

      // A cancelled dialog gives null, which is logged as an error before returning.
      var filename = saveFileDialog.ShowDialog().Equals(DialogResult.OK) ? saveFileDialog.FileName : null;

      if (string.IsNullOrEmpty(filename)) {
        logger.Error("Filename for bandwidth limiting rules is empty or null.");
        return;
      }

      // Called directly rather than through UpdateBandwidthLimitsView, so an API failure here is
      // not caught.
      var currentRules = api.GetSubnetBandwidthLimits();

      SaveExportedBandwidthLimits(currentRules, filename);
    }

    private void OnSampleBandwidthLimits() {
      logger.Info("Sample Bandwidth Limit rules button was pressed");

      // Appending .csv gives a path next to the temp file that GetTempFileName creates, and the
      // writer creates it.
      var fileName = Path.GetTempFileName() + ".csv";
      // The four examples show both ways to address a rule, a subnet with an empty site or a site
      // with an empty subnet, and leave the time and day fields null in some rows.
      var sampleRules = new List<SubnetBandwidthLimitInfo> {
        new SubnetBandwidthLimitInfo("10.16.0.0/16", "", 250, 150, null, null, "Sat Sun"),
        new SubnetBandwidthLimitInfo("192.168.3.0/24", "", 300, null, "8:00 AM", "5:00 PM", "Mon Tue Wed Fri"),
        new SubnetBandwidthLimitInfo("", "SiteA", 200, 100, "7:00", "16:00", null),
        new SubnetBandwidthLimitInfo("", "SiteB", 2048, 1024, null, null, "Mon Wed")
      };

      SaveSampleBandwidthAndOpenNotepad(sampleRules, fileName);
    }

    private void SaveSampleBandwidthAndOpenNotepad(IEnumerable<SubnetBandwidthLimitInfo> rules, string filePath) {
      try {
        using (var csvWriter = new BandwidthToCsvWriter(filePath)) {
          csvWriter.WriteRulesToCsv(rules);
        }

        // Started only after the using block has disposed the writer, so the file is closed before
        // the editor opens it.
        Process.Start("notepad.exe", filePath);
      }
      catch (Exception e) {
        logger.ErrorFormat("Could not save bandwidth rules to file {0}. Error message: {1}", filePath, e.Message);
      }
    }

    private void SaveExportedBandwidthLimits(IEnumerable<SubnetBandwidthLimitInfoWithUsage> rules, string fileName) {
      try {
        using (var csvWriter = new BandwidthToCsvWriter(fileName)) {
          // Projects each rule to SubnetBandwidthLimitInfo so that the writer used for samples
          // serves exports too.
          csvWriter.WriteRulesToCsv(rules.Select(x => x as SubnetBandwidthLimitInfo));
        }
      }
      catch (Exception e) {
        logger.ErrorFormat("Could not save bandwidth rules to file {0}. Error message: {1}", fileName, e.Message);
      }
    }

    /// <summary>
    /// ASyncInvoke takes work, completion and error delegates. The scan is the work. The completion
    /// checks for a version conflict, opens the progress window and starts the transfer chain
    /// before showing that window modally.
    /// </summary>
    private void InitiateUsmtTransfer() {
      UsmtVersionAnalyzer.UsmtVersion expectedInfo = null;

      ASyncInvoke(() => {
        expectedInfo = usmtTransferer.InitiateScan();
      }, () => {
        // Declining cancels the transferer, but the chain below still runs; CompleteUsmtTransfer
        // then skips Commit because WasCanceled is set.
        if (!HandleUsmtVersion(expectedInfo))
          usmtTransferer.Cancel();

        var uploadWindow =
          ClientEnvironment.FormFactory.CreateUploadProgressWindow(configurationWindow);

        ContinueUsmtTransfer(uploadWindow);
        uploadWindow.ShowDialog();
      }, (Exception e) => {
        // Only an InvalidDataException from the scan is shown to the user, titled with an
        // event-code description. Any other exception is rethrown.
        var exception = e as InvalidDataException;

        if (exception == null) {
          throw e;
        }

        var title = EventCode.GetShortDescription(20131);
        var description = exception.Message;

        snapin.ShowErrorDialog(description, title);
      });
    }

    /// <summary>
    /// Picks the flow from the scanned package's supported OSes, checked as 8.1, then 7, else 10. A
    /// package listing both Win7 and Win8_1 maps to the Win8 flow. Returns true without a prompt
    /// when that flow has nothing imported; otherwise returns the user's Yes/No answer.
    /// </summary>
    private bool HandleUsmtVersion(UsmtVersionAnalyzer.UsmtVersion expectedInfo) {
      string osVersion;
      UsmtInfo currentInfo;
      var usmtFlow = "user data restores";

      if (expectedInfo.SupportedOses.Any(x => x == OSVersion.Win8_1)) {
        osVersion = "Windows 8.0 & 8.1";
        currentInfo = win8FlowUsmt;
      }
      else if (expectedInfo.SupportedOses.Any(x => x == OSVersion.Win7)) {
        osVersion = "Windows 7";
        currentInfo = win7FlowUsmt;
        // Only the Win7 flow adds migrations, so its prompt reads "migrations and user data
        // restores".
        usmtFlow = "migrations and " + usmtFlow;
      }
      else {
        osVersion = "Windows 10";
        currentInfo = win10FlowUsmt;
      }

      if (currentInfo == null)
        return true;

      var message = string.Format("You are trying to import a USMT version ({0}) that will override the current version ({1}) for {2} {3} flows. Are you sure you want to replace the USMT version?", expectedInfo.UserVersion, currentInfo.Version, osVersion, usmtFlow);
      return ClientEnvironment.ShowYesNoMessageBox(message, "Detected USMT conflict");
    }

    /// <summary>
    /// Each completion transfers one more step and schedules itself again until Done is true, so
    /// progress updates between steps. A cancel from the window is passed to the transferer before
    /// the Done check.
    /// </summary>
    private void ContinueUsmtTransfer(IUploadProgressWindow uploadWindow) {
      ASyncInvoke(usmtTransferer.TransferNext, () => {
        if (uploadWindow.IsCancelled)
          usmtTransferer.Cancel();

        uploadWindow.Progress = usmtTransferer.Progress;

        if (!usmtTransferer.Done) {
          ContinueUsmtTransfer(uploadWindow);
          return;
        }

        // Reached once Done is true. Commit and the state refresh run in a separate async step.
        CompleteUsmtTransfer(uploadWindow);
      }, e => {
        OnUsmtImportException(uploadWindow, e);
      });
    }

    private void CompleteUsmtTransfer(IUploadProgressWindow uploadWindow) {
      // Commit is skipped after a cancel, but the USMT info for all three flows is read again
      // either way, so the window matches the server.
      ASyncInvoke(() => {
        if (!usmtTransferer.WasCanceled)
          usmtTransferer.Commit();

        win7FlowUsmt = api.GetUsmtInfo(OSVersion.Win7);
        win8FlowUsmt = api.GetUsmtInfo(OSVersion.Win8_1);
        win10FlowUsmt = api.GetUsmtInfo(OSVersion.Win10);
      }, () => {
        configurationWindow.UpdateUsmtStateForWin7(win7FlowUsmt != null ? UsmtState.Imported : UsmtState.Missing, win7FlowUsmt);
        configurationWindow.UpdateUsmtStateForWin8(win8FlowUsmt != null ? UsmtState.Imported : UsmtState.Missing, win8FlowUsmt);
        configurationWindow.UpdateUsmtStateForWin10(win10FlowUsmt != null ? UsmtState.Imported : UsmtState.Missing, win10FlowUsmt);
        uploadWindow.Close();
      }, e => {
        OnUsmtImportException(uploadWindow, e);
      });
    }

    /// <summary>
    /// Closes the progress window and cancels the transferer before rethrowing the exception.
    /// </summary>
    private void OnUsmtImportException(IManagementWindow uploadWindow, Exception e) {
      uploadWindow.Close();
      usmtTransferer.Cancel();
      throw e;
    }

    private void ChangeDefaultUploadPolicy() {
      var policyPresenter = ClientEnvironment.CreateAssignPolicyWindowPresenter(Snapin, serverIP,
                                                                                configurationWindow, false);

      // Cancelling the picker leaves policyInfo as it was.
      if (!policyPresenter.ShowDialog()) {
        policyPresenter.Close();
        return;
      }
      PolicyInfo selectedPolicy = policyPresenter.SelectedObject;

      policyPresenter.Close();

      // A confirmed selection replaces the policy. ShowPolicyInfo handles a null one, and
      // validation reruns because enabled auto-creation needs a policy.
      policyInfo = selectedPolicy;
      ShowPolicyInfo(selectedPolicy);
      OnValuesChanged(configurationWindow);
    }

    public void Show() {
      var volumeName = ManagementStrings.None();

      // Cleared before loading so that a failed load cannot show USMT state from an earlier load.
      win7FlowUsmt = null;
      win8FlowUsmt = null;
      win10FlowUsmt = null;

      LicenseInfo licenseInfo = null;
      ASyncInvoke(() => {
        serverConfigParams = api.GetConfigParams();
        // The dictionary indexer throws if the server omits this key. GetServiceFilesVolumeName
        // returns null when parsing or lookup fails, which replaces the None default.
        volumeName = GetServiceFilesVolumeName(api, serverConfigParams["serviceFilesVolumeId"]);
        licenseInfo = api.GetLicenseInfo();

        policyInfo = ToPolicyInfo(api, serverConfigParams["cvdAutoCreationPolicyId"]);

        win7FlowUsmt = api.GetUsmtInfo(OSVersion.Win7);
        win8FlowUsmt = api.GetUsmtInfo(OSVersion.Win8_1);
        win10FlowUsmt = api.GetUsmtInfo(OSVersion.Win10);
      }, () => {
        FillConfigurationFromServer();
        configurationWindow.ServiceFilesVolume = volumeName;

        ShowPolicyInfo(policyInfo);

        licensePresenter.SetLicenseInfo(licenseInfo);

        // The commit and value-change handlers are attached only after the window has been filled
        // from the server.
        configurationWindow.OnCommit += OnClusterConfigurationCommit;
        configurationWindow.OnValueChanged += OnValuesChanged;

        configurationWindow.UpdateUsmtStateForWin7(win7FlowUsmt != null ? UsmtState.Imported : UsmtState.Missing, win7FlowUsmt);
        configurationWindow.UpdateUsmtStateForWin8(win8FlowUsmt != null ? UsmtState.Imported : UsmtState.Missing, win8FlowUsmt);
        configurationWindow.UpdateUsmtStateForWin10(win10FlowUsmt != null ? UsmtState.Imported : UsmtState.Missing, win10FlowUsmt);

        // Shown modally only after every field, policy, license and USMT state is set.
        Snapin.ShowDialog(configurationWindow);
      });
    }

    private void FillConfigurationFromServer() {
      // Plain indexer lookups require each key read here to be present. Only the gateway keys go
      // through TryGetValue with defaults.
      configurationWindow.ArchiveHourlyMaxSnapshots = serverConfigParams["archiveMaxSnapshotsLayer1"];
      configurationWindow.ArchiveDailyMaxSnapshots = serverConfigParams["archiveMaxSnapshotsLayer2"];
      configurationWindow.ArchiveWeeklyMaxSnapshots = serverConfigParams["archiveMaxSnapshotsLayer3"];
      configurationWindow.ArchiveMonthlyMaxSnapshots = serverConfigParams["archiveMaxSnapshotsLayer4"];

      configurationWindow.CriticalServerUsedDiskThresholdPrecentage = serverConfigParams["criticalServerUsedDiskThresholdPrecentage"];
      configurationWindow.CvdSizeWarningThresholdMBs = serverConfigParams["cvdSizeWarningThresholdMBs"];
      configurationWindow.HorizonViewLayerConcurrencyLimit = serverConfigParams["horizonViewLayerConcurrencyLimit"];
      configurationWindow.ReadDiskSpaceIntervalsSeconds = serverConfigParams["readDiskSpaceIntervalsSeconds"];
      configurationWindow.WarningServerUsedDiskThresholdPrecentage =
        serverConfigParams["warningServerUsedDiskThresholdPrecentage"];

      configurationWindow.WebAccessEnabled = serverConfigParams["enableWebAccess"];
      configurationWindow.WebAccessUrl = serverConfigParams["webAccessUrl"];
      configurationWindow.WebAccessActivationMessage = GetWebAccessActivationMessage();

      configurationWindow.CvdAutoCreationEnabled = serverConfigParams["enableCvdAutoCreation"];
      configurationWindow.CvdAutoCreationMessage = GetCvdAutoCreationMessage();

      configurationWindow.BrDefaultCacheSize = serverConfigParams["branchReflectorDefaultCacheSizeGb"];
      configurationWindow.BrDefaultMaxConnections = serverConfigParams["branchReflectorDefaultConnectionLimit"];
      configurationWindow.BrProximityMs = serverConfigParams["branchPeersProximityMs"];
      configurationWindow.BrUseAdSites = serverConfigParams["branchPeersIncludeAdSite"];
      configurationWindow.BrNoFallbackToServer = serverConfigParams["branchPeersNoFallbackToServer"];

      configurationWindow.EnableCustomGatewayLogonMessage = GetGatewayCustomizeMessageStatus();
      configurationWindow.GatewayAuthenticationMessage = GetGatewayAuthenticationMessage();

      string jdau = serverConfigParams["jdau"];
      // An empty stored value leaves the window field as it is. Non-empty values are descrambled
      // for display and scrambled again on commit.
      if (!string.IsNullOrEmpty(jdau))
        configurationWindow.JoinDomainAccountUser = scrambler.Descramble(jdau);

      string jdap = serverConfigParams["jdap"];
      if (!string.IsNullOrEmpty(jdap))
        configurationWindow.JoinDomainAccountPassword = scrambler.Descramble(jdap);
    }

    /// <summary>
    /// An empty stored message shows the default text. The matching GetUserInput method turns an
    /// unchanged default back into empty on commit, so the parameter is not reported as changed.
    /// </summary>
    private string GetWebAccessActivationMessage() {
      return string.IsNullOrEmpty(serverConfigParams["webAccessActivationMessage"])
               ? UserMessages.DefaultWebAccessActivationMessage
               : StringUtils.ConfigStringToReal(serverConfigParams["webAccessActivationMessage"]);
    }

    private string GetGatewayCustomizeMessageStatus() {
      string status;
      // A missing key reads as "off". Otherwise the stored value goes through ConfigStringToReal.
      if (!serverConfigParams.TryGetValue("enableGatewayCustomizeLogonMessage", out status))
        return "off";

      status = StringUtils.ConfigStringToReal(status);

      return status;
    }

    private string GetGatewayAuthenticationMessage() {
      string message;
      // A missing key and an empty value both fall back to the default message.
      if (!serverConfigParams.TryGetValue("gatewayAuthenticationMessage", out message))
        return UserMessages.DefaulGatewayAuthenticationMessage;

      if (string.IsNullOrEmpty(message))
        return UserMessages.DefaulGatewayAuthenticationMessage;

      return StringUtils.ConfigStringToReal(message);
    }

    private string GetCvdAutoCreationMessage() {
      return string.IsNullOrEmpty(serverConfigParams["cvdAutoCreationMessage"])
               ? UserMessages.DefaultCvdAutoCreationMessage
               : StringUtils.ConfigStringToReal(serverConfigParams["cvdAutoCreationMessage"]);
    }

    /// <summary>
    /// Any failure, such as a non-numeric id or an API error, is logged and gives null, as does an
    /// empty volume list. For example, "7" returns the name of volume 7 and "abc" returns null.
    /// </summary>
    private static string GetServiceFilesVolumeName(IManagementApi api, string volumeIdStr) {
      try {
        int volumeId = int.Parse(volumeIdStr);
        IList<VolumeWithCvdCount> volumes = api.GetVolumes(new[] { volumeId });
        if (volumes.Count > 0)
          return volumes[0].Name;
      }
      catch (Exception e) {
        logger.Error(string.Format("parse volume id '{0}' failed", volumeIdStr), e);
      }

      return null;
    }

    /// <summary>
    /// Shows the name and version: a policy named P at version 2 appears as "P 2".
    /// </summary>
    private void ShowPolicyInfo(PolicyInfo policy) {
      configurationWindow.CvdAutoCreationPolicy = policy != null
        ? string.Format("{0} {1}", policy.Name, policy.PolicyIdentifier.Version)
        : ManagementStrings.NoCvdPolicyDefined();
    }

    /// <summary>
    /// Collects only the changed parameters by comparing each window value with serverConfigParams.
    /// Messages, the policy id and credentials are first turned into their stored form so that the
    /// comparison is like for like.
    /// </summary>
    private void OnClusterConfigurationCommit(object sender) {
      var window = (IClusterConfigurationWindow)sender;

      var configs = new Dictionary<string, string>();

      CommitIfChanged(configs, "archiveMaxSnapshotsLayer1", window.ArchiveHourlyMaxSnapshots);
      CommitIfChanged(configs, "archiveMaxSnapshotsLayer2", window.ArchiveDailyMaxSnapshots);
      CommitIfChanged(configs, "archiveMaxSnapshotsLayer3", window.ArchiveWeeklyMaxSnapshots);
      CommitIfChanged(configs, "archiveMaxSnapshotsLayer4", window.ArchiveMonthlyMaxSnapshots);
      CommitIfChanged(configs, "cvdSizeWarningThresholdMBs", window.CvdSizeWarningThresholdMBs);
      CommitIfChanged(configs, "horizonViewLayerConcurrencyLimit", window.HorizonViewLayerConcurrencyLimit);
      CommitIfChanged(configs, "readDiskSpaceIntervalsSeconds", window.ReadDiskSpaceIntervalsSeconds);
      CommitIfChanged(configs, "warningServerUsedDiskThresholdPrecentage", window.WarningServerUsedDiskThresholdPrecentage);
      CommitIfChanged(configs, "criticalServerUsedDiskThresholdPrecentage", window.CriticalServerUsedDiskThresholdPrecentage);
      CommitIfChanged(configs, "enableWebAccess", window.WebAccessEnabled);
      CommitIfChanged(configs, "webAccessUrl", window.WebAccessUrl);
      CommitIfChanged(configs, "webAccessActivationMessage", GetUserInput_WebAccessActivationMessage(window));
      CommitIfChanged(configs, "enableCvdAutoCreation", window.CvdAutoCreationEnabled);
      // A null policy becomes an empty string, which matches an empty stored id.
      CommitIfChanged(configs, "cvdAutoCreationPolicyId", ToPolicyId(policyInfo));
      CommitIfChanged(configs, "cvdAutoCreationMessage", GetUserInput_GetCvdAutoCreationMessage(window));
      // Compared in scrambled form, so an unchanged credential counts as unchanged only when
      // scrambling gives back the stored string.
      CommitIfChanged(configs, "jdau", Scramble(window.JoinDomainAccountUser));
      CommitIfChanged(configs, "jdap", Scramble(window.JoinDomainAccountPassword));
      CommitIfChanged(configs, "branchReflectorDefaultCacheSizeGb", window.BrDefaultCacheSize);
      CommitIfChanged(configs, "branchReflectorDefaultConnectionLimit", window.BrDefaultMaxConnections);
      CommitIfChanged(configs, "branchPeersProximityMs", window.BrProximityMs);
      CommitIfChanged(configs, "branchPeersIncludeAdSite", window.BrUseAdSites);
      CommitIfChanged(configs, "branchPeersNoFallbackToServer", window.BrNoFallbackToServer);

      CommitIfChanged(configs, "enableGatewayCustomizeLogonMessage", window.EnableCustomGatewayLogonMessage);

      // The message is committed only while the custom message is "on". When it is off, edits to
      // the message are not sent.
      if (window.EnableCustomGatewayLogonMessage.Equals("on"))
        CommitIfChanged(configs, "gatewayAuthenticationMessage", window.GatewayAuthenticationMessage);

      ValidateAndCommit(window, configs);
    }

    private string GetUserInput_WebAccessActivationMessage(IClusterConfigurationWindow window)
    {
      // The default text maps to empty, which is how an unset message is stored, so leaving the
      // default untouched produces no change.
      return StringUtils.Equals(window.WebAccessActivationMessage, UserMessages.DefaultWebAccessActivationMessage)
        ? string.Empty
        : StringUtils.ConfigStringToReal(window.WebAccessActivationMessage);
    }

    private string GetUserInput_GetCvdAutoCreationMessage(IClusterConfigurationWindow window)
    {
      return StringUtils.Equals(window.CvdAutoCreationMessage, UserMessages.DefaultCvdAutoCreationMessage)
        ? string.Empty
        : StringUtils.ConfigStringToReal(window.CvdAutoCreationMessage);
    }

    private void CommitIfChanged(IDictionary<string, string> result, string parameter, string updatedValue) {
      string currentValue;
      // Adds the parameter when it is missing from the loaded set or differs by ordinal string
      // comparison. Stored "5" against window "05" counts as a change.
      if (!serverConfigParams.TryGetValue(parameter, out currentValue) || currentValue != updatedValue)
        result[parameter] = updatedValue;
    }

    /// <summary>
    /// Disables OK and shows loading while the credential check and the cancelling of any
    /// unfinished USMT transfer run. The completion decides whether to commit. With no changed
    /// parameters, no license update and no volume move it only closes the window; otherwise a
    /// second async call applies the changes and reports the result.
    /// </summary>
    private void ValidateAndCommit(IClusterConfigurationWindow window, Dictionary<string, string> configs) {
      IList<ValidationProblem> domainCredentialsValidationResult = null;
      configurationWindow.SetOkEnable(false);
      configurationWindow.SetLoading(true);

      ASyncInvoke(() => {
        domainCredentialsValidationResult = ValidateDomainCredentials(configs);

        if (usmtTransferer != null && !usmtTransferer.Done)
          usmtTransferer.Cancel();
      }, () => {
        var commitVolumeAndLicenses = true;

        // Only the first problem is shown. A blocking problem stops the commit. A non-blocking one
        // lets the user press OK to go on; Cancel commits nothing and leaves the window open.
        if (domainCredentialsValidationResult.Count != 0) {
          if (domainCredentialsValidationResult[0].Blocking) {
            System.Windows.MessageBox.Show(domainCredentialsValidationResult[0].Title, ManagementStrings.AuthenticationFailed());
            commitVolumeAndLicenses = false;
          }
          else {
            var res = System.Windows.MessageBox.Show(domainCredentialsValidationResult[0].Title + Environment.NewLine + ManagementStrings.ClickOkToProceedAnywayCancelToRollbackChanges(),
              ManagementStrings.AuthenticationFailed(),
              MessageBoxButton.OKCancel);

            commitVolumeAndLicenses = res == MessageBoxResult.OK;
          }
        }

        if (commitVolumeAndLicenses) {
          if (configs.Keys.Count == 0 && !licensePresenter.LicenseUpdated && !volumeUpdated)
            window.Close();
          else
            ASyncInvoke(() =>
              PopulateChanges(configs), warnings => ReportErrorsAndWarnings(warnings, window));
        }

        configurationWindow.SetLoading(false);
        configurationWindow.SetOkEnable(false);
      });
    }

    private IList<ValidationProblem> ValidateDomainCredentials(IDictionary<string, string> configs) {
      // Validates only when either credential changed. The changed value is paired with the stored
      // one for the other; for example, changing only jdap pairs it with the stored jdau. Both are
      // in scrambled form here.
      if (!configs.ContainsKey("jdau") && !configs.ContainsKey("jdap"))
        return new List<ValidationProblem>();

      string user = configs.ContainsKey("jdau") ? configs["jdau"] : serverConfigParams["jdau"];
      string password = configs.ContainsKey("jdap") ? configs["jdap"] : serverConfigParams["jdap"];

      return api.ValidateDomainCredentials(user, password);
    }

    /// <summary>
    /// Runs in the async work delegate in this order: license, then config parameters, then the
    /// service-files move. Only SetConfigParams contributes to the returned warnings.
    /// </summary>
    private List<ValidationProblem> PopulateChanges(Dictionary<string, string> configs) {
      if (licensePresenter.LicenseUpdated) {
        if (licensePresenter.UseLicenseKey)
          api.UpdateLicenseSerial(licensePresenter.LicenseKey);
        else
          api.UpdateLicense(licensePresenter.LicenseData);
      }

      var warnings = new List<ValidationProblem>();
      if (configs.Keys.Count != 0)
        warnings = new List<ValidationProblem>(api.SetConfigParams(configs));

      if (volumeUpdated)
        api.MoveServiceFiles(selectedVolume == null ? -1 : selectedVolume.Id);

      return warnings;
    }

    /// <summary>
    /// Shows only the first blocking problem, and non-blocking ones are not displayed. The window
    /// closes in either case, and a move notice follows when a volume move was requested.
    /// </summary>
    private void ReportErrorsAndWarnings(IList<ValidationProblem> warnings, IClusterConfigurationWindow window) {
      if (warnings.Count(x => x.Blocking) > 0)
        window.ShowWarningMessage(warnings.Where(x => x.Blocking).ToList()[0].Title, warnings.Where(x => x.Blocking).ToList()[0].Error);

      window.Close();

      if (volumeUpdated)
        Snapin.ShowInfoDialog(ManagementStrings.MonitorMoveServiceFilesTask(), ManagementStrings.MoveServiceFiles());
    }

    private string Scramble(string s) {
      // Null and empty pass through unscrambled, so clearing a credential stores an empty value.
      if (string.IsNullOrEmpty(s))
        return s;
      return scrambler.Scramble(s);
    }

    private static string ToPolicyId(PolicyInfo info) {
      // An empty string means no policy, which ToPolicyInfo also reads back as null.
      if (info == null)
        return "";

      return info.PolicyIdentifier.Guid.ToString();
    }

    /// <summary>
    /// The stored id is an integer string. An empty id gives null; a non-numeric id or an API error
    /// is logged as a warning and also gives null, so the window shows no policy.
    /// </summary>
    private static PolicyInfo ToPolicyInfo(IManagementApi api, string policyId) {
      if (string.IsNullOrEmpty(policyId))
        return null;

      try {
        var policyIdentifier = new PolicyIdentifier();
        policyIdentifier.Guid = Int32.Parse(policyId);
        return api.GetPolicyInfo(policyIdentifier);
      }
      catch (Exception e) {
        logger.Warn("Error extracting policy default for ID " + policyId, e);
      }

      return null;
    }

    private void OnLicenseValuesChanged(object sender) {
      // License edits rerun the full validation of the whole window.
      OnValuesChanged(configurationWindow);
    }

    private void OnValuesChanged(object sender) {
      var window = (IClusterConfigurationControl)sender;

      // The validators short-circuit in order, so the first one that fails sets ErrorMessage and
      // the rest are skipped. An empty hourly field is reported even when a percentage is also out
      // of range. Non-numeric text in a numeric field makes Int32.Parse throw from here.
      bool res =
        ValidateNotEmpty(window, window.ArchiveHourlyMaxSnapshots.Trim(),
          ManagementStrings.ClusterWindow_HourlyMaxSnapshots()) &&
          ValidateNotEmpty(window, window.ArchiveDailyMaxSnapshots.Trim(),
            ManagementStrings.ClusterWindow_DailyMaxSnapshots()) &&
            ValidateNotEmpty(window, window.ArchiveWeeklyMaxSnapshots.Trim(),
              ManagementStrings.ClusterWindow_WeeklyMaxSnapshots()) &&
              ValidateNotEmpty(window, window.ArchiveMonthlyMaxSnapshots.Trim(),
                ManagementStrings.ClusterWindow_MonthlyMaxSnapshots()) &&
                ValidateMaxSnapshotNumber(window) &&
                 ValidateMinMax(window, window.WarningServerUsedDiskThresholdPrecentage.Trim(), ManagementStrings.ClusterWindow_WarningServerUsedDiskThreshold(), 0, 100) &&
                  ValidateMinMax(window, window.CriticalServerUsedDiskThresholdPrecentage.Trim(), ManagementStrings.ClusterWindow_CriticalServerUsedDiskThreshold(), 0, 100) &&
                   ValidatePositive(window, window.ReadDiskSpaceIntervalsSeconds.Trim(), ManagementStrings.ClusterWindow_ReadDiskSpaceIntervals()) &&
                    ValidatePositive(window, window.CvdSizeWarningThresholdMBs.Trim(), ManagementStrings.ClusterWindow_CVDSizeWarningThreshold()) &&
                     ValidatePositive(window, window.HorizonViewLayerConcurrencyLimit.Trim(), ManagementStrings.ClusterWindow_HorizonViewLayerConcurrencyLimitWarning()) &&
                       ValidateCvdAutoCreationSettings(window) &&
                         ValidateGatewayLogonMessage(window) &&
                           ValidateWebAccessSettings(window) &&
                           ValidateJoinDomainAccount(window);

      window.SetOkEnable(res);
      // The error text is cleared only when every check passes.
      if (res)
        window.ErrorMessage = string.Empty;
    }

    private bool ValidateGatewayLogonMessage(IClusterConfigurationControl window) {
      // Matches the literal "on"; any other value counts as disabled.
      if (window.EnableCustomGatewayLogonMessage == "on" && string.IsNullOrEmpty(window.GatewayAuthenticationMessage)) {
        window.ErrorMessage = ManagementStrings.PleaseProvideUserMessage();
        return false;
      }
      return true;
    }

    private bool ValidateCvdAutoCreationSettings(IClusterConfigurationControl window) {
      // Matches the literal "true"; any other value counts as disabled, and then nothing here is
      // checked.
      if (window.CvdAutoCreationEnabled == "true") {
        if (policyInfo == null) {
          window.ErrorMessage = ManagementStrings.SelectDefaultCvdPolicyToAssign();
          return false;
        }
        if (string.IsNullOrEmpty(window.CvdAutoCreationMessage)) {
          window.ErrorMessage = ManagementStrings.PleaseProvideUserMessage();
          return false;
        }
      }
      return true;
    }

    private static bool ValidateWebAccessSettings(IClusterConfigurationControl window) {
      if (window.WebAccessEnabled == "true" && string.IsNullOrEmpty(window.WebAccessActivationMessage)) {
        window.ErrorMessage = ManagementStrings.PleaseProvideUserMessage();
        return false;
      }
      return true;
    }

    /// <summary>
    /// User and password must both be set or both be empty; setting only one fails with a message
    /// naming the missing one.
    /// </summary>
    private static bool ValidateJoinDomainAccount(IClusterConfigurationControl window) {
      if (!string.IsNullOrEmpty(window.JoinDomainAccountUser) && string.IsNullOrEmpty(window.JoinDomainAccountPassword)) {
        window.ErrorMessage = ManagementStrings.PleaseProvideJoinAccountPassword();
        return false;
      }
      if (string.IsNullOrEmpty(window.JoinDomainAccountUser) && !string.IsNullOrEmpty(window.JoinDomainAccountPassword)) {
        window.ErrorMessage = ManagementStrings.PleaseProvideJoinAccountUser();
        return false;
      }
      return true;
    }

    private static bool ValidateMaxSnapshotNumber(IClusterConfigurationControl window) {
      int hourly = GetIntValue(window.ArchiveHourlyMaxSnapshots);
      int daily = GetIntValue(window.ArchiveDailyMaxSnapshots);
      int weekly = GetIntValue(window.ArchiveWeeklyMaxSnapshots);
      int monthly = GetIntValue(window.ArchiveMonthlyMaxSnapshots);
      // Blank fields count as 0. For example, 10+10+5+6=31 fails and 10+10+5+5=30 passes.
      if (hourly + daily + weekly + monthly > 30) {
        window.ErrorMessage = ManagementStrings.ClusterWindow_TotalMaxSnapshots(30);
        return false;
      }
      return true;
    }

    private static int GetIntValue(string str) {
      var text = str.Trim();
      return !string.IsNullOrEmpty(text) ? Int32.Parse(text) : 0;
    }

    private static bool ValidateNotEmpty(IClusterConfigurationControl window, string text, string field) {
      if (text.Length == 0) {
        window.ErrorMessage = ManagementStrings.FieldCannotBeEmpty(field);
        return false;
      }
      return true;
    }

    private static bool ValidatePositive(IClusterConfigurationControl window, string text, string field) {
      if (!ValidateNotEmpty(window, text, field))
        return false;
      var value = Int32.Parse(text);
      // Zero and negative values fail.
      if (value <= 0) {
        window.ErrorMessage = ManagementStrings.FieldMustBePositive(field);
        return false;
      }
      return true;
    }

    private static bool ValidateMinMax(IClusterConfigurationControl window, string text, string field, int min, int max) {
      if (!ValidateNotEmpty(window, text, field))
        return false;
      var value = Int32.Parse(text);
      // Both bounds are inclusive: with 0 and 100, both 0 and 100 pass and 101 fails.
      if (value < min || value > max) {
        window.ErrorMessage = ManagementStrings.FieldMustBeBetween(field, min.ToString(), max.ToString());
        return false;
      }
      return true;
    }

    protected override void PeriodicRefresh() {
      // On each timer tick the bandwidth rules are reloaded; UpdateBandwidthLimitsView logs
      // errors.
      UpdateBandwidthLimitsView();
    }

    public override void Close() {
      // Handlers are removed before the base close so that later window and license events no
      // longer reach this presenter.
      licensePresenter.OnValuesChanged -= OnLicenseValuesChanged;
      licensePresenter.Close();
      this.configurationWindow.MoveServiceFilesVolume -= MoveVolume;
      this.configurationWindow.ChangeDefaultUploadPolicy -= ChangeDefaultUploadPolicy;
      this.configurationWindow.ImportUsmt -= OnImportUsmt;
      this.configurationWindow.ImportBandwidthLimits -= OnImportBandwidthLimits;
      this.configurationWindow.ExportBandwidthLimits -= OnExportBandwidthLimits;
      this.configurationWindow.SampleBandwidthLimits -= OnSampleBandwidthLimits;
      this.configurationWindow.OnCommit -= OnClusterConfigurationCommit;
      this.configurationWindow.OnValueChanged -= OnValuesChanged;
      base.Close();
    }

    private void MoveVolume() {
      ISimpleListSelectionWindowPresenter<VolumeWithCvdCount> selectVolumeWindow =
          ClientEnvironment.CreateVolumeSelectionListPresenter(Snapin, serverIP, configurationWindow);

      selectVolumeWindow.SetDescription(ManagementStrings.MoveServiceFilesToaDifferentVolume());

      // Cancelling leaves both the volume and volumeUpdated as they were.
      if (!selectVolumeWindow.ShowDialog()) {
        selectVolumeWindow.Close();
        return;
      }

      selectedVolume = selectVolumeWindow.SelectedObject;
      // A confirmed null selection means Automatic and still counts as an update.
      volumeUpdated = true;

      configurationWindow.ServiceFilesVolume = selectedVolume == null ? ManagementStrings.Automatic() : selectedVolume.Name;
      OnValuesChanged(configurationWindow);

      selectVolumeWindow.Close();
    }
  }
}
