/*
 * Blocks when the Cvd's OS version is not equal to the OS version of the desired base image in the
 * assignment. The prerequisites are the Cvd and layers fetch flags plus an assigned base layer.
 * InnerValidate checks extraction and assignment again, then compares the raw OS values. Any
 * difference counts, not only a bitness difference. The problem text comes from the
 * "OSMismatchCvdAndBI" key, filled with both display names.
 */
using Ralsalia.Common;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[Validation(ValidatorType.BlockOnCvdBaseLayerOsMismatch)]
	[ValidationDescription(ValidationProblemCode.BlockOnCvdBaseLayerOsMismatch)]
	public class BlockOnOsMismatchCvdAndBi : BlockingValidator
	{
		/// <summary>
		/// Each validator instance has its own converter from the integer OS values to the display
		/// strings placed in TitleArguments.
		/// </summary>
		private readonly IDisplayEnum<int> osDisplayEnum = new OSVersionStringEnum();

		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched)
				|| FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayersFetched)
				|| BaseLayerNotAssigned(validationData);
		}

		protected override System.Collections.Generic.IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			var validationProblemLst = new System.Collections.Generic.List<ValidationProblem>();
			// The nested ifs mean that a missing Cvd, a missing base layer or equal OS values all
			// return an empty list.
			if (CvdExtracted(validationData) && BaseLayerAssigned(validationData))
				if (validationData.Cvd.OSVersion != validationData.AssignmentData.DesiredBaseImage.OsVersion)
					AddValidationProblem.AddProblemIfExists(validationProblemLst, new ValidationProblem
						{
							Blocking = IsBlocking,
							Code = ValidationProblemCode.BlockOnCvdBaseLayerOsMismatch,
							TitleKey = "OSMismatchCvdAndBI",
							TitleArguments =
								new[]
								{
									osDisplayEnum.ToString(validationData.Cvd.OSVersion),
									osDisplayEnum.ToString(validationData.AssignmentData.DesiredBaseImage.OsVersion)
								}
						});

			// The list holds zero or one problem.
			return validationProblemLst;
		}
	}
}
