/*
 * Drives the desktop's restore, rebase, user-data restore and streaming downloads, and the steps
 * that finish them. A start action cancels any running transfer, sets the target state on the
 * marquee, molds manifests and starts a batch prefetch or an agent download. Each of these
 * downloads reports back to OnDownloadComplete, which routes by marquee.State. On success a Finish
 * step is queued on the desktop service; it applies the delta, builds the offline cache, releases
 * snapshot and worker resources, records the pending commit and restarts the machine, while
 * failures pause and reconnect. CvdIngredients assembles image ingredients from server or local
 * data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.EventCodes;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
	public class RestoreOperation : IRestoreOperation
	{
		private readonly ILogger logger = LogFactory.GetLogger(typeof (RestoreOperation));

		private IDesktopService desktopService;
		private ISteadyState steady;
		private IContainer container;

		private IVerisimilitude verisimilitude;
		private IDeltaMCRepellant deltaMcRepellant;
		private IMarquee marquee;
		private IRestoreManifestMolder molder;
		private IManifestCatalog catalog;
		private ILocalManifestMolder localMolder;

		private IStreamRequestWorker streamRequestWorker;

		/// <summary>
		/// Resolves its collaborators through T.Self up front and starts the stream request worker
		/// loop. It also subscribes CleanOnCancelTransfer, so a cancelled transfer during streaming
		/// leaves streaming mode.
		/// </summary>
		public RestoreOperation(IDesktopService desktopService, ISteadyState steady, IContainer container)
		{
			this.desktopService = desktopService;
			this.steady = steady;
			this.container = container;

			verisimilitude = T.Self.GetVerisimilitude();
			deltaMcRepellant = T.Self.GetDeltaMCRepellant();
			marquee = T.Self.GetMarquee();
			molder = T.Self.GetRestoreManifestMolder();
			catalog = T.Self.GetManifestCatalog();
			localMolder = T.Self.GetLocalManifestMolder();

			InitializeStreamRequestWorker();

			steady.SubscribeForCancelTransferEvent(CleanOnCancelTransfer);
		}

		private void InitializeStreamRequestWorker()
		{
			streamRequestWorker = T.Self.CreateStreamRequestWorker();
			streamRequestWorker.StartStreamLoop();
		}

		/// <summary>
		/// Cancels any running transfer and clears streaming mode first, then resets verisimilitude
		/// and marks the download start before throttling is decided and the restore begins.
		/// RebaseAction follows the same order for a rebase.
		/// </summary>
		public void RestoreAction()
		{
			CleanupBeforeStartingRestore();

			verisimilitude.Reset();
			verisimilitude.OnStartDownload();

			DisableThrottlingIfNeeded();
			StartRestoreWithoutVerification();
		}

		public void RebaseAction()
		{
			CleanupBeforeStartingRestore();

			verisimilitude.Reset();
			verisimilitude.OnStartDownload();

			DisableThrottlingIfNeeded();
			StartRebaseWithoutVerification();
		}

		/// <summary>
		/// Public so FinishRebase can hand it to StartVerification as the start step. The Rebase
		/// state set on the marquee here is what later makes OnDownloadComplete choose
		/// FinishRebase.
		/// </summary>
		public void StartRebaseWithoutVerification()
		{
			AnnounceRestore();
			T.Self.PreventSystemSleep("preventSleepOnRebase");
			molder.MoldRebaseManifests();
			marquee.UpdateWithManualProgress(DesktopState.Rebase);

			TrimStreamingArea();
			StartBatchPrefetch();
		}

		/// <summary>
		/// Also the start step that FinishRestore passes to StartVerification. In that pass
		/// marquee.VerifyingDownload is true, so AnnounceRestore shows the verifying announcement
		/// instead of the restore one.
		/// </summary>
		public void StartRestoreWithoutVerification()
		{
			AnnounceRestore();
			T.Self.PreventSystemSleep("preventSleepOnRestore");
			molder.MoldRestoreManifests();
			marquee.UpdateWithManualProgress(DesktopState.Restore);

			TrimStreamingArea();
			StartBatchPrefetch();
		}

		private void StartBatchPrefetch()
		{
			steady.StartBatchPrefetch(true, OnDownloadComplete);
		}

		/// <summary>
		/// Trims the download area under the StreamingArea\ prefix against the streaming manifest
		/// before a new batch prefetch fills it.
		/// </summary>
		private void TrimStreamingArea()
		{
			T.Self.TrimDownloadAreas(catalog.StreamingManifest,
			                         T.Self.CreateSkeletonPathTranslator("StreamingArea\\"),
			                         true);
		}

		private void AnnounceRestore()
		{
			if (marquee.VerifyingDownload)
			{
				Announce(Announcement.VerifyingDownload);
				return;
			}

			Announce(Announcement.Restore);
		}

		private static void Announce(Announcement announcement)
		{
			T.Self.GetSafeNotifier().Announce(announcement, "");
		}

		/// <summary>
		/// Throttling is turned off only when throttleRestoreOperations is false. CleanupRestore
		/// later re-enables it through steady.EnableSleepAndThrottler.
		/// </summary>
		private void DisableThrottlingIfNeeded()
		{
			if (ShouldThrottleRestoreOperations())
			{
				return;
			}
			logger.TraceFormat("Disabling throttling for restore/reabase");
			T.Self.GetThrottler().Disable();
		}

		private static bool ShouldThrottleRestoreOperations()
		{
			return T.Self.GetConfiguration().GetConfigBool("throttleRestoreOperations");
		}

		/// <summary>
		/// Unlike RestoreAction, this does not reset verisimilitude or touch throttling, and it
		/// always uses the plain restore announcement. FinishRestoreUserData also skips download
		/// verification.
		/// </summary>
		public void RestoreUserDataAction()
		{
			CleanupBeforeStartingRestore();
			Announce(Announcement.Restore);
			T.Self.PreventSystemSleep("preventSleepOnRestoreUserData");
			molder.MoldRestoreUserDataManifests();
			marquee.UpdateWithManualProgress(DesktopState.RestoreUserData);
			TrimStreamingArea();
			StartBatchPrefetch();
		}

		public void FinishRestoreUserData()
		{
			desktopService.LogState("FinishRestoreUserData");
			ApplyRestoreUserData();
			BuildStreamingAgentCache();
			CleanupRestore();

			ConnectForPrebootStreamingAndReboot(MajorCode.FINISH_RESTORE_USER_DATA, RebootRequestType.RestoreUserData,
			                                    CommitOperation.RestoreUserData);
		}

		/// <summary>
		/// When verisimilitude asks for verification, the download is run again through
		/// steady.StartVerification with StartRestoreWithoutVerification as its start step, and
		/// this call returns without applying anything. That start step puts the marquee back in
		/// Restore, so a successful download routes here again.
		/// </summary>
		public void FinishRestore()
		{
			if (verisimilitude.ShouldVerifyDownloadBeforePendingBoot())
			{
				steady.StartVerification(StartRestoreWithoutVerification);
				return;
			}

			desktopService.LogState("FinishRestore");
			ApplyRestore();
			// AnnounceRestore reads this flag, so it is cleared once the verified download has
			// been applied.
			marquee.VerifyingDownload = false;
			BuildStreamingAgentCache();
			CleanupRestore();

			ConnectForPrebootStreamingAndReboot(MajorCode.FINISH_RESTORE, RebootRequestType.Restore,
			                                    CommitOperation.Restore);
			// Set after the restart has been requested. FinishRestoreUserData does not set this
			// timer.
			deltaMcRepellant.SetPendingBootValidationsTimer();
		}

		public void FinishRebase()
		{
			if (verisimilitude.ShouldVerifyDownloadBeforePendingBoot())
			{
				steady.StartVerification(StartRebaseWithoutVerification);
				return;
			}

			desktopService.LogState("FinishRebase");
			ApplyRebase();
			marquee.VerifyingDownload = false;
			BuildStreamingAgentCache();
			CleanupRestore();
			ConnectForPrebootStreamingAndReboot(MajorCode.FINISH_REBASE, RebootRequestType.Restore, CommitOperation.Rebase);
			deltaMcRepellant.SetPendingBootValidationsTimer();
		}

		/// <summary>
		/// Each Apply method creates its own necromancer and applies the delta for its commit
		/// operation with the registry prep. It then schedules the matching machine, rebase or user
		/// change.
		/// </summary>
		private void ApplyRestore()
		{
			INecromancer necro = T.Self.CreateNecromancer();
			necro.ApplyDelta(CommitOperation.Restore, T.Self.GetRegistryPrep());
			necro.ScheduleMachineChange();
		}

		private void ApplyRebase()
		{
			INecromancer necro = T.Self.CreateNecromancer();
			necro.ApplyDelta(CommitOperation.Rebase, T.Self.GetRegistryPrep());
			necro.ScheduleRebaseChange();
		}

		private void ApplyRestoreUserData()
		{
			INecromancer necro = T.Self.CreateNecromancer();
			necro.ApplyDelta(CommitOperation.RestoreUserData, T.Self.GetRegistryPrep());
			necro.ScheduleRestoreUserChange();
		}

		/// <summary>
		/// Passes true to the worker's Abort, then re-enables the sleep and throttling that the
		/// start steps turned off.
		/// </summary>
		private void CleanupRestore()
		{
			steady.ReleaseSnapshotObjects();
			streamRequestWorker.Abort(true);
			steady.EnableSleepAndThrottler();
		}

		private void BuildStreamingAgentCache()
		{
			T.Self.GetAgent().BuildOfflineCache(catalog.StreamingManifest,
			                                    T.Self.CreateNoJunctionVssFileSystem(localMolder.FullLocalManifest));
		}

		private void CleanupBeforeStartingRestore()
		{
			steady.CancelTransfer(CancelSource.Undefined);
			container.ClearStreamingModeIfNeeded();
		}

		private void ConnectForPrebootStreamingAndReboot(MajorCode majorCode, RebootRequestType rebootRequestType,
		                                                 CommitOperation operation)
		{
			// The commit operation is recorded on the marquee before the connect is queued and the
			// restart is requested.
			marquee.PendingBootCommitOperation = operation;
			EnqueueConnect();
			LogEvent(EventLogEntryType.Information, majorCode);
			desktopService.NormalRestart(rebootRequestType);
		}

		/// <summary>
		/// Downloads the whole streaming manifest for the server CVD machine version, urgent and
		/// unthrottled, into a download area created with true. Each finished item is delivered
		/// offline by OnPendingBootStreamingItemComplete, and the overall result arrives in
		/// OnDownloadComplete.
		/// </summary>
		public void PendingRebootStreamingAction()
		{
			T.Self.PreventSystemSleep("preventSleepOnPendingRebootStreaming");
			marquee.Update(DesktopState.Streaming, null);
			StartStreamingDownload(
				catalog.StreamingManifest,
				T.Self.CreateStreamingFileCreator(ThrottlingOptions.DontThrottle, catalog.StreamingManifest),
				T.Self.CreateStreamingDownloadArea(true),
				T.Self.CreateEmptyLocalStore(),
				OnPendingBootStreamingItemComplete,
				0,
				container.ServerCvd.MachineVersion,
				ImageType.MachineStreaming,
				true // urgent
				);
		}

		public void OnPendingBootStreamingItemComplete(string path)
		{
			ManifestNode node = catalog.StreamingManifest.GetNode(path);
			T.Self.DeliverOfflineFile(node, true);
		}

		/// <summary>
		/// Success is queued on the desktop service rather than run inline. The listed transient
		/// errors pause and reconnect with the default interval, while unlisted codes wait
		/// failureIntervalMs.
		/// </summary>
		public void OnPendingRebootStreamingComplete(ServerError status)
		{
			switch (status.ErrorCode)
			{
				case ServerError.Code.Success:
					desktopService.EnqueueAction(FinishPendingRebootStreaming);
					break;
				case ServerError.Code.CanceledByUser:
					HandleCanceledByUser(status);
					break;
				case ServerError.Code.DiskWriteFailed:
				case ServerError.Code.NetworkError:
				case ServerError.Code.ConnectFailure:
				case ServerError.Code.InvalidAgentState:
					desktopService.PauseTransferAndConnect();
					break;
				case ServerError.Code.NotEnoughDiskSpace:
					HandleNotEnoughDiskSpaceStreaming((NotEnoughDiskSpaceError) status);
					break;
				default:
					desktopService.PauseTransferAndConnect(Interval("failureIntervalMs"));
					break;
			}
		}

		/// <summary>
		/// Only a cancel whose source is SnoozeUserAction cancels the pending reboot streaming. Any
		/// other source, or a status that is not a CanceledByUserError, just pauses and reconnects.
		/// </summary>
		private void HandleCanceledByUser(ServerError error)
		{
			var canceledError = error as CanceledByUserError;
			if (canceledError == null)
			{
				desktopService.PauseTransferAndConnect();
				return;
			}

			CancelSource source = canceledError.Source;
			switch (source)
			{
				case CancelSource.SnoozeUserAction:
					desktopService.EnqueueAction(CancelPendingRebootStreaming);
					break;
				default:
					desktopService.PauseTransferAndConnect();
					break;
			}
		}

		public void ChangeState(DesktopState state)
		{
			logger.InfoFormat("ChangeState {0}", state);
			marquee.Update(state, null);
		}

		public int Interval(string keyName)
		{
			return T.Self.GetConfiguration().GetConfigInt(keyName);
		}

		/// <summary>
		/// Sets Idle, deletes the PendingStreamingPath file and the streaming areas, and frees the
		/// streaming manifest. It then restores sleep and throttling and queues a connect.
		/// </summary>
		public void FinishPendingRebootStreaming()
		{
			ChangeState(DesktopState.Idle);
			T.Self.GetWin32FileSystem().DeleteFile(T.Self.GetPathLore().GetPath(SpecialPath.PendingStreamingPath));
			T.Self.DeleteStreamingAreas();
			catalog.FreeStreamingManifest();
			steady.EnableSleepAndThrottler();
			EnqueueConnect();
		}

		/// <summary>
		/// Cancels the commit first, then runs the same teardown as a successful finish.
		/// </summary>
		public void CancelPendingRebootStreaming()
		{
			desktopService.CancelCommitAndConnect();
			FinishPendingRebootStreaming();
		}

		/// <summary>
		/// When the server's CVD manifest differs from the local one, the updated manifests are
		/// written and the service is restarted instead of streaming now.
		/// </summary>
		public void StreamingAction()
		{
			IStreamingManifest updatedCvdManifest;
			if (IsStreamingManifestOutOfDate(out updatedCvdManifest))
			{
				UpdateLocalCvdAndStreamingManifests(updatedCvdManifest);
				desktopService.RestartDesktopService();
				logger.TraceFormat("Wrote updated manifests to disk, restarting service.");
				return;
			}

			StartStreaming();
		}

		private void StartStreaming()
		{
			T.Self.PreventSystemSleep("preventSleepOnStreaming");
			LogEvent(EventLogEntryType.Information, MajorCode.START_STREAMING);
			ChangeState(DesktopState.Streaming);
			T.Self.GetThrottler().Disable();
			molder.GatherStreamingIngredients();

			StartStreamingDownload(
				streamRequestWorker.StreamingManifest,
				T.Self.CreateStreamingFileCreator(ThrottlingOptions.Throttle, streamRequestWorker.StreamingManifest),
				T.Self.CreateStreamingDownloadArea(false),
				T.Self.CreateEmptyLocalStore(),
				streamRequestWorker.OnStreamingItemComplete,
				0,
				container.LocalCvd.MachineVersion,
				ImageType.MachineStreaming,
				true // urgent
				);
		}

		/// <summary>
		/// PruneAndCopySignatures builds the new streaming manifest from the old one and the
		/// updated CVD manifest. Both manifests are then written, to StreamingManifestPath and
		/// PvdManifestPath.
		/// </summary>
		private void UpdateLocalCvdAndStreamingManifests(IStreamingManifest updatedCvdManifest)
		{
			IManifestOps manifestOps = T.Self.CreateManifestOps();
			IStreamingManifest oldStreamingManifest = streamRequestWorker.StreamingManifest;
			IStreamingManifest updatedStreamingManifest = manifestOps.PruneAndCopySignatures(oldStreamingManifest, updatedCvdManifest);
			IPathLore pathLore = T.Self.GetPathLore();
			manifestOps.WriteStreamingManifest(updatedStreamingManifest, pathLore.GetPath(SpecialPath.StreamingManifestPath));
			manifestOps.WriteStreamingManifest(updatedCvdManifest, pathLore.GetPath(SpecialPath.PvdManifestPath));
		}

		/// <summary>
		/// Compares UIDs cheaply first: if the server's manifest UID equals the local PvdManifest
		/// UID, nothing is fetched and the out value is null. Otherwise the full manifest is
		/// fetched and its UID is recomputed after a write-and-read round trip. If that UID
		/// matches, the difference came only from serialization, so false is returned while the
		/// fetched manifest stays in the out value.
		/// </summary>
		private bool IsStreamingManifestOutOfDate(out IStreamingManifest updatedCvdManifest)
		{
			Signature serverManifestUid = container.Gofer.GetMachineManifestUid(container.LocalCvd.MachineVersion);
			if (serverManifestUid.Equals(container.PvdManifest.UniqueIdentifier))
			{
				updatedCvdManifest = null;
				return false;
			}

			updatedCvdManifest = container.Gofer.GetMachineManifest(container.LocalCvd.MachineVersion);
			Signature serverManifestUidAfterSerialization = CalculateIdentifierAfterSerialization(updatedCvdManifest);
			if (serverManifestUidAfterSerialization.Equals(container.PvdManifest.UniqueIdentifier))
			{
				logger.WarnFormat(
					"Server CVD manifest UID {0} is different from local CVD manifest UID {1}, but after serialization they are the same, ignoring.",
					serverManifestUid, container.PvdManifest.UniqueIdentifier);
				return false;
			}

			logger.WarnFormat(
				"Out-of-date CVD manifest detected (probably due to CVD integrity), updating local CVD and streaming manifests. Local CVD manifest UID = {0} ; Server CVD manifest UID = {1}; ",
				container.PvdManifest.UniqueIdentifier, serverManifestUid);
			return true;
		}

		/// <summary>
		/// Writes the manifest to a temp file, reads it back with upgrade, keeps the resulting
		/// UniqueIdentifier and deletes the file.
		/// </summary>
		private Signature CalculateIdentifierAfterSerialization(IStreamingManifest manifest)
		{
			IManifestOps manifestOps = T.Self.CreateManifestOps();
			string tempFile = T.Self.GetTempFileName();
			manifestOps.WriteStreamingManifest(manifest, tempFile);
			Signature serializedSignature = manifestOps.ReadStreamingManifestAndUpgradeIfNeeded(tempFile).UniqueIdentifier;
			T.Self.GetWin32FileSystem().DeletePath(tempFile);
			return serializedSignature;
		}

		/// <summary>
		/// Unlike the pending-reboot handler, CanceledByUser and BadImageVersion both pause and
		/// reconnect at once. Unlisted codes wait reconnectIntervalMs.
		/// </summary>
		public void OnStreamingComplete(ServerError status)
		{
			switch (status.ErrorCode)
			{
				case ServerError.Code.Success:
					desktopService.EnqueueAction(FinishStreaming);
					break;
				case ServerError.Code.CanceledByUser:
				case ServerError.Code.DiskWriteFailed:
				case ServerError.Code.NetworkError:
				case ServerError.Code.ConnectFailure:
				case ServerError.Code.BadImageVersion:
				case ServerError.Code.InvalidAgentState:
					desktopService.PauseTransferAndConnect();
					break;
				case ServerError.Code.NotEnoughDiskSpace:
					HandleNotEnoughDiskSpaceStreaming((NotEnoughDiskSpaceError) status);
					break;
				default:
					desktopService.PauseTransferAndConnect(Interval("reconnectIntervalMs"));
					break;
			}
		}

		private void LogEvent(EventLogEntryType level, MajorCode majorCode)
		{
			T.Self.GetEventLogger().Log(level, majorCode, MinorCode.NONE, "");
		}

		/// <summary>
		/// Runs the search index rebuild only on Windows 8 or later. It then leaves streaming mode,
		/// which sets Idle and deletes the streaming areas, before telling the throttler the
		/// transfer ended and queuing a connect.
		/// </summary>
		public void FinishStreaming()
		{
			LogEvent(EventLogEntryType.Information,
			         MajorCode.FINISH_STREAMING);
			RebuildWindowsSearchIndexIfNeeded();
			LeaveStreamingMode();
			T.Self.GetThrottler().NotifyTransferEndedAndEnable();
			ChangeState(DesktopState.Idle);

			EnqueueConnect();
		}

		private void LeaveStreamingMode()
		{
			streamRequestWorker.FinishStreaming();
			ChangeState(DesktopState.Idle);
			T.Self.DeleteStreamingAreas();
		}

		private static void RebuildWindowsSearchIndexIfNeeded()
		{
			if (!OsVersionUtils.IsWin8OrLaterAnyBitness(T.Self.GetOsVersion()))
			{
				return;
			}
			T.Self.RebuildWindowsSearchIndex();
		}

		private void EnqueueConnect()
		{
			T.Self.GetConnecteur().EnqueueConnect();
		}

		private void HandleNotEnoughDiskSpaceStreaming(NotEnoughDiskSpaceError error)
		{
			T.Self.ReportNotEnoughDiskSpace(error, DesktopState.Streaming);
			desktopService.PauseTransferAndConnect(Interval("notEnoughDiskSpaceIntervalMs"));
		}

		/// <summary>
		/// Both callers pass 0 for biId. The agent reports completion to OnDownloadComplete, and
		/// the returned progress token is stored on the marquee without changing its state.
		/// </summary>
		private void StartStreamingDownload(IStreamingManifest manifest,
		                                    IFileCreator fileCreator,
		                                    IStagingArea stagingArea,
		                                    ILocalStore localStore,
		                                    Action<string> onItemComplete,
		                                    int biId,
		                                    ImageVersion serverVersion,
		                                    ImageType type,
		                                    bool urgent)
		{
			T.Self.LogAgentManifest(manifest, "AgentDownload");

			IProgressToken token = T.Self.GetAgent().Download(
				manifest,
				fileCreator,
				stagingArea,
				localStore,
				new ImageInfo(new ImageIdentifier(biId, serverVersion), type),
				urgent,
				OnDownloadComplete,
				onItemComplete);

			SetProgressToken(token);
		}

		private void SetProgressToken(IProgressToken token)
		{
			marquee.Update(marquee.State, token);
		}

		/// <summary>
		/// Handler for steady's cancel-transfer event. It leaves streaming mode only when the
		/// marquee is in the Streaming state; other states are left untouched.
		/// </summary>
		public void CleanOnCancelTransfer(object sender, EventArgs e)
		{
			if (marquee.State == DesktopState.Streaming)
			{
				LeaveStreamingMode();
			}
		}

		/// <summary>
		/// Records the status and server CVD on the marquee before routing, so they are kept even
		/// when the state matches no case and only a warning is logged.
		/// </summary>
		public void OnDownloadComplete(ServerError status)
		{
			LogBook.LogMajorInfo("OnDownloadComplete {0}", status);
			LogState("OnDownloadComplete", status);
			marquee.LastDownloadServerError = status;
			marquee.LastDownloadCvdInfo = container.ServerCvd;

			switch (marquee.State)
			{
				case DesktopState.Restore:

					OnDownloadComplete(status, FinishRestore);

					break;
				case DesktopState.RestoreUserData:

					OnDownloadComplete(status, FinishRestoreUserData);
					break;

				case DesktopState.Rebase:

					OnDownloadComplete(status, FinishRebase);
					break;

				case DesktopState.Streaming:
					OnStreamingComplete(status);
					break;

				case DesktopState.PendingRebootStreaming:
					OnPendingRebootStreamingComplete(status);
					break;
				default:
					logger.WarnFormat(
						"OnDownloadComplete called while not in restore related state. Doing nothing. Error: {0}; state: {1}",
						status, marquee.State);
					break;
			}
		}

		/// <summary>
		/// On success, queues the given finish step on the desktop service instead of running it in
		/// this callback. Any other code goes to HandleDownloadError.
		/// </summary>
		private void OnDownloadComplete(ServerError status, Action successAction)
		{
			if (status.ErrorCode == ServerError.Code.Success)
			{
				desktopService.EnqueueAction(successAction);
			}
			else
			{
				T.Self.HandleDownloadError(status);
			}
		}

		public void LogState(string action, ServerError error)
		{
			logger.InfoFormat(
				"{0} - {1} (Connected: {2} State: {3} LocalCvd: {4} ServerCvd: {5}",
				action, error, T.Self.GetAgent().Connected, marquee.State, container.LocalCvd, container.ServerCvd);
		}
	}

	/// <summary>
	/// Static factories for IImageIngredients: one builds them from the server CVD through the
	/// gofer, the other from the local machine.
	/// </summary>
	public class CvdIngredients
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof (CvdIngredients));

		/// <summary>
		/// The image identifier is null, and the manifest is the server's machine manifest for
		/// ServerCvd.MachineVersion. The hard link map, macro expander, inventory, DLL product map
		/// and certificate map are all built from gofer data.
		/// </summary>
		public static IImageIngredients CreateRestoreIngredients()
		{
			IContainer container = T.Self.GetContainer();
			IGofer gofer = container.Gofer;
			HardLinkStore hardLinkStore = gofer.GetHardLinkStore();
			DllProductId[] dllProductIds = gofer.GetDllProductIds();
			const ImageIdentifier imageIdentifier = null;
			CertificateBundle certificateBundle = GetCertificateBundle(gofer);
			IStreamingManifest streamingManifest = gofer.GetMachineManifest(container.ServerCvd.MachineVersion);
			return new ImageIngredients(imageIdentifier, streamingManifest,
			                            T.Self.CreateMacroExpanderLogic(gofer.GetMacroDictionary()),
			                            T.Self.HardLinkStoreToMap(hardLinkStore, streamingManifest), gofer.GetMachineInventory(),
			                            BuildDllToProductIdsMap(dllProductIds),
			                            T.Self.CreateCertificateBundleMap(certificateBundle));
		}

		/// <summary>
		/// With doNotReEncryptEFSFiles set, returns an empty bundle and imports nothing. Otherwise
		/// the server's certificates are imported to the trusted store before the bundle is
		/// returned.
		/// </summary>
		private static CertificateBundle GetCertificateBundle(IGofer gofer)
		{
			if (DoNotReEncrypt())
			{
				return T.Self.CreateEmptyCertificateBundle();
			}
			CertificateBundle certificateBundle = gofer.GetCertificateBundle();
			T.Self.ImportCertificatesToTrusted(certificateBundle.Certificates);
			return certificateBundle;
		}

		private static bool DoNotReEncrypt()
		{
			return T.Self.GetConfiguration().GetConfigBool("doNotReEncryptEFSFiles");
		}

		/// <summary>
		/// Local ingredients have no image identifier, no hard link map and no certificate map
		/// argument. The macro expander, DLL product ids and inventory are collected from this
		/// machine.
		/// </summary>
		public static IImageIngredients CreateLocalIngredients()
		{
			IStreamingManifest streamingManifest = T.Self.GetLocalManifestMolder().LocalManifest;
			IMacroExpander macroExpander = T.Self.CreateMacroExpander();
			DllProductId[] localDllProductIds = T.Self.CollectDllProductIdsMap();
			HardLinkVolumeMap map = null;
			return new ImageIngredients(null, streamingManifest, macroExpander, map,
			                            T.Self.CollectMachineInventory(),
			                            BuildDllToProductIdsMap(localDllProductIds));
		}

		/// <summary>
		/// Null input gives null. Paths and product ids compare case-insensitively, so the entries
		/// (C:\A.dll, P1), (c:\a.dll, p1) and (C:\A.dll, P2) give one key holding two ids.
		/// </summary>
		private static Dictionary<string, HashSet<string>> BuildDllToProductIdsMap(DllProductId[] dllProductIds)
		{
			if (dllProductIds == null)
			{
				return null;
			}
			var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
			foreach (DllProductId entry in dllProductIds)
			{
				AddProductId(result, entry.DllPath, entry.ProductId);
			}
			return result;
		}

		/// <summary>
		/// Creates the case-insensitive set on the first product id seen for a path; the set drops
		/// duplicate ids for that path.
		/// </summary>
		private static void AddProductId(Dictionary<string, HashSet<string>> result, string path, string productId)
		{
			if (!result.ContainsKey(path))
			{
				result[path] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			}
			result[path].Add(productId);
		}
	}
}
