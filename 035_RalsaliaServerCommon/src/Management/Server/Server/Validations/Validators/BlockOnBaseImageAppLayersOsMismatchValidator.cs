/*
 * Blocks an assignment whose app layers target a different OS version than the desired base image.
 * The check runs only when both a base layer and app layers are assigned, and it stops at the
 * first mismatch.
 */
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[Validation(ValidatorType.BlockOnBaseAppLayersOsMismatch)]
	[ValidationDescription(ValidationProblemCode.BlockOnOsMismatchLayersAndDeviceTitle)]
	public class BlockOnBaseImageAppLayersOsMismatchValidator : BlockingValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayersFetched);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			if (BaseLayerAssigned(validationData) && AppLayersAssigned(validationData))
			{
				int baseOsVersion = validationData.AssignmentData.DesiredBaseImage.OsVersion;
				// Only the first differing layer is reported: with base OS 5 and app layers at 5,
				// 6 and 7, one problem is returned whose arguments are the display strings of 5
				// and 6.
				foreach (BaseImage layer in validationData.AssignmentData.DesiredLayers)
				{
					int layerOsVersion = layer.OsVersion;
					if (baseOsVersion != layerOsVersion)
					{
						return new List<ValidationProblem>
						       {
						       	new ValidationProblem
						       		{
						       			Blocking = IsBlocking, Code = ValidationProblemCode.BlockOnOsMismatchLayersAndDeviceTitle, TitleKey = "OsMismatchBaseImageAppLayer",
						       			TitleArguments = new[] {OsDisplayEnum.ToString(baseOsVersion), OsDisplayEnum.ToString(layerOsVersion)}
						       		}
						       };
					}
				}
			}

			return NoProblems;
		}
	}
}
