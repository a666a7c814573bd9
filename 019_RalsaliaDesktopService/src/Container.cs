/*
 * Holds the endpoint's local and server-side desktop state. On construction it reads driver
 * registry flags, the policy, the local PvdInfo, the server manifest and image info from disk, in
 * that order, then reconciles flags left by unclean shutdowns and upgrades. UpdateServerPvd
 * refreshes ServerCvd through the Gofer and then runs a fixed chain: server-change cleanup, cache
 * eviction, pending and actual image info, web access URL and policy. Scan marks, the failure
 * counter, the commit operation, announcements and the unclean bit are named values in the
 * volatile configuration, while NeedBoot and AfterBoot live under the driver's registry key.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Win32Interop;
using IConfiguration = Ralsalia.Desktop.Common.IConfiguration;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Notification;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;

namespace Ralsalia.Desktop.Service {
	/// <summary>
	/// Field initializers run before the constructor body, so the paths, file system and
	/// configuration objects are ready for the readers it calls.
	/// </summary>
	public class Container : IContainer {
		#region Private Members

		private readonly ILogger logger = LogFactory.GetLogger(typeof(Container));
		private IPathLore paths = T.Self.GetPathLore();
		private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
		private IVolatileConfiguration volatileConfiguration = T.Self.GetVolatileConfiguration();
		private IConfiguration configuration = T.Self.GetConfiguration();

		/// <summary>
		/// Starts true for each Container instance and is cleared after the first light-scan mark
		/// on a reference machine, so that mark happens once per instance.
		/// </summary>
		private bool shouldMarkLightScanForRefMachine = true;
		/// <summary>
		/// Volatile so a write from one thread is seen by reads of ShouldRefreshCvd on another; the
		/// constructor sets it to true regardless of this initializer.
		/// </summary>
		private volatile bool shouldRefreshCvd = false;

		/// <summary>
		/// Both parameter sets are created up front; DeployImageOperationParams picks one from the
		/// provisioning state of ServerCvd.
		/// </summary>
		private IDeployImageOperationParams migrationOperationParams = T.Self.CreateMigrationOperationParams();
		private IDeployImageOperationParams provisioningOperationParams = T.Self.CreateProvisioningOperationParams();

		#endregion

		#region Constructor

		public Container() {
			// ServerCvd stays the null info until UpdateServerPvd succeeds, so members reading it
			// before then see NullCvdInfo's values.
			ServerCvd = PvdInfo.NullCvdInfo;
			RestoredServerCvd = PvdInfo.NullCvdInfo;
			Gofer = T.Self.CreateGofer();
			FinishedDynamicSetUpload = false;
			FinishedLoginSetUpload = false;
			ShouldRefreshCvd = true;
			PvdManifest = null;
			InStartup = true;
			CharacteristicsFetcher = T.Self.CreateContainerCharacteristicsFetcher();

			// Order matters: BuildPolicyVolumesList needs Policy, ReadActualImagesInfo checks
			// LocalCvd.ActionFlags, VerifyPvdManifest needs PvdManifest loaded, and
			// PortFromOlderVersions takes LocalCvd.
			ReadAndClearAfterBoot();
			ReadPolicy();
			PolicyVolumes = T.Self.BuildPolicyVolumesList(Policy);
			ReadLocalPvdInfo();
			ReadPvdManifest();
			VerifyPvdManifest();
			ReadActualImagesInfo();
			// Reads the Unclean bit left by the previous run before setting it to true for this
			// run.
			HandleUncleanShutdown();
			PortFromOlderVersions();
			PostUpgradeActionsIfNeeded();
		}

		/// <summary>
		/// Clears the Upgraded value first and then zeroes NeedBoot, so LightScanMode reads false
		/// afterwards; exceptions from these two writes are not caught and leave the constructor.
		/// </summary>
		private void PostUpgradeActionsIfNeeded() {
			if (!SafeIsUpgraded()) {
				return;
			}
			logger.DebugFormat("Client was recently upgraded, clearing NeedBoot flag to disable light scan mode.");
			volatileConfiguration.SetBoolValue("Upgraded", false);
			using (INativeKey Key = OpenDriverKey()) {
				Key.SetValue(NativeRegistryValue.FromDword("NeedBoot", (uint)0));
			}
		}

		/// <summary>
		/// Any exception while reading the value counts as not upgraded.
		/// </summary>
		private  bool SafeIsUpgraded() {
			try {
				return volatileConfiguration.GetBoolValue("Upgraded");
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// The loop exists only for its enumeration: any exception while walking the nodes wipes
		/// the whole CVD state through CleanPvdState. A null manifest is skipped.
		/// </summary>
		private void VerifyPvdManifest() {
			try {
				if (PvdManifest == null) {
					return;
				}
				foreach (ManifestNode node in PvdManifest) {
					// just iterate
				}
			} catch (Exception e) {
				logger.WarnFormat("Failed to verify server CVD manifest: '{0}', cleaning CVD manifest.", e.Message);
				T.Self.Call(CleanPvdState);
			}
		}

		private void PortFromOlderVersions() {
			T.Self.PortLocalHiveCacheIfNeeded(LocalCvd);
			T.Self.PortNextCommitOperationIfNeeded();
		}

		/// <summary>
		/// In this class only Abort(true) writes false to Unclean, so a true value found here means
		/// the previous run ended without a graceful abort.
		/// </summary>
		private void HandleUncleanShutdown() {
			if (SafeGetUncleanBit()) {
				logger.Info("Unclean service shutdown detected, marking light scan");
				MarkLightScan();
			}
			volatileConfiguration.SetBoolValue("Unclean", true);
		}

		/// <summary>
		/// Any exception while reading the value counts as a clean shutdown.
		/// </summary>
		private  bool SafeGetUncleanBit() {
			try {
				return volatileConfiguration.GetBoolValue("Unclean");
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Re-read from configuration on each access; TooManyFailures compares the stored counter
		/// against it.
		/// </summary>
		private int FailureCounterFullScanThreshold {
			get {
				return configuration.GetConfigInt("failureCounterFullScanThreshold");
			}
		}

		private void ReadActualImagesInfo() {
			ActualImagesInfo = SafeReadActualImagesInfo(paths.GetPath(SpecialPath.BiInfoPath));
		}

		/// <summary>
		/// Any nonzero DWORD in NeedBoot means light scan; any failure opening the key or reading
		/// the value yields false.
		/// </summary>
		private bool SafeReadLightScanMode() {
			try {
				using (INativeKey Key = OpenDriverKey()) {
					NativeRegistryValue value = Key.GetValue("NeedBoot");
					bool lightScan = NativeRegistryValue.AsDword(value) != 0;
					logger.DebugFormat("LightScanMode is: {0}", lightScan);
					return lightScan;
				}
			} catch (Exception e) {
				logger.DebugFormat("SafeReadLightScanMode failed: {0}, defaulting to false", e);
				return false;
			}
		}

		/// <summary>
		/// AfterBoot is read once and reset to zero in the registry, so only the first read after
		/// the flag is set sees true; if clearing throws after reading, the catch still forces
		/// AfterBoot to false.
		/// </summary>
		private void ReadAndClearAfterBoot() {
			try {
				UnSafeReadAndClearAfterBoot();
			} catch (Exception e) {
				logger.DebugFormat("SafeReadAndClearAfterBoot failed: {0}, defaulting to false", e);
				AfterBoot = false;
			}
		}

		private void UnSafeReadAndClearAfterBoot() {
			using (INativeKey Key = OpenDriverKey()) {
				NativeRegistryValue value = Key.GetValue("AfterBoot");
				AfterBoot = NativeRegistryValue.AsDword(value) != 0;

				logger.DebugFormat("AfterBoot flag is {0}", AfterBoot);

				Key.SetValue(NativeRegistryValue.FromDword("AfterBoot", (uint)0));

				logger.DebugFormat("AfterBoot flag cleared");
			}
		}

		/// <summary>
		/// Opens the driver's service key with full access; callers dispose it with using.
		/// </summary>
		private INativeKey OpenDriverKey() {
			return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE,
					"SYSTEM\\CurrentControlSet\\Services\\Mirage",
					Win32Defs.RegSAM.AllAccess);
		}

		/// <summary>
		/// A missing or unreadable policy file leaves Policy null, and that null is then passed to
		/// BuildPolicyVolumesList.
		/// </summary>
		private void ReadPolicy() {
			try {
				Policy = T.Self.XmlDeserializeObject<DesktopPolicy>(paths.GetPath(SpecialPath.PolicyPath));
			} catch (Exception) {
				logger.Debug("ReadPolicy - couldn't read policy file, assuming empty.");
				Policy = null;
			}
		}

		/// <summary>
		/// The existence check lets a missing file become null without a warning, while a file that
		/// exists but fails to parse wipes all CVD state.
		/// </summary>
		private void ReadPvdManifest() {
			if (!win32FileSystem.FileExists(paths.GetPath(SpecialPath.PvdManifestPath))) {
				logger.TraceFormat("Server CVD manifest file doesn't exist.");
				PvdManifest = null;
				return;
			}

			try {
				PvdManifest = T.Self.ReadStreamingManifestAndUpgradeIfNeeded(paths.GetPath(SpecialPath.PvdManifestPath));
			} catch (Exception e) {
				logger.WarnFormat("Failed to read server CVD manifest: '{0}', cleaning CVD manifest.", e.Message);
				T.Self.Call(CleanPvdState);
			}
		}

		private void ReadLocalPvdInfo() {
			LocalCvd = SafeReadPvdInfo(paths.GetPath(SpecialPath.PvdInfoPath));
			logger.DebugFormat("Local CVD: {0}", LocalCvd.ToString());
		}

		/// <summary>
		/// A missing file and an unparsable file both produce NullCvdInfo, so callers get a value
		/// instead of an exception.
		/// </summary>
		private PvdInfo SafeReadPvdInfo(string path) {
			if (!win32FileSystem.FileExists(path)) {
				return PvdInfo.NullCvdInfo;
			}
			try {
				return T.Self.XmlDeserializeObject<PvdInfo>(path);
			} catch (Exception e) {
				logger.DebugFormat("Error: XmlDeserializeObject failed to read CvdInfo {0}", e.Message);
				logger.Trace(e.ToString());
				return PvdInfo.NullCvdInfo;
			}
		}

		/// <summary>
		/// Returns an empty array, not null, in all three fallback cases: bit 512 set in
		/// LocalCvd.ActionFlags, a missing file, or a parse failure. For example ActionFlags 0x201
		/// has bit 512 set and skips the file even if it exists.
		/// </summary>
		private BiInfo[] SafeReadActualImagesInfo(string path) {
			if ((LocalCvd.ActionFlags & 512L) != 0) {
				return new BiInfo[0];
			}

			if (!win32FileSystem.FileExists(path)) {
				return new BiInfo[0];
			}
			try {
				return T.Self.XmlDeserializeObject<BiInfo[]>(path);
			} catch (Exception e) {
				logger.DebugFormat("Error: XmlDeserializeObject failed to read BiInfo {0}", e.Message);
				logger.Trace(e.ToString());
				return new BiInfo[0];
			}
		}

		/// <summary>
		/// Sets only the volatile flag; unlike SetLightScanMode it does not touch NeedBoot in the
		/// registry.
		/// </summary>
		public void MarkLightScan() {
			logger.Info("MarkLightScan");
			volatileConfiguration.SetBoolValue("LightScan", true);
		}

		public void MarkFullScan() {
			logger.Info("MarkFullScan");
			volatileConfiguration.SetBoolValue("FullScan", true);
		}

		#endregion

		#region IContainer Members

		public PvdInfo LocalCvd {
			get;
			private set;
		}

		public PvdInfo ServerCvd {
			get;
			private set;
		}

		public PvdInfo RestoredServerCvd {
			get;
			set;
		}

		/// <summary>
		/// Must be set before UpdateServerPvd, because HandleServerChange compares it with the
		/// stored ServerId; a null here differs from the empty-string default and counts as a
		/// change.
		/// </summary>
		public string ConnectedServerId {
			get;
			set;
		}

		/// <summary>
		/// Returns the ServerId stored at the last server change, or an empty string when none was
		/// stored.
		/// </summary>
		public string LastServerId {
			get {
				return GetServerId();
			}
		}

		public bool FinishedDynamicSetUpload {
			get;
			set;
		}

		public bool FinishedLoginSetUpload {
			get;
			set;
		}

		public DesktopPolicy Policy {
			get;
			private set;
		}

		public ICollection<string> PolicyVolumes {
			get;
			private set;
		}

		public IStreamingManifest PvdManifest {
			get;
			private set;
		}

		public IGofer Gofer {
			get;
			private set;
		}

		public bool ShouldRefreshCvd {
			get {
				return shouldRefreshCvd;
			}
			set {
				shouldRefreshCvd = value;
			}
		}

		/// <summary>
		/// Wipes the on-disk state (image cache directory and state files) first, then the
		/// in-memory copies, upload flags, any active streaming and two shared services.
		/// </summary>
		public void CleanPvdState() {
			logger.Info("CleanPvdState");
			ClearImageCache();
			DeleteStateFiles();
			ClearStateVariables();
			ClearDriverBundleUpload();
			ClearStreamingModeIfNeeded();
			T.Self.GetMarquee().Reset();
			T.Self.GetPstLore().Clear();
		}

		private void ClearImageCache() {
			T.Self.RecursiveDirectoryDelete(paths.GetPath(SpecialPath.ImageCachePath));
		}

		/// <summary>
		/// Builds a new snapshot on each access from LocalCvd's actual base image, layers and
		/// machine version.
		/// </summary>
		public EndPointImageInfo CurrentEndPointImageInfo {
			get {
				return new EndPointImageInfo(LocalCvd.ActualBaseImageIdentifier, LocalCvd.ActualLayers, LocalCvd.MachineVersion);
			}
		}

		private void ClearDriverBundleUpload() {
			volatileConfiguration.SetBoolValue("DriverBundleUploaded", false);
		}

		/// <summary>
		/// Leaves ServerCvd, PendingImagesInfo, Policy and the stored ServerId untouched.
		/// </summary>
		private void ClearStateVariables() {
			LocalCvd = PvdInfo.NullCvdInfo;
			PvdManifest = null;
			ActualImagesInfo = new BiInfo[0];
			FinishedDynamicSetUpload = false;
			FinishedLoginSetUpload = false;
		}

		/// <summary>
		/// Includes the .tmp file used by SaveLocalPvd, so a half-written copy is removed along
		/// with the real one.
		/// </summary>
		private string[] StateFiles() {
			return new string[] {
				paths.GetPath(SpecialPath.PvdManifestPath),
				paths.GetPath(SpecialPath.PvdInfoPath),
				paths.GetPath(SpecialPath.PvdInfoPath) + ".tmp",
				paths.GetPath(SpecialPath.BiInfoPath),
			};
		}

		private void DeleteStateFiles() {
			foreach (string file in StateFiles()) {
				win32FileSystem.DeleteFile(file);
			}
		}

		/// <summary>
		/// Acts only when a worker exists and still needs streaming: it cancels the streaming and
		/// marks a light scan.
		/// </summary>
		public void ClearStreamingModeIfNeeded() {
			IStreamRequestWorker worker = T.Self.GetStreamRequestWorker();
			if (worker == null) {
				return;
			}
			if (!worker.NeedsStreaming) {
				return;
			}
			worker.CancelStreaming();
			MarkLightScan();
		}

		/// <summary>
		/// Serializes to a .tmp path first and then moves it onto PvdInfoPath, so a failed
		/// serialization does not touch the existing file.
		/// </summary>
		public void SaveLocalPvd() {
			logger.DebugFormat("Saving local pvd info {0}", LocalCvd);
			string tempLocalPvdInfoPath = paths.GetPath(SpecialPath.PvdInfoPath) + ".tmp";
			T.Self.XmlSerializeObject(LocalCvd, tempLocalPvdInfoPath);
			win32FileSystem.MoveFile(tempLocalPvdInfoPath, paths.GetPath(SpecialPath.PvdInfoPath));
		}

		public void SaveAsLocalPvd(PvdInfo cvdInfo) {
			logger.DebugFormat("Saving as local pvd info {0}", cvdInfo);
			LocalCvd = cvdInfo;
			SaveLocalPvd();
		}

		/// <summary>
		/// A failed GetPvdInfo returns its error before any state changes, and PvdPending is thrown
		/// rather than returned. After success the steps run in order; UpdateActualImagesInfo
		/// compares ServerCvd with LocalCvd after HandleServerChange may have reset it to
		/// NullCvdInfo.
		/// </summary>
		public ServerError UpdateServerPvd() {
			ServerError error = GetPvdInfo();
			if (!error.IsSuccess) {
				logger.DebugFormat("UpdateServerPvd replied with: {0}", error);
				return error;
			}
			MarkLightScanOnReferenceMachineBoot();
			T.Self.GetQuitEvent().CheckQuitEvent();
			T.Self.Call(HandleServerChange);
			T.Self.GetManifestCache().Evict();
			UpdatePendingImagesInfo();
			UpdateActualImagesInfo();
			UpgradeLocalActualImageIfNeeded();
			PersistWebAccessUrl();
			GetPolicy();
			PolicyVolumes = T.Self.BuildPolicyVolumesList(Policy);
			return error;
		}

		/// <summary>
		/// Acts only on reference machines, and only on the first successful update of this
		/// instance.
		/// </summary>
		private void MarkLightScanOnReferenceMachineBoot() {
			if (!ServerCvd.Reference) return;
			if (!shouldMarkLightScanForRefMachine) return;
			logger.DebugFormat("Marking light scan on reference machine (only one time after boot)");
			MarkLightScan();
			shouldMarkLightScanForRefMachine = false;
		}

		private string GetServerId() {
			return volatileConfiguration.GetStringValue("ServerId", "");
		}

		/// <summary>
		/// Compares ids with string equality. On a mismatch it wipes CVD state and the Gofer cache
		/// and stores the new id last, so if a step throws before the store the old id remains and
		/// the next call repeats the cleanup.
		/// </summary>
		public void HandleServerChange() {
			string prevServerId = GetServerId();
			if (prevServerId == ConnectedServerId) {
				return;
			}
			logger.InfoFormat("ServerId was updated, cleaning CVD state (previous id = {0}, new id = {1})",
					prevServerId, ConnectedServerId);
			T.Self.Call(CleanPvdState);
			Gofer.CleanCache();
			volatileConfiguration.SetStringValue("ServerId", ConnectedServerId);
		}

		/// <summary>
		/// When the stored counter already equals or exceeds the threshold it marks a full scan and
		/// resets to zero instead of incrementing. With threshold 3 the value goes 1, 2, 3 over
		/// three calls, and the fourth call marks the full scan and stores 0.
		/// </summary>
		public void MarkFailure() {
			int failureCounter = volatileConfiguration.GetInt32Value("FailureCounter", 0);
			if (!TooManyFailures(failureCounter)) {
				volatileConfiguration.SetInt32Value("FailureCounter", failureCounter + 1);
			} else {
				FailureThresholdExceeded();
			}
		}

		/// <summary>
		/// An empty identifier list yields an empty array without a Gofer call.
		/// </summary>
		private void UpdatePendingImagesInfo() {
			ImageIdentifier[] identifiers = CreatePendingIdentifiersList(ServerCvd);
			if (identifiers.Length == 0) {
				PendingImagesInfo = new BiInfo[0];
				return;
			}
			PendingImagesInfo = Gofer.GetBiInfo(identifiers);
		}

		private ImageIdentifier[] CreatePendingIdentifiersList(PvdInfo pvdInfo) {
			return CreateList(pvdInfo.PendingBaseImageIdentifier, pvdInfo.PendingLayers);
		}

		private ImageIdentifier[] CreateActualIdentifiersList(PvdInfo pvdInfo) {
			return CreateList(pvdInfo.ActualBaseImageIdentifier, pvdInfo.ActualLayers);
		}

		/// <summary>
		/// Skips the base only when it equals InvalidImageIdentifier, and a null layers array adds
		/// nothing. For example base B with layers [L1, L2] gives [B, L1, L2]; an invalid base with
		/// null layers gives [].
		/// </summary>
		private ImageIdentifier[] CreateList(ImageIdentifier bi, ImageIdentifier[] layers) {
			List<ImageIdentifier> list = new List<ImageIdentifier>();
			if (bi != PvdInfo.InvalidImageIdentifier) {
				list.Add(bi);
			}
			if (layers != null) {
				list.AddRange(layers);
			}
			return list.ToArray();
		}

		/// <summary>
		/// Refreshes only when the server and local actual images match exactly (base and layers in
		/// the same order), then serializes the result straight to BiInfoPath.
		/// </summary>
		private void UpdateActualImagesInfo() {
			//don't fetch actual images when they differ
			if (ServerCvd.ActualBaseImageIdentifier != LocalCvd.ActualBaseImageIdentifier) {
				return;
			}
			if (!SameLayers(ServerCvd.ActualLayers, LocalCvd.ActualLayers)) {
				return;
			}

			ImageIdentifier[] identifiers = CreateActualIdentifiersList(ServerCvd);
			if (identifiers.Length == 0) {
				return;
			}

			logger.Info("Updating actual images info from server");
			ActualImagesInfo = Gofer.GetBiInfo(identifiers);
			T.Self.XmlSerializeObject(ActualImagesInfo, paths.GetPath(SpecialPath.BiInfoPath));
		}

		/// <summary>
		/// Order-sensitive element comparison: two nulls are equal, one null is not, and an empty
		/// array differs from null.
		/// </summary>
		private bool SameLayers(ImageIdentifier[] left, ImageIdentifier[] right) {
			if (left == null && right == null) {
				return true;
			}
			if (left == null || right == null) {
				return false;
			}
			if (left.Length != right.Length) {
				return false;
			}
			for (int i = 0; i < left.Length; i++) {
				if (left[i] != right[i]) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Resets the counter to 0 so counting starts again once the full scan is marked.
		/// </summary>
		private void FailureThresholdExceeded() {
			logger.WarnFormat("Failure threshold ({0}) has exceeded, marking full scan", FailureCounterFullScanThreshold);
			volatileConfiguration.SetBoolValue("FullScan", true);
			volatileConfiguration.SetInt32Value("FailureCounter", 0);
		}

		private bool TooManyFailures(int counter) {
			return counter >= FailureCounterFullScanThreshold;
		}

		public void ResetFailureCounter() {
			volatileConfiguration.SetInt32Value("FailureCounter", 0);
		}

		/// <summary>
		/// Copies the server's actual base identifier into LocalCvd and persists it only when the
		/// local Guid is 0, no base-image commit is pending, and the local identifier is not
		/// InvalidImageIdentifier.
		/// </summary>
		private void UpgradeLocalActualImageIfNeeded() {
			if (LocalCvd.ActualBaseImageIdentifier.Guid != 0) {
				return;
			}
			if (ShouldCommitBaseImage) {
				return;
			}
			if (LocalCvd.ActualBaseImageIdentifier == PvdInfo.InvalidImageIdentifier) {
				return;
			}
			LocalCvd.ActualBaseImageIdentifier = ServerCvd.ActualBaseImageIdentifier;
			SaveLocalPvd();
		}

		/// <summary>
		/// A null or empty server URL deletes the stored value instead of storing an empty string.
		/// </summary>
		private void PersistWebAccessUrl() {
			if (string.IsNullOrEmpty(ServerCvd.WebAccessUrl)) {
				volatileConfiguration.DeleteValue("WebAccessUrl");
				return;
			}
			volatileConfiguration.SetStringValue("WebAccessUrl", ServerCvd.WebAccessUrl);
		}

		/// <summary>
		/// Reloads the manifest from the written file, so PvdManifest reflects what is on disk, and
		/// then resets the failure counter.
		/// </summary>
		private void SaveAsPvdManifest(IStreamingManifest manifest) {
			WriteStreamingManifestAtomically(manifest);
			ReadPvdManifest();
			ResetFailureCounter();
		}

		/// <summary>
		/// Writes to the temporary manifest path, then replaces the target in one move with
		/// ReplaceExisting.
		/// </summary>
		private void WriteStreamingManifestAtomically(IStreamingManifest manifest) {
			T.Self.WriteStreamingManifest(manifest, paths.GetPath(SpecialPath.TempMachineManifestPath));
			win32FileSystem.MoveFileEx(paths.GetPath(SpecialPath.TempMachineManifestPath),
					paths.GetPath(SpecialPath.PvdManifestPath),
					Win32.MoveFileFlags.ReplaceExisting);
		}

		/// <summary>
		/// Saves the catalog's next server manifest as the current one before calling FinishUpload
		/// on the PST lore.
		/// </summary>
		public void FinishUpload() {
			SaveAsPvdManifest(T.Self.GetManifestCatalog().NextServerManifest);
			T.Self.GetPstLore().FinishUpload();
		}

		/// <summary>
		/// A missing value gives null; a stored string is parsed as a CommitOperation name or
		/// number, and a string that matches neither makes Enum.Parse throw.
		/// </summary>
		private CommitOperation? ReadNextCommitOperation() {
			string defaultValue = null;
			string freeSpace = volatileConfiguration.GetStringValue("NextCommitOperation", defaultValue);
			if (freeSpace == null) {
				return null;
			}
			return (CommitOperation)Enum.Parse(typeof(CommitOperation), freeSpace);
		}

		/// <summary>
		/// True for DownloadImage or Migration; the configuration is read again on each access.
		/// </summary>
		public bool ShouldCommitBaseImage {
			get {
				CommitOperation? commitOperation = ReadNextCommitOperation();
				return commitOperation == CommitOperation.DownloadImage ||
					commitOperation == CommitOperation.DownloadImage ||
					commitOperation == CommitOperation.Migration;
			}
		}

		/// <summary>
		/// Deletes the pending commit operation together with the driver library flag and every
		/// post-commit step flag.
		/// </summary>
		public void CleanCommitFlags() {
			logger.Debug("Clearing all commit bits");
			volatileConfiguration.DeleteValue("NextCommitOperation");
			volatileConfiguration.DeleteValue("CommitDriverLibrary");
			volatileConfiguration.DeleteValue("RunPostCommitScript");
			volatileConfiguration.DeleteValue("RunPostBI");
			volatileConfiguration.DeleteValue("RunPostAppLayer");
			volatileConfiguration.DeleteValue("RunPostMigration");
		}

		public CommitOperation? NextCommitOperation {
			get {
				return ReadNextCommitOperation();
			}
		}

		/// <summary>
		/// Each operand re-reads the configuration, so one evaluation can read NextCommitOperation
		/// up to four times; || stops at the first true operand.
		/// </summary>
		public bool ShouldCommit {
			get {
				return ShouldCommitBaseImage || ShouldCommitRestore || ShouldCommitDriverLibrary ||
						ShouldCommitRestoreUserData || ShouldCommitLiveAppDelivery;
			}
		}

		private bool ShouldCommitLiveAppDelivery {
			get {
				return ReadNextCommitOperation() == CommitOperation.LiveAppDelivery;
			}
		}

		public bool ShouldCommitRestore {
			get {
				return ReadNextCommitOperation() == CommitOperation.Restore;
			}
		}

		public bool ShouldCommitRestoreUserData {
			get {
				return ReadNextCommitOperation() == CommitOperation.RestoreUserData;
			}
		}

		public bool ShouldCommitDriverLibrary {
			get {
				return volatileConfiguration.GetBoolValue("CommitDriverLibrary", false);
			}
		}

		public void SetCommitDriverLibrary() {
			volatileConfiguration.SetBoolValue("CommitDriverLibrary", true);
		}

		/// <summary>
		/// Deletes the image cache and the BiInfo file, sets the base identifier to
		/// InvalidImageIdentifier and the layers to null, then persists LocalCvd.
		/// </summary>
		public void ForgetCurrentBaseImage() {
			logger.Info("ForgetCurrentBaseImage");
			ClearImageCache();
			win32FileSystem.DeleteFile(paths.GetPath(SpecialPath.BiInfoPath));
			LocalCvd.ActualBaseImageIdentifier = PvdInfo.InvalidImageIdentifier;
			LocalCvd.ActualLayers = null;
			ActualImagesInfo = new BiInfo[0];
			SaveLocalPvd();
		}

		public bool AfterBoot {
			get;
			private set;
		}

		/// <summary>
		/// Reads the registry on every access rather than caching the value.
		/// </summary>
		public bool LightScanMode {
			get {
				return SafeReadLightScanMode();
			}
		}

		/// <summary>
		/// True from construction until FinishedStartup is called.
		/// </summary>
		public bool InStartup {
			get;
			private set;
		}

		public void FinishedStartup() {
			InStartup = false;
		}

		/// <summary>
		/// Sets both the volatile LightScan flag and NeedBoot to 1 on the driver key, which is what
		/// LightScanMode reads back.
		/// </summary>
		public void SetLightScanMode() {
			MarkLightScan();
			logger.Info("SetLightScanMode");
			using (INativeKey Key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE,
					"SYSTEM\\CurrentControlSet\\Services\\Mirage",
					Win32Defs.RegSAM.AllAccess)) {
				Key.SetValue(NativeRegistryValue.FromDword("NeedBoot", 1));
			}
		}

		public IContainerCharacteristicsFetcher CharacteristicsFetcher {
			get;
			private set;
		}

		public BiInfo[] ActualImagesInfo {
			get;
			private set;
		}

		public BiInfo[] PendingImagesInfo {
			get;
			private set;
		}

		/// <summary>
		/// Updates the in-memory array before writing, so ActualImagesInfo holds the new value even
		/// if serialization or the move throws.
		/// </summary>
		public void SaveActualImagesInfo(BiInfo[] biInfo) {
			logger.Debug("Saving BI info");
			string bi_tmp = paths.GetPath(SpecialPath.BiInfoPath) + ".tmp";
			ActualImagesInfo = biInfo;
			T.Self.XmlSerializeObject(ActualImagesInfo, bi_tmp);
			win32FileSystem.MoveFile(bi_tmp, paths.GetPath(SpecialPath.BiInfoPath));
		}

		/// <summary>
		/// True if either subkey has a value holding a non-empty multi-string; any exception yields
		/// false.
		/// </summary>
		public bool HasNetworkComponentUpdate {
			get {
				try {
					return HasNetworkComponentChange("Network Component Add")
						|| HasNetworkComponentChange("Network Component Delete");
				} catch (Exception e) {
					logger.WarnFormat("Failed to read network component update values, error {0}", e);
					return false;
				}
			}
		}

		/// <summary>
		/// A subkey that opens as null counts as no change.
		/// </summary>
		private bool HasNetworkComponentChange(string suffix) {
			using (INativeKey key = OpenConfigurationKey(suffix)) {
				if (key == null) {
					return false;
				}
				return HasNetworkComponentChange(key);
			}
		}

		/// <summary>
		/// Builds the key path from SOFTWARE, the service's configuration key and the given suffix.
		/// </summary>
		private INativeKey OpenConfigurationKey(string suffix) {
			return T.Self.OpenNativeKey(
					Win32Defs.HKEY_LOCAL_MACHINE,
					PathUtils.FullPath(new string[] { "SOFTWARE", "\\Ralsalia\\Mirage Desktop Service", suffix }),
					Win32Defs.RegSAM.AllAccess);
		}

		/// <summary>
		/// Stops at the first value with at least one string; values holding empty multi-strings
		/// are skipped.
		/// </summary>
		private bool HasNetworkComponentChange(INativeKey key) {
			for (int i = 0; i < key.NumValues; i++) {
				NativeRegistryValue value = key.GetValue(i);
				string[] components = NativeRegistryValue.AsMultiString(value);
				if (components.Length > 0) {
					return true;
				}
			}
			return false;
		}


		/// <summary>
		/// Sends LocalCvd and stores the converted reply in ServerCvd. A GoferException carrying
		/// PvdPending is rethrown, any other GoferException becomes the returned status with
		/// ServerCvd unchanged, and other exception types propagate.
		/// </summary>
		private ServerError GetPvdInfo() {
			try {
				ServerCvd = ConvertActionFlags(Gofer.GetPvdInfo(LocalCvd));
				LogBook.LogMajorInfo("Converted ActionFlags to {0}", (ActionFlags)ServerCvd.ActionFlags);
				FillInNullImageIdentifiers(ServerCvd);
				return ServerError.Success;
			} catch (GoferException e) {
				if (e.Status.ErrorCode == ServerError.Code.PvdPending) {
					throw; //this is explicitly caught by desktop service
				}
				return e.Status;
			}
		}

		/// <summary>
		/// When the flags indicate device provisioning, adds FullScan to them on the reply object
		/// itself; otherwise it returns the reply unchanged.
		/// </summary>
		private PvdInfo ConvertActionFlags(PvdInfo info) {
			if (!ActionFlagsUtility.IsDeviceProvisioning((ActionFlags)info.ActionFlags)) {
				return info;
			}
			info.ActionFlags = (long)ActionFlagsUtility.AddFlags(
				(ActionFlags)info.ActionFlags,
				ActionFlags.FullScan
				);
			return info;
		}

		/// <summary>
		/// Writes the policy straight to PolicyPath, which ReadPolicy loads on the next
		/// construction.
		/// </summary>
		private void GetPolicy() {
			Policy = Gofer.GetPolicy(ServerCvd.PolicyIdentifier);
			T.Self.XmlSerializeObject(Policy, paths.GetPath(SpecialPath.PolicyPath));
		}

		/// <summary>
		/// Replaces null base identifiers with InvalidImageIdentifier so later comparisons and
		/// CreateList treat them as absent.
		/// </summary>
		private static void FillInNullImageIdentifiers(PvdInfo cvdInfo) {
			if (cvdInfo.PendingBaseImageIdentifier == null) {
				cvdInfo.PendingBaseImageIdentifier = PvdInfo.InvalidImageIdentifier;
			}
			if (cvdInfo.ActualBaseImageIdentifier == null) {
				cvdInfo.ActualBaseImageIdentifier = PvdInfo.InvalidImageIdentifier;
			}
		}

		/// <summary>
		/// Details are written before the announcement id, and readers ignore the details while the
		/// id is 0.
		/// </summary>
		public void AnnouncePersistently(Announcement announcement, string details) {
			volatileConfiguration.SetStringValue("PersistedAnnouncementDetails", details);
			volatileConfiguration.SetInt32Value("PersistedAnnouncement", (int)announcement);
		}

		/// <summary>
		/// Any exception yields false with announcement 0 and empty details; a QuitEventException
		/// is logged at debug level instead of as a warning.
		/// </summary>
		public bool GetPersistedAnnouncement(out Announcement announcement, out string details) {
			try {
				return UnsafeGetPersistedAnnouncement(out announcement, out details);
			} catch (Exception e) {
				if (e is QuitEventException) {
					logger.DebugFormat("Error getting persisted announcement {0}", e.Message);
				} else {
					logger.WarnFormat("Error getting persisted announcement {0}", e.Message);
				}
				logger.TraceFormat(e.ToString());
				announcement = 0;
				details = "";
				return false;
			}
		}

		/// <summary>
		/// A stored value of 0 means no announcement, so an Announcement member whose value is 0
		/// cannot be persisted.
		/// </summary>
		private bool UnsafeGetPersistedAnnouncement(out Announcement announcement, out string details) {
			announcement = (Announcement)volatileConfiguration.GetInt32Value("PersistedAnnouncement", 0);
			if (announcement == 0) {
				details = "";
				return false;
			}
			details = volatileConfiguration.GetStringValue("PersistedAnnouncementDetails", "");
			return true;
		}

		public void RemovePersistedAnnouncement() {
			volatileConfiguration.SetInt32Value("PersistedAnnouncement", 0);
			volatileConfiguration.SetStringValue("PersistedAnnouncementDetails", "");
		}

		/// <summary>
		/// A graceful abort stores Unclean as false, so the next HandleUncleanShutdown does not
		/// mark a light scan; an ungraceful one leaves it true.
		/// </summary>
		public void Abort(bool graceful) {
			bool unclean = !graceful;
			SafeSetUnclean(unclean);
		}

		/// <summary>
		/// Stores the pending base image Guid and the string form of the pending layers from
		/// ServerCvd.
		/// </summary>
		public void MarkLayersWarmup() {
			MarkBaseLayerWarmup();
			MarkAppLayersWarmup();
		}
		private void MarkBaseLayerWarmup() {
			int guid = ServerCvd.PendingBaseImageIdentifier.Guid;
			logger.InfoFormat("MarkBaseLayerWarmup Guid: {0}", guid);
			volatileConfiguration.SetInt32Value("StoredWarmupBaseLayer", guid);
		}

		private void MarkAppLayersWarmup() {
			string id = ImageIdentifier.ToString(ServerCvd.PendingLayers);
			logger.InfoFormat("MarkAppLayersWarmup ID: {0}", id);
			volatileConfiguration.SetStringValue("StoredWarmupAppLayers", id);
		}

		/// <summary>
		/// Returns the provisioning parameters while ServerCvd is pending provisioning, and the
		/// migration ones otherwise.
		/// </summary>
		public IDeployImageOperationParams DeployImageOperationParams {
			get {
				if (ContainerLore.IsPendingProvisioning(ServerCvd)) {
					return provisioningOperationParams;
				}
				else {
					return migrationOperationParams;
				}
			}
		}

		/// <summary>
		/// True when the server reports no pending base image, including a null one that
		/// FillInNullImageIdentifiers turned into InvalidImageIdentifier.
		/// </summary>
		public bool ShouldDownloadAppOnly() {
			return (ServerCvd.PendingBaseImageIdentifier == PvdInfo.InvalidImageIdentifier);
		}

		/// <summary>
		/// A QuitEventException is swallowed without logging and other exceptions are logged, so no
		/// exception leaves this method.
		/// </summary>
		private void SafeSetUnclean(bool unclean) {
			try {
				volatileConfiguration.SetBoolValue("Unclean", unclean);
			} catch (QuitEventException) {
			} catch (Exception e) {
				logger.WarnFormat("Failed setting unclean bit {0}", e.Message);
			}
		}
		#endregion
	}
}
