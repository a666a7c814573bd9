/*
 * Blocks device provisioning when the device's OS is not an allowed device OS for the
 * DeviceProvisioning flow, as decided by ManagementEnvironment.OsFlowUtils. Only device data needs
 * to be fetched, and the single problem carries the device OS display string as its title
 * argument.
 */
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[ValidationDescription(ValidationProblemCode.BlockOnTargetDoesNotSupportProvisioningTitle)]
	[Validation(ValidatorType.BlockOnTargetDoesNotSupportProvisioning)]
	public class BlockOnTargetDoesNotSupportProvisioningValidator : BlockingValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.DeviceFetched);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			IOsFlowUtils ensure = ManagementEnvironment.OsFlowUtils;
			// The OS value is narrowed through short and widened to int before conversion to
			// OSVersion.
			if (!ensure.IsAllowedDeviceOs(OsFlow.DeviceProvisioning, (OSVersion) (int) (short) validationData.Device.OSVersion))
			{
				return new List<ValidationProblem>
				       {
				       	new ValidationProblem
				       		{
				       			Blocking = IsBlocking, Code = ValidationProblemCode.BlockOnTargetDoesNotSupportProvisioningTitle, TitleKey = "OperationOnOsNotSupportedDevice",
				       			TitleArguments = new[] {OsDisplayEnum.ToString(validationData.Device.OSVersion)}
				       		}
				       };
			}

			return NoProblems;
		}
	}
}
