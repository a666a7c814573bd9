/*
 * Presents a license-key editor control for one base image. It keeps its own copy of the keys it
 * was given and checks keys as the user types and when saving. Only keys whose name, license or
 * description differ from that copy are sent to the management API. Control events drive the flow:
 * text changes trigger validation, Save and Close trigger the save path, and Close detaches those
 * handlers. SetLicenseKeys must run before Save or Close, because change detection reads the
 * stored copy.
 */
namespace Ralsalia.Management.ClientLogic
{
	using System;
	using System.Linq;
	using System.Collections.Generic;

	using global::Management.ClientCommon;
	using global::Management.ClientCommon.Presenters;
	using global::Management.ClientCommon.Controls;
	using Ralsalia.Common;
	using Ralsalia.Common.SerializedObjects;
	using Ralsalia.Management.Common;
	using Ralsalia.Management.ClientLogic.Presentation;

	public class LicenseKeyPresenter : AbstractPresenter, ILicenseKeyPresenter
	{
		#region members

		readonly IManagementApi api;
		readonly ILicenseKeyControl licenseKeyControl;
		IList<LicenseKey> originalKeys;
		readonly BaseImageInfo biInfo;
		/// <summary>
		/// Backing delegate for KeysValidation; it is null while nobody is subscribed.
		/// </summary>
		event Action<bool> KeysValidationEvent;

		#endregion

		#region events

		public event Action<bool> KeysValidation
		{
			add { KeysValidationEvent += value; }
			remove { KeysValidationEvent -= value; }
		}

		#endregion

		#region impl

		public LicenseKeyPresenter(string serverIp,
			IManagementApi api,
			IManagementSnapin managementSnapin,
			ILicenseKeyControl licenseKeyControl,
			BaseImageInfo biInfo)
			: base(serverIp, managementSnapin)
		{
			this.api = api;
			this.licenseKeyControl = licenseKeyControl;
			this.biInfo = biInfo;

			licenseKeyControl.SaveClicked += LicenseKeyControlSaveClicked;
			licenseKeyControl.CloseClicked += LicenseKeyControlCloseClicked;

			licenseKeyControl.KeyTextChanged += KeyTextChanged;
		}

		void KeyTextChanged()
		{
			// With no subscribers, validation is skipped entirely, so the warning is not refreshed
			// either.
			if (KeysValidationEvent == null)
			{
				return;
			}

			IList<LicenseKey> keys = licenseKeyControl.GetAllLicenseKeys();
			// Every key on the control is checked, not only changed ones. The first invalid key
			// reports false and its name is appended to the warning.
			foreach (var key in keys)
			{
				if (!OfficeKeyValidator.IsValid(key))
				{
					KeysValidationEvent(false);
					licenseKeyControl.ShowWarning(true, ManagementStrings.LinceseKeyInvalid() + key.Name);
						
					return;
				}
			}

			licenseKeyControl.ShowWarning(false, null);
			KeysValidationEvent(true);
		}

		void LicenseKeyControlSaveClicked()
		{
			LicenseKeyControlSave();
		}

		public void InitPresenter()
		{
			licenseKeyControl.ShowWarning(false, null);
		}

		/// <summary>
		/// Returns false when a changed key fails validation; the warning stays shown and nothing
		/// is sent. Unchanged keys are not rechecked here.
		/// </summary>
		bool LicenseKeyControlSave()
		{
			IList<LicenseKey> changedKeys = GetChangedKeys();

			foreach (LicenseKey key in changedKeys)
			{
				if (!OfficeKeyValidator.IsValid(key))
				{
					licenseKeyControl.ShowWarning(true, ManagementStrings.LinceseKeyInvalid() + key.Name);
					return false;
				}
			}

			licenseKeyControl.ShowWarning(false, null);
			UpdateKeys(changedKeys);
			return true;
		}

		void LicenseKeyControlCloseClicked()
		{
			IList<LicenseKey> changedKeys = GetChangedKeys();
			if (changedKeys.Count == 0)
			{
				licenseKeyControl.CloseWindow();
				return;
			}
			
			// Answering No closes without saving. Answering Yes closes only if the save passed
			// validation, so an invalid key keeps the window open.
			bool save = ClientEnvironment.ShowYesNoMessageBox(ManagementStrings.LicenseKeyChanges(), ManagementStrings.LicenseKeys());
			bool isSaved = false;
			if (save)
			{
				isSaved = LicenseKeyControlSave();
			}

			if (!save || isSaved)
			{
				licenseKeyControl.CloseWindow();
			}
		}

		void UpdateKeys(IList<LicenseKey> changedKeys)
		{
			if (changedKeys.Count > 0)
			{
				// The API call runs asynchronously. Only after it completes are the stored
				// originals updated, matched by Id, so a later GetChangedKeys stops reporting
				// these keys; until then they still count as changed.
				ASyncInvoke(() => api.SetBILicenseKeys(biInfo.BiIdentifier, changedKeys),
							() =>
							{
								foreach (LicenseKey changedKey in changedKeys)
								{
									LicenseKey key = originalKeys.Where(x => x.Id == changedKey.Id).First();
									key.License = changedKey.License;
									key.Description = changedKey.Description;
								}
							});
			}
		}

		public void SetMode(bool isReadOnly, bool isWithSaveButtonAndTitle)
		{
			licenseKeyControl.SetMode(isReadOnly, isWithSaveButtonAndTitle);
		}

		public void SetLicenseKeys(IList<LicenseKey> data)
		{
			// A null list is ignored, and any previously stored originals stay in place.
			if (data == null)
			{
				return;
			}

			// The originals are new LicenseKey objects, so edits to the instances handed to the
			// control do not alter them. Both lists are in Name order.
			originalKeys = new List<LicenseKey>();
			List<LicenseKey> sortedData = data.OrderBy(x => x.Name).ToList();

			foreach (LicenseKey license in sortedData)
			{
				originalKeys.Add(new LicenseKey
									 {
										 Id = license.Id,
										 BiId = license.BiId,
										 Name = license.Name,
										 Description = license.Description,
										 License = license.License
									 });
			}

			licenseKeyControl.SetLicenseKeys(sortedData);
		}

		IList<LicenseKey> GetChangedKeys()
		{
			// A key counts as changed when no original matches its Name, License and Description;
			// Id is not compared. For example, editing only a description makes that key changed.
			return (from LicenseKey key in licenseKeyControl.GetAllLicenseKeys()
					where !originalKeys.Contains(key, new CompareKeyAndDescription())
					select key).ToList();
		}

		public override void Close()
		{
			base.Close();

			licenseKeyControl.SaveClicked -= LicenseKeyControlSaveClicked;
			licenseKeyControl.CloseClicked -= LicenseKeyControlCloseClicked;
			licenseKeyControl.KeyTextChanged -= KeyTextChanged;
		}

		#endregion

		#region

		internal class CompareKeyAndDescription : IEqualityComparer<LicenseKey>
		{
			/// <summary>
			/// Equality ignores Id and BiId.
			/// </summary>
			public bool Equals(LicenseKey x, LicenseKey y)
			{
				return (x.Name == y.Name && x.License == y.License && x.Description == y.Description);
			}

			public int GetHashCode(LicenseKey obj)
			{
				// Combines the three fields with a multiplier of 397. Null fields contribute 0,
				// and unchecked lets the multiplication wrap on overflow.
				unchecked
				{
					int hashCode = (obj.Name != null ? obj.Name.GetHashCode() : 0);
					hashCode = (hashCode*397) ^ (obj.License != null ? obj.License.GetHashCode() : 0);
					hashCode = (hashCode*397) ^ (obj.Description != null ? obj.Description.GetHashCode() : 0);
					return hashCode;
				}
			}
		}
		#endregion
	}
}
