/*
 * Reports every OS mismatch between a device and the layers assigned to it: one problem if the
 * desired base layer's OS differs from the device's, and one for each app layer whose OS differs.
 * Unlike the base-and-app-layer check, it collects all mismatches instead of stopping at the
 * first.
 */
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[Validation(ValidatorType.BlockOnDeviceLayersOsMismatch)]
	[ValidationDescription(ValidationProblemCode.BlockOnOsMismatchLayersAndDeviceTitle)]
	public class BlockOnOsMismatchDeviceAndLayersValidator : BlockingValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayersFetched) || FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.DeviceFetched);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			// An empty list is returned when nothing mismatches or when no layers are assigned.
			IList<ValidationProblem> validationProblems = new List<ValidationProblem>();
			var deviceOsVersion = (OSVersion) (short) validationData.Device.OSVersion;

			if (BaseLayerAssigned(validationData))
			{
				var baseLayerOsVersion = (OSVersion) (short) validationData.AssignmentData.DesiredBaseImage.OsVersion;
				// The comparison uses the narrowed OSVersion values, while the title arguments
				// format the raw values.
				if (deviceOsVersion != baseLayerOsVersion)
				{
					BaseImage layer = validationData.AssignmentData.DesiredBaseImage;
					Container container = validationData.Device;
					validationProblems.Add(new ValidationProblem
					                       {
					                       	Blocking = IsBlocking,
					                       	Code = ValidationProblemCode.BlockOnOsMismatchLayersAndDeviceTitle,
					                       	TitleKey = "OsMismatchBaseLayerAndDevice",
					                       	TitleArguments = new[] {OsDisplayEnum.ToString(layer.OsVersion), OsDisplayEnum.ToString(container.OSVersion)}
					                       });
				}
			}

			if (AppLayersAssigned(validationData))
			{
				// Example: device OS 5, base layer at 6 and app layers at 5 and 7 give two
				// problems, one "OsMismatchBaseLayerAndDevice" and one
				// "OsMismatchAppLayerAndDevice" for the layer at 7.
				foreach (BaseImage layer in validationData.AssignmentData.DesiredLayers)
				{
					var layerOsVersion = (OSVersion) (short) layer.OsVersion;
					if (deviceOsVersion != layerOsVersion)
					{
						validationProblems.Add(new ValidationProblem
						                       {
						                       	Blocking = IsBlocking,
						                       	Code = ValidationProblemCode.BlockOnOsMismatchLayersAndDeviceTitle,
						                       	TitleKey = "OsMismatchAppLayerAndDevice",
						                       	TitleArguments = new[] {OsDisplayEnum.ToString(layer.OsVersion), OsDisplayEnum.ToString(validationData.Device.OSVersion)}
						                       });
					}
				}
			}

			return validationProblems;
		}
	}
}
