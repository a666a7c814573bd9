using System;
using System.Collections.Generic;
using System.ComponentModel;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
	#region RestoreWizardPresenter
	/// <summary>
	/// this presenter represnet the restore wizard logic
	/// </summary>
	public class RestoreWizardPresenter : RestoreWizardPresenterBase, IRestoreWizardPresenter
	{
		private readonly RestoreWizardMode restoreMode;
		/// <summary>
		/// Initializes a new instance of the <see cref="RestoreWizardPresenter"/> class.
		/// </summary>
		/// <param name="serverIP">Server IP</param>
		/// <param name="wizard">The wizard.</param>
		/// <param name="api">The management api.</param>
		public RestoreWizardPresenter(string serverIP, IManagementSnapin snapin, IRestoreWizard wizard, IManagementApi api, RestoreWizardMode restoreMode)
			: base(serverIP, snapin, wizard, api, false, ManagementStrings.Restore(), RebaseWizardMode.DR)
		{
			this.restoreMode = restoreMode;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RestoreWizardPresenter"/> class.
		/// </summary>
		/// <param name="wizard">The wizard.</param>
		/// <param name="api">The management api.</param>
		/// <param name="container">The container.</param>
		public RestoreWizardPresenter(string serverIP, IManagementSnapin snapin, IRestoreWizard wizard, IManagementApi api, ContainerInfo container)
			: base(serverIP, snapin, wizard, container, api, ManagementStrings.Restore(), RebaseWizardMode.DR)
		{
			// Built from a given container, so this wizard always runs in snapshot mode.
			this.restoreMode = RestoreWizardMode.ReplaceDisk;
		}

		protected override void DoOnClose(object sender, CancelEventArgs e)
		{
			//no implementation required..

		}

		protected override void CommitWizard()
		{
			var selectedContainer = GetSelectedContainer();
			// System-only restore is requested only when the option is both enabled and checked,
			// so a checked box left over from a previous validation is ignored once the option is
			// disabled.
			bool systemOnlyFlag = wizard.RestoreValidationControl.SystemOnlyEnabled && wizard.RestoreValidationControl.SystemOnlyRestore;
			ASyncInvoke(
				() =>
				{
					api.ConfirmRestore(selectedContainer, systemOnlyFlag, allowDecrypted);
				},
				() =>
				{
					// The wizard closes and the after-wizard step runs on both success and
					// failure, so the error is reported only after the wizard is gone.
					wizard.Close();
					OnAfterWizard();
				},
				(e) =>
				{
					wizard.Close();
					OnAfterWizard();
					HandleKnownException(e);
				});
		}

		protected override void DoPreviewPage(IWizardPage page)
		{
			if (page.Is<IAssignmentValidationPage>())
				InitAssignmentValidationPage();
			else if (page.Is<ISummaryPage>())
				InitSummaryPage();
		}

		private void InitSummaryPage()
		{
			var deviceName = GetSelectedContainer().MachineName;
			// The summary is rebuilt from empty each time the page is shown, so text never piles
			// up on revisits.
			wizard.Summary = Environment.NewLine;
			wizard.Summary += ManagementStrings.RestoreDevice(deviceName);
			wizard.Summary += Environment.NewLine;
		}

		protected override void InitAssignmentValidationPage()
		{
			var page = wizard.GetPage<IAssignmentValidationPage>();
			var selectedContainer = GetSelectedContainer();
			wizard.ValidatePage(WizardStatus.OK, page, GetValidationDesc());
			// Clearing first keeps results from an earlier run, such as after Refresh, from mixing
			// with the new ones.
			wizard.RestoreValidationControl.Clear();
			if (restoreMode == RestoreWizardMode.ReplaceDiskOrMachine)
			{
				// Disabled up front so the option cannot be chosen while validation is still
				// running in ReplaceDiskOrMachine mode.
				wizard.RestoreValidationControl.SystemOnlyEnabled = false;
			}
			ManagementCvdInfo selectedPvd = null;
			AssignmentAndDriveCompatibilityValidationResult restore = null;
			ASyncInvoke(() =>
			{
				// Only one PvdId is requested, so the first result is taken as that device's info.
				selectedPvd = api.GetCVDs(new List<PvdId> { selectedContainer.PvdId })[0];
				restore = api.ValidateRestore(selectedContainer.ContainerId);
			}, () =>
			{
				// System-only restore is offered only outside ReplaceDiskOrMachine mode, and only when
				// the device's operating system version matches the backed-up image's version.
				wizard.RestoreValidationControl.SystemOnlyEnabled = ((restoreMode != RestoreWizardMode.ReplaceDiskOrMachine) && (selectedPvd.OsVersion == selectedContainer.OsVersion));
				SetAssignmentValidationPageValues(restore, page);
			});
		}

		protected override void OnRefreshClicked()
		{
			InitAssignmentValidationPage();
		}

		protected override string GetPendingDesc()
		{
			return ManagementStrings.PleaseSelectADeviceDRExistingDevice();
		}

		protected override string GetValidationDesc()
		{
			return ManagementStrings.ValidationPageDescRestore();
		}
	}
	#endregion
}
