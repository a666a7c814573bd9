/*
 * Runs the notification-area icon for the desktop service, along with the windows, menu and
 * balloons reached from it. Callers push each new DesktopServiceStatus through SetStatus. That
 * call refreshes the status form's labels, progress bar and taskbar progress, then the tray icon
 * image, then which menu items are enabled or visible, then the recording balloon. Menu and
 * balloon handlers open the status, streaming or credentials windows, start report scripts or disk
 * cleanup, request an upload, or open the web access URL. A few volatile flags, written by the
 * tray balloon events and read by ShouldSkipBalloon, decide whether a new streaming balloon may
 * appear over an earlier one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification.Win7;
using Microsoft.Win32;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Notification
{
	public class NotifyGui : ApplicationContext, INotifyGui
	{
		/// <summary>
		/// Named values for the second argument of the ToolLauncher calls, so each call site says
		/// which of the two launch modes it asks for.
		/// </summary>
		private const bool asAdmin = true;
		private const bool asUser = false;
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(NotifyGui));
		private Icon stateIcon;
		private readonly NotifyIcon systrayIcon;
		private readonly ContextMenu systemTrayMenu;
		protected readonly StatusForm statusForm;
		private readonly StreamingStatusForm streamingStatusForm;
		protected readonly CredentialsGui credentialsGui;
		private readonly ProgressBar progressBar;
		private MenuItem snoozeItem;
		private MenuItem createNewCvdItem;
		protected MenuItem activateWebAccessItem;
		private MenuItem loginItem;
		private MenuItem adminToolsItem;
		private MenuItem syncItem;
		private MenuItem showStreaming;
		private MenuItem dashItem;
		private MenuItem showStatusItem;
		private MenuItem showDataProtectionItem;
		private MenuItem showWebAccessItem;
		private MenuItem shortSnoozeItem;
		private MenuItem mediumSnoozeItem;
		private MenuItem longSnoozeItem;
		private MenuItem logsReportItem;
		private MenuItem mediumReportItem;
		private MenuItem fullReportItem;
		private BalloonClickResult balloonClickResult;
		private string webAccessUrl;
		private StreamingBalloon streamingBalloon;
		private RecordingBalloon recordingBalloon;
		private bool webAccessItemSuitableStatus;
		/// <summary>
		/// Set when the tray balloon's shown event fires and cleared on its closed or clicked
		/// events; ShouldSkipBalloon reads it.
		/// </summary>
		private volatile bool balloonVisible;
		/// <summary>
		/// True from ShowBalloon until the shown event arrives, so a second throttled balloon is
		/// not queued behind one that has not appeared yet.
		/// </summary>
		private volatile bool balloonPending;
		/// <summary>
		/// Environment.TickCount at the moment the current balloon was shown; compared against
		/// balloonTimeout to age it out.
		/// </summary>
		private volatile int balloonShownTick;
		private volatile int balloonTimeout;
		/// <summary>
		/// Name of the icon last loaded by SetIcon, so a repeated name skips reloading the icon
		/// resource.
		/// </summary>
		private string lastIconName = "";

		public NotifyGui()
		{
		    logger.TraceFormat("NotifyGui");
            RealConfiguration.CreateConfiguration();

			// Both submenu parents must exist before SetupSystrayIcon, because
			// InitializeSystrayMenu adds their child items and attaches them to the tray menu.
			snoozeItem = new MenuItem { Text = NotifyResources.Snooze };
			adminToolsItem = new MenuItem { Text = NotifyResources.Tools };
			systemTrayMenu = new ContextMenu();
			systrayIcon = new NotifyIcon();
			SetupSystrayIcon();
			
			statusForm = new StatusForm();
			streamingStatusForm = new StreamingStatusForm();
			credentialsGui = new CredentialsGui();

			// The bar belongs to the status form; every progress method below changes it directly
			// through this reference.
			progressBar = statusForm.GetProgressBar();
			SetupBalloons();
			
			// Applies the hide-icon setting once at start-up.
			ResetVisible();
			SetSnoozeDurationButtonText();
		}

		private void SetSnoozeDurationButtonText()
		{
			// Uses the same medium duration string as the tray snooze submenu, so the button and
			// the menu item name the same interval.
			statusForm.mediumSnoozeButton.Text = string.Format(NotifyResources.SnoozeButtonFormat, SnoozeStrings.GetMediumSnoozeString());
		}

		private void SetupBalloons()
		{
			streamingBalloon = new StreamingBalloon();
			streamingBalloon.Click += StreamingBalloonOnClick;
			recordingBalloon = new RecordingBalloon();
		}

		private void SetupSystrayIcon()
		{
			InitializeSystrayMenu();
			// The tray starts with this image until the first SetStatus picks an icon through
			// SetIcon.
			systrayIcon.Icon = NotificationResources.GetIcon("ConnectedIcon");
			systrayIcon.Text = Brand.GetBrandedProductName();
			systrayIcon.MouseDoubleClick += OnMouseDoubleClick;
			systrayIcon.BalloonTipClicked += OnBalloonTipClicked;
			systrayIcon.BalloonTipClosed += OnBalloonTipClosed;
			systrayIcon.BalloonTipShown += OnBalloonTipShown;
			systrayIcon.ContextMenu = systemTrayMenu;
		}

		/// <summary>
		/// Items are added in display order: status, data protection, streaming, dash, tools (admin
		/// only), snooze, sync, then the three credentials entries and web access. Dash reuses the
		/// status handler, and login, new CVD and activate web access all open the credentials
		/// dialog. Most entries start hidden or disabled. Later calls show them: UpdateMenu,
		/// EnableButtonsIfNeeded, AskForCredentials and OnPopupMenu.
		/// </summary>
		private void InitializeSystrayMenu()
		{
			systemTrayMenu.Popup += OnPopupMenu;
			showStatusItem = AddSimpleItem(systemTrayMenu.MenuItems, NotifyResources.ShowStatus, OnShowStatus, false);
			showDataProtectionItem = AddSimpleItem(systemTrayMenu.MenuItems, NotifyResources.DataProtection, OnDataProtection, false);
			showStreaming = AddSimpleItem(systemTrayMenu.MenuItems, NotifyResources.ShowStreamingStatus, OnShowStreamingStatus, false);
			dashItem = AddSimpleItem(systemTrayMenu.MenuItems, NotifyResources.Dash, OnShowStatus, false);
			// When this is false the three report items are never created, so their fields stay
			// null.
			if (AdminPotential.CanBeAdmin())
			{
				AddToolsMenu(systemTrayMenu);
			}
			AddSnoozeMenu(systemTrayMenu);
			syncItem = AddSimpleItem(systemTrayMenu.MenuItems, NotifyResources.SyncNow, OnSyncNow, false);
			loginItem = AddSimpleItem(systemTrayMenu.MenuItems, NotifyResources.LoginMenu, CredentialsGuiShowOnTop, false);
			createNewCvdItem = AddSimpleItem(systemTrayMenu.MenuItems, NotifyResources.CreateNewCvd, CredentialsGuiShowOnTop, false);
			activateWebAccessItem = AddSimpleItem(systemTrayMenu.MenuItems, NotifyResources.ActivateWebAccess, CredentialsGuiShowOnTop, false);
			showWebAccessItem = AddSimpleItem(systemTrayMenu.MenuItems, NotifyResources.ShowWebAccess, OnShowWebAccess, false);
			showDataProtectionItem.Visible = false;
			syncItem.Enabled = false;
			showStreaming.Visible = false;
			showStreaming.Enabled = true;
			createNewCvdItem.Enabled = true;
			createNewCvdItem.Visible = false;
			activateWebAccessItem.Enabled = true;
			activateWebAccessItem.Visible = false;
			loginItem.Enabled = true;
			loginItem.Visible = false;
		}

		private void OnDataProtection(object sender, EventArgs e)
		{
			statusForm.SwitchToDataProtection();
			ShowStatusForm();
		}

		private void OnPopupMenu(object sender, EventArgs e)
		{
			logger.TraceFormat("OnPopupMenu");
			// The registry value is reread on every popup, so a changed URL shows up the next time
			// the menu opens.
			ReadWebAccessUrl();
			// The web access entry appears only when all three hold: the URL is non-empty, the
			// last status was not PvdNotAssigned, and the configuration enables the option.
			// webAccessItemSuitableStatus stays false until the first SetStatus, so the entry is
			// hidden before then.
			if (string.IsNullOrEmpty(webAccessUrl) || !webAccessItemSuitableStatus ||
			    !T.Self.GetConfiguration().GetConfigBool("webAccessOptionEnabled"))
			{
				showWebAccessItem.Enabled = false;
				showWebAccessItem.Visible = false;
				return;
			}
			showWebAccessItem.Enabled = true;
			showWebAccessItem.Visible = true;
		}

		private void AddSnoozeMenu(Menu menu)
		{
			// Add time slots to the snooze sub-menu.
			shortSnoozeItem = AddSimpleItem(snoozeItem.MenuItems, SnoozeStrings.GetShortSnoozeString(), SnoozeHandler.OnShortSnooze, false);
			mediumSnoozeItem =
				AddSimpleItem(snoozeItem.MenuItems, SnoozeStrings.GetMediumSnoozeString(), SnoozeHandler.OnMediumSnooze, false);
			longSnoozeItem = AddSimpleItem(snoozeItem.MenuItems, SnoozeStrings.GetLongSnoozeString(), SnoozeHandler.OnLongSnooze, false);

			// Add the sub-menu itself to the tray menu.
			menu.MenuItems.Add(snoozeItem);
		}

		private void AddToolsMenu(Menu menu)
		{
			logsReportItem =
				AddSimpleItem(adminToolsItem.MenuItems, NotifyResources.GenerateLogsReport, OnSaveLogsReport, false);
			mediumReportItem = AddSimpleItem(adminToolsItem.MenuItems, NotifyResources.GenerateMediumReport,
			                                 OnSaveMediumReport, false);
			fullReportItem = AddSimpleItem(adminToolsItem.MenuItems, NotifyResources.GenerateFullReport, OnSaveFullReport, false);

			// Add the sub-menu itself to the tray menu.
			menu.MenuItems.Add(adminToolsItem);
		}

		private void ReadWebAccessUrl()
		{
		    using (IRegistryKey regkey = T.Self.OpenSubKey(Registry.LocalMachine,
		                           @"SOFTWARE\Ralsalia\Mirage Desktop Service", false))
            {
                // The value is cast straight to string; a missing value leaves webAccessUrl null,
                // which OnPopupMenu treats as no URL.
                webAccessUrl = (string)regkey.GetValueAsObject(@"WebAccessUrl");
            }
		}

		private void OnSaveLogsReport(object sender, EventArgs e)
		{
			// Every report needs the user's consent to the privacy warning first.
			if (!AllowedToCollectSysreport())
			{
				return;
			}

			// If the logs-only script cannot be started in the admin mode, the limited script is
			// started in the user mode instead. The medium and full reports have no such fallback.
			try
			{
				ToolLauncher.StartTool("sysreport_logs_only.cmd", asAdmin);
			}
			catch (Exception)
			{
				// something might be wrong with the Mirage driver
				ToolLauncher.SafeStartTool("sysreport_logs_only_limited.cmd", asUser);
			}
		}

		private void OnSaveMediumReport(object sender, EventArgs e)
		{
			if (!AllowedToCollectSysreport()) return;
			ToolLauncher.SafeStartTool("sysreport_medium.cmd", asAdmin);
		}

		private void OnSaveFullReport(object sender, EventArgs e)
		{
			if (!AllowedToCollectSysreport()) return;
			ToolLauncher.SafeStartTool("sysreport_full.cmd", asAdmin);
		}

		private bool AllowedToCollectSysreport()
		{
			DialogResult result = MessageBox.Show(NotifyResources.PrivacyMessage, Brand.GetBrandedProductName(),
				                               MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
			// Only OK counts as consent; Cancel or closing the box returns false.
			return result == DialogResult.OK;
		}

		/// <summary>
		/// Returns the created item so callers can keep it and later toggle its Enabled or Visible
		/// state.
		/// </summary>
		private MenuItem AddSimpleItem(Menu.MenuItemCollection menuItems, string text, EventHandler handler, bool isDefault)
		{
			var menuItem = new MenuItem { DefaultItem = isDefault, Text = text };
			menuItem.Click += handler;
			menuItems.Add(menuItem);
			return menuItem;
		}

		private void OnShowStatus(object sender, EventArgs e)
		{
			statusForm.SwitchToGeneral();
			ShowStatusForm();
		}

		private void OnShowStreamingStatus(object sender, EventArgs e)
		{
			ShowStreamingStatusForm();
		}

		public void SetVisible(bool visible)
		{
			// The HideNotificationTrayIcon setting overrides any request to show the icon, while
			// hiding is always applied. For example, SetVisible(true) with the setting on leaves
			// the icon hidden.
			if (visible && ShouldHideTray())
			{
				logger.TraceFormat("Skipping showing icon (visible={0})", visible);
				systrayIcon.Visible = false;
			}
			else
			{
				systrayIcon.Visible = visible;
			}
		}

		private bool ShouldHideTray()
		{
			return ReadonlyVolatileConfiguration.GetBoolValue("HideNotificationTrayIcon", false);
		}

		private void ResetVisible()
		{
			// Turns the icon off and then back on, so it ends up shown unless the hide setting is
			// on.
			SetVisible(false);
			SetVisible(true);
		}

		public void ShowServiceIsDownMessage()
		{
			logger.TraceFormat("Showing service is down message box");
			GuiUtils.ShowTopMostMessageBox(Brand.Rebrand(NotifyResources.ServiceIsDownMessage), Brand.GetBrandedProductName(),
												   MessageBoxButtons.OK, MessageBoxIcon.Stop);
			logger.TraceFormat("Message box call returned.");
		}

		private void SetIcon(string iconName)
		{
			logger.VerboseFormat("Setting icon {0}", iconName);
			// Runs before the early return, so every status update reapplies visibility even when
			// the icon is unchanged.
			SetVisible(true);

			if (lastIconName == iconName)
				return;
			lastIconName = iconName;

			stateIcon = NotificationResources.GetIcon(iconName);
			systrayIcon.Icon = stateIcon;
			// The same Icon object is shared by the tray and the status form's title bar.
			statusForm.Icon = stateIcon;
		}

		private string CommaSeparatedString(UInt64 bytes)
		{
			// The n0 format gives group separators and no decimals in the current culture; for
			// example, 1234567 becomes 1,234,567 under en-US.
			return string.Format("{0:n0}", bytes);
		}
		
		private string DataLabelContent(DesktopTransferProgress progress)
		{
			// Both values are rounded up to whole KB, and current is clamped to total so the label
			// never shows more done than planned. For example, 5000 of 4096 bytes gives 5 and 4
			// KB, and the label then shows 4 of 4.
			UInt64 current = BytesToKiloBytes(progress.currentBytes);
			UInt64 total = BytesToKiloBytes(progress.totalBytes);
			if (total < current)
			{
				current = total;
			}

			return string.Format(NotifyResources.DataProgressFormat, CommaSeparatedString(current), CommaSeparatedString(total));
		}
		
		private UInt64 BytesToKiloBytes(UInt64 bytes)
		{
			// Rounds up, so 1 byte gives 1 KB, 1025 bytes give 2 KB and 0 gives 0.
			return (UInt64)(Math.Ceiling(bytes / 1024.0));
		}

		private string FileLabelContent(DesktopTransferProgress progress)
		{
			// With no file total the files row is blanked instead of showing 0 of 0.
			if (progress.totalFiles == 0)
				return "";

			UInt64 current = progress.currentFiles;
			UInt64 total = progress.totalFiles;
			if (total < current)
			{
				current = total;
			}

			return string.Format(NotifyResources.FileProgressFormat, CommaSeparatedString(current), CommaSeparatedString(total));
		}

		private void SetItem(ListViewItem item, string text)
		{
			// The second column must already exist on the item. The text is written only when it
			// differs, so unchanged status updates do not touch the list view.
			if (item.SubItems[1].Text.Equals(text))
				return;
			
			item.SubItems[1].Text = text;
		}
		
		private void SetProgress(DesktopServiceStatus status)
		{
			logger.VerboseFormat("Updating progress {0} / {1} files {2} / {3} bytes", status.progress.currentFiles, status.progress.totalFiles, status.progress.currentBytes, status.progress.totalBytes);
			UpdateProgressItems(status);
			UpdateProgressBar(status);
		}

		private void ClearProgressAndSetMarquee()
		{
			if (!progressBar.Visible)
			{
				progressBar.Visible = true;
			}

		    // Repeated ignition updates return here, so the bar and the progress rows are reset
		    // only on the switch into marquee mode.
		    if (progressBar.Style == ProgressBarStyle.Marquee && progressBar.MarqueeAnimationSpeed == 100)
			{
				return;
			}

		    progressBar.Value = 0;
		    progressBar.MarqueeAnimationSpeed = 100;
		    progressBar.Style = ProgressBarStyle.Marquee;
			
			statusForm.ClearProgressItems();
		}

		private void UpdateProgressItems(DesktopServiceStatus status)
		{
			// Progress rows are cleared once provisioning is done or when the state carries the
			// minimum-material flag, tested as a bit in the state value.
			if (status.supplementState == DesktopSupplementState.PROVISIONING_DONE || (status.state & DesktopState.DSSTATE_MINIMUM_MATERIAL_FLAG) != 0)
			{
				statusForm.ClearProgressItems();
				return;
			}

			statusForm.SetDataProgressLabels();
			SetItem(statusForm.dataItem, DataLabelContent(status.progress));
			SetItem(statusForm.filesItem, FileLabelContent(status.progress));
		}

		private void UpdateProgressBar(DesktopServiceStatus status)
		{
			if (!progressBar.Visible)
			{
				progressBar.Visible = true;
			}

			// Maximum is set before Value because ClearProgress leaves it at 0, and ProgressBar
			// rejects a Value outside 0 to Maximum. progress.progress is therefore taken as a
			// percentage from 0 to 100.
			progressBar.Maximum = 100;
			progressBar.Value = (int) status.progress.progress;
			progressBar.Style = ProgressBarStyle.Blocks;
			UpdateWin7TaskbarProgress(progressBar.Value, progressBar.Maximum);
		}

		protected virtual void UpdateWin7TaskbarProgress(int value, int max)
		{
			// Mirrors the bar on the taskbar button; a subclass can override this to skip the
			// taskbar.
			Win7Taskbar.SetProgressState(TBPFLAG.TBPF_NORMAL);
			Win7Taskbar.SetProgressValue(value, max);
		}

		private void ClearProgress()
		{
			statusForm.ClearProgressItems();

			progressBar.Maximum = 0;
			progressBar.Value = 0;
			progressBar.Style = ProgressBarStyle.Blocks;
			// Hiding the bar here is undone by the next UpdateProgressBar or
			// ClearProgressAndSetMarquee, which both make it visible again.
			progressBar.Visible = false;
			
			ClearTaskbarProgress();
		}

		protected virtual void ClearTaskbarProgress()
		{
			Win7Taskbar.SetProgressState(TBPFLAG.TBPF_NOPROGRESS);
		}

		private string ConnectionStatus(DesktopServiceStatus status)
		{
			return status.connected ? DesktopStateNames.Connected : DesktopStateNames.Disconnected;
		}

		private void UpdateFormProgress(DesktopServiceStatus status)
		{
			// Checks run in this order: an ignition step shows the marquee, a state without
			// progress clears everything, and any other state shows percent progress.
			if(InIgnition(status))
			{
				SetIgnitionProgress(status);
				return;
			}

			if (!DesktopStateString.IsStateWithProgress(status.state))
			{
				ClearProgress();
				return;
			}

			SetProgress(status);
	    }

		private void SetIgnitionProgress(DesktopServiceStatus status)
		{
			logger.VerboseFormat("Updating progress {0} / {1} steps", status.currentIgnitionStepIndex, status.totalIgnitionSteps);
			ClearProgressAndSetMarquee();
			// The ignition step text is written into the files row, since ignition has no file
			// counts.
			SetItem(statusForm.filesItem, DesktopStateString.LocalizedIgnitionString(status));
		}

		private void UpdateFormStatus(DesktopServiceStatus status)
		{
			bool actualBaseImageAvailable = DesktopStateLore.ActualBaseImageAvailable(status);
			// Layer information is shown only when an actual base image is known; the same flag
			// selects the base image text below.
			statusForm.SetLayerInformationVisibility(actualBaseImageAvailable, false);
			
			SetItem(statusForm.serverAddressItem, ServerAddress(status));
			SetItem(statusForm.lastUploadTimeItem, LastUploadTime(status));
			SetLastBackupLabel(status);
			SetItem(statusForm.connectionItem, ConnectionStatus(status));
			SetCurrentAction(FaceSelector.GetCurrentActionString(status));
			
			SetItem(statusForm.actualBaseImageItem, ActualBaseImage(actualBaseImageAvailable, status));

			SetHostName(status);

			EnableButtonsIfNeeded(status);

			// Progress runs last, after the labels and buttons for this status are set.
			UpdateFormProgress(status);
		}

		private void EnableButtonsIfNeeded(DesktopServiceStatus status)
		{
			bool dp_enabled = IsDataProtectionEnabled(); 
			showDataProtectionItem.Visible = dp_enabled;	
			statusForm.SetDataProtectionVisibility(dp_enabled);

			// These buttons copy the enabled state of the menu items. UpdateMenu runs after this
			// within SetStatus, so they follow the menu state left by the previous status.
			statusForm.backupNowButton.Enabled = (syncItem.Enabled && status.connected);
			statusForm.mediumSnoozeButton.Enabled = snoozeItem.Enabled;
			statusForm.viewArchiveFilesButton.Enabled = status.connected;
		}

		protected virtual bool IsDataProtectionEnabled() 
		{
			return T.Self.GetConfiguration().GetConfigBool("dataProtectionEnabled");
		}

		private void SetLastBackupLabel(DesktopServiceStatus status)
		{
			statusForm.backupStatusLabel.Text = GetBackupMessageText(status);
			statusForm.backupStatusLabel.ForeColor = GetBackupMessageColor(status);
		}

		private string GetBackupMessageText(DesktopServiceStatus status)
		{
			// There are four cases. Disconnected gives the connect prompt plus the last-backup
			// text. Connected but not uploading gives the last-backup text alone. Uploading with
			// no valid snapshot time gives only the first-backup message. Uploading otherwise
			// gives the backing-up prefix plus the last-backup text.
			string lastSnapshotTakenText = GetLastSnapshotTakenMessageText(status);

			if (!status.connected)
			{
				return NotifyResources.PleaseConnectForBackupMessage + lastSnapshotTakenText;
			}

			if (!IsUploading(status))
			{
				return lastSnapshotTakenText;
			}

			if (!status.IsValidLastUploadSnapshotTime())
			{
				return NotifyResources.FirstBackupInProgressMessage; 
			}
			else
			{
				return NotifyResources.BackingUp + lastSnapshotTakenText;
			}
		}

		private string GetLastSnapshotTakenMessageText(DesktopServiceStatus status)
		{
			if (!status.IsValidLastUploadSnapshotTime())
			{
				return NotifyResources.NoBackupAvailableYet; 
			}

			DateTime lastSnapshotDateTime = GetLastSnapshotDateTime(status.lastUploadSnapshotTime);
			return string.Format(NotifyResources.LastBackupCompletionFormat, lastSnapshotDateTime.ToShortDateString(), lastSnapshotDateTime.ToShortTimeString());
		}

		private Color GetBackupMessageColor(DesktopServiceStatus status)
		{
			// The colour is black with no valid snapshot time, green when the last backup is
			// younger than maxDaysWithoutBackup days, and otherwise red. For example, with a limit
			// of 7, a backup 3.5 days old is green and one exactly 7 days old is red.
			if (!status.IsValidLastUploadSnapshotTime()) 
				return Color.Black;
			
			DateTime lastSnapshotDateTime = GetLastSnapshotDateTime(status.lastUploadSnapshotTime);

			if (DateTime.Now.Subtract(lastSnapshotDateTime).TotalDays < GetMaxDaysWithoutBackup())
				return Color.Green;

			return Color.Red;
		}

		private static bool IsUploading(DesktopServiceStatus status)
		{
			return status.state == DesktopState.UploadChanges || status.state == DesktopState.UploadChanges_Initializing;
		}

		private static DateTime GetLastSnapshotDateTime(long lastUploadTime)
		{
			// The value is a UTC FILETIME. Clearing the cache makes a changed system time zone
			// apply to the conversion without restarting the process.
			TimeZoneInfo.ClearCachedData();
			return TimeZoneInfo.ConvertTimeFromUtc(DateTime.FromFileTimeUtc(lastUploadTime), TimeZoneInfo.Local);
		}

		private int GetMaxDaysWithoutBackup()
		{
			return T.Self.GetConfiguration().GetConfigInt("maxDaysWithoutBackup");
		}

		private void SetHostName(DesktopServiceStatus status)
		{
			if (string.IsNullOrEmpty(status.hostName)) return;
			SetItem(statusForm.hostNameItem, status.hostName);
		}

		private void SetCurrentAction(string currentAction)
		{
			SetItem(statusForm.currentActionItem, currentAction);
			// The tooltip repeats the action only when it is longer than 36 characters; for
			// example, a 40-character action gets a tooltip, and shorter ones clear it.
			statusForm.SetListViewTooltip(currentAction.Length > 36 ? currentAction : "");
		}

		private static string ServerAddress(DesktopServiceStatus status)
		{
			if (string.IsNullOrEmpty(status.serverAddress))
			{
				return NotifyResources.NotAvailable;
			}

			// External connections get the address wrapped in the edge-server format with the
			// external location label.
			return status.external ? FormatServerAddressWithEdgeServer(status.serverAddress) : status.serverAddress;
		}

		private static string FormatServerAddressWithEdgeServer(string serverAddress)
		{
			return string.Format(NotifyResources.ServerAddressWithEdgeFormat, serverAddress,
				                 NotifyResources.LocationExternal);
		}

		private static string LastUploadTime(DesktopServiceStatus status)
		{
			// Only a raw 0 counts as not available here, unlike the IsValidLastUploadSnapshotTime
			// checks used for the backup label.
			if (status.lastUploadSnapshotTime == 0)
			{
				return NotifyResources.NotAvailable;
			}

			return GetLastSnapshotDateTime(status.lastUploadSnapshotTime).ToString();
		}

		private string ActualBaseImage(bool availble, DesktopServiceStatus status)
		{
			if (!availble)
			{
				return NotifyResources.NotAvailable;
			}

			return FormatActualBaseImage(status.actualBaseImage);
		}

		private string FormatActualBaseImage(BiInfo biInfo)
		{
			return string.Format("{0} {1}", biInfo.Name, SafeBaseImageVersionString(biInfo));
		}

		private string SafeBaseImageVersionString(BiInfo biInfo)
        {
            // Returns an empty version when the info, its Id or the version is null.
            if (biInfo == null
                || biInfo.Id == null
                || biInfo.Id.Version == null)
                return "";
            return biInfo.Id.Version.ToString();
		}
		
		/// <summary>
		/// Clears the same four items that UpdateMenu sets, and leaves loginItem and the web access
		/// flag as the previous status left them.
		/// </summary>
		private void DisableAllMenuItems()
		{
			syncItem.Enabled = false;
			showStreaming.Visible = false;
			snoozeItem.Enabled = false;
			createNewCvdItem.Visible = false;
		}

		private void UpdateMenu(DesktopServiceStatus status)
		{
			// During layer capture the per-state rules below are skipped.
			if(DesktopStateLore.IsInLayerCapture(status.state))
			{
				DisableAllMenuItems();
				return;
			}

			syncItem.Enabled = DesktopStateLore.IsStateRelevantForSyncNow(status);
			showStreaming.Visible = status.state == DesktopState.Streaming;
			// Snooze is offered except while streaming or finalizing.
			snoozeItem.Enabled = (status.state != DesktopState.Streaming) && !DesktopStateString.IsFinalizing(status.state);
			createNewCvdItem.Visible = (status.state == DesktopState.PvdPending);
			webAccessItemSuitableStatus = status.state != DesktopState.PvdNotAssigned;
			loginItem.Visible = (status.state == DesktopState.PendingUserAuthentication);
		}

		public void SetStatus(DesktopServiceStatus status)
		{
			// The steps run in this order: form, icon, menu, then recording balloon.
			UpdateFormStatus(status);
			SetIcon(FaceSelector.SelectIconForStatus(status));
			UpdateMenu(status);
			recordingBalloon.UpdateRecordingBalloon(status);
		}

		public void SetStreamingStatus(DesktopStreamingStatus status)
		{
			streamingStatusForm.UpdateStatus(status);
		}

		public void ShowBalloon(
			BalloonClickResult clickResult, 
			int timeout, 
			string tipTitle, 
			string tipText, 
			ToolTipIcon icon)
		{
			// The skip check sees the text before rebranding.
			if (ShouldSkipBalloon(clickResult, tipText)) return;

			tipText = Brand.Rebrand(tipText);
			logger.TraceFormat("Showing balloon with text: '{0}'", tipText);

			SetVisible(true);
			// Set before ShowBalloonTip so ShouldSkipBalloon rejects another streaming balloon
			// until the shown event clears it. Only one click result is stored, so a newer balloon
			// replaces the click action of an older one.
			balloonPending = true;
			balloonClickResult = clickResult;
			balloonTimeout = timeout;
			systrayIcon.ShowBalloonTip(timeout, tipTitle, tipText, icon);
		}

		public void ShowStreamingBalloon(string message, string filename, string requestorPath, string requestorName, StreamingAnnounceType type)
		{
			streamingBalloon.ShowMe(message, filename, requestorPath, requestorName, type);
		}

		public void HideStreamingBalloon(string filename)
		{
			streamingBalloon.HideMe(filename);
		}

		private void StreamingBalloonOnClick(object sender, EventArgs eventArgs)
		{
			var sBalloon = (StreamingBalloon)sender;
			//this is a dirty hack that wraps the annoying behaviour of the event being fired twice
			if (sBalloon.AlreadyClicked) return;
			sBalloon.AlreadyClicked = true;
			// Downloading and Blocking open the streaming window on the requested file, Completed
			// opens the file itself, and Discontinue only hides the balloon.
			switch (sBalloon.MessageType)
			{
				case StreamingAnnounceType.Downloading:
				case StreamingAnnounceType.Blocking:
					streamingStatusForm.SetSelected(sBalloon.RequestedFilePath);
					ShowStreamingStatusForm();
					break;
				case StreamingAnnounceType.Completed:
					SafeShellExecute(sBalloon.RequestedFilePath);
					break;
				case StreamingAnnounceType.Discontinue:
				//do nothing
					break;
			}
			sBalloon.Hide();
		}

		private void SafeShellExecute(string filePath)
		{
			try
			{
				// Failures are logged at debug level and swallowed, so a balloon click never
				// throws from here.
				T.Self.ShellExecute(filePath, "");
			}
			catch (Exception e)
			{
				logger.DebugFormat("Failed trying to shell execute (path={0}, exception={1})", filePath, e.Message);
			}
		}

		private bool ShouldSkipBalloon(BalloonClickResult clickResult, string tipText)
		{
			if (!T.Self.GetConfiguration().GetConfigBool("showBalloons"))
			{
				logger.InfoFormat("Balloons are disabled, skipping balloon text {0}", tipText);
				return true;
			}

			// Only ShowStreamingWindow balloons are throttled. Other click results are always shown,
			// even over a visible or pending balloon.
			if (clickResult != BalloonClickResult.ShowStreamingWindow)
			{
				return false;
			}

			if (balloonPending)
			{
				logger.VerboseFormat("Skipping balloon because a previous balloon had not been shown yet, balloon text: '{0}'", tipText);
				return true;
			}

			// The unchecked subtraction stays correct when TickCount wraps. For example, shown at
			// int.MaxValue-100 and checked at int.MinValue+400 gives 501 ms. Because the closed
			// event does not fire on timeout, this age check is what lets balloonVisible go stale
			// without blocking new balloons.
			if (balloonVisible && unchecked(Environment.TickCount - balloonShownTick) < balloonTimeout)
			{
				logger.VerboseFormat("Skipping balloon because another balloon is already visible, balloon text: '{0}'", tipText);
				return true;
			}
	
			return false;
		}

		private void OnMouseDoubleClick(Object sender, MouseEventArgs e)
		{
			// When the boot nag is shown, the double-click does not also open the status form.
			if (BootNagLogic.ShowNagIfNeeded())
			{
				return;
			}

			ShowStatusForm();
		}

		// Fires when ballon is shown only, does not get trigger if there are more than one event firing in a row (managed subsystem), each one would wait for system autohide timeout
		private void OnBalloonTipShown(Object sender, EventArgs e)
		{
			logger.VerboseFormat("OnBalloonTipShown sender={0} event={1}", sender, e);
			// The tick recorded here lets ShouldSkipBalloon treat the balloon as gone once
			// balloonTimeout has elapsed, even without a closed event.
			balloonShownTick = Environment.TickCount;
			balloonVisible = true;
			balloonPending = false;
		}

		// Fires when ballon is closed by the user in time, does not fire with automatic timeout!!!
		private void OnBalloonTipClosed(Object sender, EventArgs e)
		{
			logger.VerboseFormat("OnBalloonTipClosed sender={0} event={1}", sender, e);
			balloonVisible = false;
		}

		// Fires when the mouse is clicked in the ballon window
		private void OnBalloonTipClicked(Object sender, EventArgs e)
		{
			logger.VerboseFormat("OnBalloonTipClicked sender={0} event={1}", sender, e);
			balloonVisible = false;
			// Runs the action stored by the last ShowBalloon; any other BalloonClickResult value
			// does nothing on click.
			switch (balloonClickResult)
			{
				case BalloonClickResult.ShowStreamingWindow:
					ShowStreamingStatusForm();
					break;
				case BalloonClickResult.StartDiskCleanup:
					StartDiskCleanup();
					break;
				case BalloonClickResult.ShowStatusWindow:
					ShowStatusForm();
					break;
			}
		}

		private void StartDiskCleanup()
		{
			// The cleanup program is looked up in the system folder, and nothing starts if it is
			// absent.
			string diskCleanupPath = PathUtils.FullPath(Environment.GetFolderPath (Environment.SpecialFolder.System), "cleanmgr.exe");

			if (!File.Exists(diskCleanupPath))
			{
				logger.WarnFormat("Disk cleanup utility doesn't exist, not running: {0}", diskCleanupPath);
				return;
			}

			var startInfo = new System.Diagnostics.ProcessStartInfo(diskCleanupPath);

			logger.InfoFormat("Starting disk cleanup: {0}", diskCleanupPath);

			ExecuteDiskCleanup(startInfo);
		}

		private static void ExecuteDiskCleanup(System.Diagnostics.ProcessStartInfo startInfo)
		{
			// Disposing releases only the Process object; the started cleanup program keeps
			// running on its own.
			using (System.Diagnostics.Process.Start(startInfo))
			{
				logger.VerboseFormat("Disk cleanup executed and resources cleared");
			}
		}

		protected void ShowStatusForm()
		{
			logger.Info("ShowStatusForm");
			statusForm.Visible = true;
			// Shows the form and raises it above other windows, whether it was hidden or only
			// covered.
			GuiUtils.BringToTop(statusForm);
		}


		private void ShowStreamingStatusForm()
		{
			streamingStatusForm.Visible = true;
			GuiUtils.BringToTop(streamingStatusForm);
		}

		private void OnSyncNow(object sender, EventArgs e)
		{
			T.Self.GetTellerLogic().UploadNow();
		}

		private void CredentialsGuiShowOnTop(object sender, EventArgs e)
		{
		    credentialsGui.ShowOnTop();
		}
		
		private void OnShowWebAccess(object sender, EventArgs evntArgs)
		{
		    try
		    {
				// Uses the URL read at the last menu popup.
				T.Self.ShellExecute(webAccessUrl, "");
			}
		    catch (Exception e)
		    {
				logger.WarnFormat("Failed to open Web Access {0} (Error: {1})", webAccessUrl, e.Message);
                logger.Trace(e.ToString());
				MessageBox.Show(string.Format(NotifyResources.CantOpenWebAccessUrlMessage, webAccessUrl),
                    Brand.GetBrandedProductName(), MessageBoxButtons.OK, MessageBoxIcon.Stop);
		    }
		}

		public virtual void AskForCredentials(string userMessage, AuthenticateType authType)
        {
			// The activate web access entry is shown only for WebAccess authentication, and
			// OnActivateSuccess hides it again.
			logger.DebugFormat("AskForCredentials userMessage {0} type {1} CredentialGui is{2} visible", userMessage, authType, (credentialsGui.Visible ? "" : " not"));
            activateWebAccessItem.Visible = ShouldActivateWebAccess(authType);
            credentialsGui.Show(userMessage, authType);
        }

		protected bool ShouldActivateWebAccess(AuthenticateType authType)
		{
			return authType == AuthenticateType.WebAccess;
		}

		public void OnSelfKittingProvisionInitializing()
		{
			statusForm.SwitchToGeneral();
			ShowStatusForm();
		}

		public void OnActivateSuccess()
		{
			logger.DebugFormat("OnActivateSuccess");
			credentialsGui.OnActivateSuccess();
			activateWebAccessItem.Visible = false;
		}

		public void OnActivateFailure(ServerError error)
		{
			logger.DebugFormat("OnActivateFailure {0}", error);
			credentialsGui.OnActivateFailure(error);
		}

		public void ShowMenu()
		{
			// NotifyIcon has no public method to open its context menu, so the non-public one is
			// invoked by reflection; this depends on that member existing in the Windows Forms
			// build in use.
			MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.NonPublic | BindingFlags.Instance);
			mi.Invoke(systrayIcon, null);
		}

		private static bool InIgnition(DesktopServiceStatus status)
		{
			// A non-empty step resource key is what marks the service as being in ignition.
			return !string.IsNullOrEmpty(status.ignitionStepDescriptionResourceKey);
		}
	}
}
