/*
 * Reports missing-driver problems produced by MissingDriversEngine for an assignment with a
 * desired base layer. It asks for layer driver bundles, profiles per PnP and the device's machine
 * inventory on top of the base data. Unless skipped, it builds a set from the desired layers'
 * driver bundles and matches it against the validation data for the desired base OS.
 */
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[ValidationDescription(ValidationProblemCode.WarnOnMissingSupportForTargetDeviceIndex, false)]
	[ValidationDescription(ValidationProblemCode.WarnOnMissingSupportForTargetDeviceProvisioning, false)]
	[ValidationDescription(ValidationProblemCode.WarnOnMissingSupportForTargetDeviceMigration, false)]
	[Validation(ValidatorType.WarnOnMissingDeviceDriver)]
	public class WarnOnMissingDriversValidator : WarningValidator
	{
		public override NeededDataFlags DataNeeded
		{
			// Extends whatever the base class needs; the prerequisites below check the matching
			// fetch flags for driver bundles and inventory.
			get { return base.DataNeeded | NeededDataFlags.NeedLayersDriverBundle | NeededDataFlags.NeedProfilesPerPnp | NeededDataFlags.NeedDeviceMachineInventory; }
		}

		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayersFetched) || BaseLayerNotAssigned(validationData) ||
			       FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayerDriverBundleFetched) ||
			       FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.DeviceMachineInventoryFetched);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			// Desired base images with OsVersion 3 or 8, and base layers without a driver bundle,
			// get a fresh empty list instead of a check.
			if (XpDesiredLayer(validationData))
			{
				return new List<ValidationProblem>();
			}

			if (MissingDriversUtils.NoBaseLayerDriverBundle(validationData))
			{
				return new List<ValidationProblem>();
			}

			var engine = new MissingDriversEngine();
			HashSet<string> map = engine.GetDesiredLayerDriverBundleMap(validationData);

			var desiredosVersion = (OSVersion) (short) validationData.AssignmentData.DesiredBaseImage.OsVersion;
			// The desired base OS is narrowed through short to OSVersion before matching.
			return engine.Match(validationData, map, desiredosVersion);
		}

		private bool XpDesiredLayer(ValidationDataInfo validationData)
		{
			return validationData.AssignmentData != null && validationData.AssignmentData.DesiredBaseImage != null && (validationData.AssignmentData.DesiredBaseImage.OsVersion == 3 ||
			                                                                                                           validationData.AssignmentData.DesiredBaseImage.OsVersion == 8);
		}
	}
}
