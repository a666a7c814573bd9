/*
 * Blocks an assignment when the desired base image's BcdReady value is 2, choosing a provisioning
 * or migration message depending on whether the CVD has been extracted. It needs device and layer
 * data and an assigned base layer, and skips base images whose OsVersion is 3 or 8.
 */
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[ValidationDescription(ValidationProblemCode.BlockOnBiBcdNotReadyTitle)]
	[Validation(ValidatorType.BlockOnBiBcdNotReady)]
	public class BlockOnBiBcdNotReadyValidator : BlockingValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			// InnerValidate reads DesiredBaseImage directly, relying on the BaseLayerNotAssigned
			// prerequisite checked here.
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.DeviceFetched) ||
			       FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayersFetched) || BaseLayerNotAssigned(validationData);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			if (XpDesiredLayer(validationData))
			{
				return NoProblems;
			}

			if (validationData.AssignmentData.DesiredBaseImage.BcdReady == 2)
			{
				return new List<ValidationProblem>
				       {
				       	new ValidationProblem
				       		{
				       			Blocking = IsBlocking, Code = ValidationProblemCode.BlockOnBiBcdNotReadyTitle,
				       			TitleKey = CvdNotExtracted(validationData) ? "LayerBcdNotReadyProvisioning" : "LayerBcdNotReadyMigration"
				       		}
				       };
			}

			return NoProblems;
		}

		/// <summary>
		/// True only when assignment data and a desired base image exist and its OsVersion is 3 or
		/// 8; a null at either step yields false.
		/// </summary>
		private bool XpDesiredLayer(ValidationDataInfo validationData)
		{
			return validationData.AssignmentData != null && validationData.AssignmentData.DesiredBaseImage != null && (validationData.AssignmentData.DesiredBaseImage.OsVersion == 3 ||
			                                                                                                           validationData.AssignmentData.DesiredBaseImage.OsVersion == 8);
		}
	}
}
