/*
 * Shows a properties dialog for one base image. The constructor binds the image to the window's
 * properties control and sets up a license key presenter whose mode depends on the user's
 * permission to view base images. Show passes three steps to ASyncInvoke: fetch inventory and
 * license keys, fill the control, or handle an error.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;

namespace Ralsalia.Management.ClientLogic.Presentation
{
	/// <summary>
    /// BIPropertiesPresenter class, responsible for fetching bi properties and filling them to the window.
	/// </summary>
	public class BIPropertiesPresenter : AbstractPresenter, IBIPropertiesPresenter
	{
		private readonly IManagementApi api;
		private readonly IBIPropsWindow window;
		private readonly Ralsalia.Management.Common.BaseImageInfo biInfo;
		private readonly ILicenseKeyPresenter licenseKeyPresenter;
        public BIPropertiesPresenter(string serverIP, IManagementSnapin snapin, IManagementApi api, IBIPropsWindow window, Ralsalia.Management.Common.BaseImageInfo biInfo)
            : base(serverIP, snapin)
		{
			this.api = api;
			this.window = window;
			this.biInfo = biInfo;
			window.BIPropertiesControl.BaseImage = biInfo;
            var actionPermission = UserActionPermissions.ActionPermission(serverIP, UserActions.ViewBaseImages);
            licenseKeyPresenter = ClientEnvironment.CreateLicenseKeyPresenter(serverIP, api,snapin, window.BIPropertiesControl.LicenseKeyControl, biInfo);
            // The two flags passed are always opposite values of the same permission.
            licenseKeyPresenter.SetMode(!actionPermission, actionPermission);
		}
		#region IBIPropertiesPresenter Members


		/// <summary>
        /// Fetches bi properties and invokes the window to show them.
		/// </summary>
		public void Show()
		{
			// These locals are shared with the lambdas, so the fetch step stores results here for
			// the success step to read.
			MachineInventory inventory = null;
			IList<Ralsalia.Common.SerializedObjects.LicenseKey> licenseKeys = null;

			ASyncInvoke(() =>
						{
							inventory = api.GetBIMachineInventory(biInfo.BiIdentifier);
							licenseKeys = api.GetBILicenseKeys(biInfo.BiIdentifier);
						}, () =>
							   {
								   window.BIPropertiesControl.Inventory = inventory;
								   licenseKeyPresenter.SetLicenseKeys(licenseKeys);
								   Snapin.ShowDialog(window);
							   }, (e) =>
							   {
								   // On failure no license keys are set, but the dialog still
								   // opens.
								   window.BIPropertiesControl.InventoryNotAvailable = true;
								   Snapin.ShowDialog(window);
							   });
		}

		#endregion
	}
}
