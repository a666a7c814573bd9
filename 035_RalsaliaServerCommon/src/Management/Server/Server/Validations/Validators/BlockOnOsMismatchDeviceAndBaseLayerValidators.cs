/*
 * Checks whether the device's OS and the desired base layer's OS form an allowed pair for a given
 * OS flow, using ManagementEnvironment.OsFlowUtils. An abstract base holds the check and the
 * prerequisites, while the migration and device-provisioning subclasses supply the flow and
 * problem code and add an exception controlled by the "suppressXpEmbeddedValidation" config flag.
 * Each subclass stores the current and desired OS in fields before delegating, so that exception
 * is evaluated for the current call.
 */
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	public abstract class BlockOnOsMismatchDeviceAndBaseLayerValidator : BlockingValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayersFetched) || FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.DeviceFetched) ||
			       BaseLayerNotAssigned(validationData);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			// Both OS values are narrowed through short before becoming OSVersion for the lookup.
			var deviceOs = (OSVersion) (short) validationData.Device.OSVersion;
			var layerOs = (OSVersion) (short) validationData.AssignmentData.DesiredBaseImage.OsVersion;

			// The title arguments put the layer OS first and the device OS second, each formatted
			// by OsDisplayEnum from the raw values.
			if (!ManagementEnvironment.OsFlowUtils.IsAllowed(Flow(), deviceOs, layerOs))
			{
				return new List<ValidationProblem>
				       {
				       	new ValidationProblem
				       		{
				       			Blocking = IsBlocking, Code = ProblemCode(), TitleKey = "OSMismatchLayerAndDevice",
				       			TitleArguments = new[] {OsDisplayEnum.ToString(validationData.AssignmentData.DesiredBaseImage.OsVersion), OsDisplayEnum.ToString(validationData.Device.OSVersion)}
				       		}
				       };
			}

			return NoProblems;
		}

		protected abstract ValidationProblemCode ProblemCode();

		protected abstract OsFlow Flow();
	}

	[Validation(ValidatorType.BlockMigrationOnUnsupportedDeviceOsAction)]
	[ValidationDescription(ValidationProblemCode.BlockOnOsMismatchLayerAndContainerWithIndexTitle)]
	public class BlockOnOsMismatchDeviceAndBaseLayerMigrationValidator : BlockOnOsMismatchDeviceAndBaseLayerValidator
	{
		/// <summary>
		/// Set on every InnerValidate call and read by IsBlocking, so they describe only the most
		/// recent validation.
		/// </summary>
		private OSVersion desiredOs;
		private OSVersion currentOs;

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			desiredOs = (OSVersion) (short) validationData.AssignmentData.DesiredBaseImage.OsVersion;
			currentOs = (OSVersion) (short) validationData.Device.OSVersion;

			// The fields must be assigned before this call, because the base builds the problem
			// with Blocking = IsBlocking, which reads them.
			return base.InnerValidate(validationData);
		}

		protected override ValidationProblemCode ProblemCode()
		{
			return ValidationProblemCode.BlockOnOsMismatchLayerAndContainerWithIndexTitle;
		}

		protected override OsFlow Flow()
		{
			return OsFlow.Migration;
		}

		public override bool IsBlocking
		{
			get
			{
				// When both the current and desired OS are XpEmbedded and the config flag is true,
				// the mismatch is still reported but as non-blocking; otherwise the inherited
				// blocking value applies.
				if (OSVersion.XpEmbedded == this.currentOs && OSVersion.XpEmbedded == this.desiredOs && ConfigEnvironment.GetConfigBool("suppressXpEmbeddedValidation", false))
					return false;
				return base.IsBlocking;
			}
		}
	}

	[Validation(ValidatorType.BlockProvisioningUnsupportedLayerOs)]
	[ValidationDescription(ValidationProblemCode.BlockProvisioningUnsupportedLayerOsTitle)]
	public class BlockOnOsMismatchDeviceAndDeviceProvisioningValidator : BlockOnOsMismatchDeviceAndBaseLayerValidator
	{
		private OSVersion desiredOs;
		private OSVersion currentOs;

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			desiredOs = (OSVersion) (short) validationData.AssignmentData.DesiredBaseImage.OsVersion;
			currentOs = (OSVersion) (short) validationData.Device.OSVersion;

			// Here the exception goes further than in migration: a device at XP receiving an
			// XpEmbedded base layer with the flag set yields no problem at all, and the OS pair is
			// never checked.
			if (OSVersion.XP == this.currentOs && OSVersion.XpEmbedded == this.desiredOs && ConfigEnvironment.GetConfigBool("suppressXpEmbeddedValidation", false))
				return NoProblems;

			return base.InnerValidate(validationData);
		}

		protected override ValidationProblemCode ProblemCode()
		{
			return ValidationProblemCode.BlockProvisioningUnsupportedLayerOsTitle;
		}

		protected override OsFlow Flow()
		{
			return OsFlow.DeviceProvisioning;
		}
	}
}
