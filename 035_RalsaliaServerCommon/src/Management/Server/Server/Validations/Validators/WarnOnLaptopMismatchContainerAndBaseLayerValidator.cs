/*
 * Warns when the desired base layer's laptop flag differs from the device's, unless the layer's
 * vendor is a virtual machine vendor. It runs only when the base layer is newly desired, meaning
 * not equal to the actual or pending base image, so an assignment already in place or pending is
 * not warned about again. The title key is built from the layer type and the layer's device type.
 */
using System.Collections.Generic;

using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[Validation(ValidatorType.WarnOnDeviceBaseLayerLaptopMismatch)]
	[ValidationDescription(ValidationProblemCode.BlockOnDeviceBaseLayerLaptopMismatchTitle)]
	public class WarnOnLaptopMismatchContainerAndBaseLayerValidator : WarningValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayersFetched) || FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.DeviceFetched);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			IList<ValidationProblem> problems = new List<ValidationProblem>();
			if (BaseLayerAssigned(validationData) && NotAlreadyWarned(validationData))
			{
				problems.AddProblemIfExists(ValidateSingleLayer(validationData.AssignmentData.DesiredBaseImage, validationData.Device));
			}

			return problems;
		}

		private bool NotAlreadyWarned(ValidationDataInfo validationData)
		{
			return !validationData.AssignmentData.DesiredBaseImage.Equals(validationData.AssignmentData.ActualBaseImage) &&
			       !validationData.AssignmentData.DesiredBaseImage.Equals(validationData.AssignmentData.CurrentPendingBaseImage);
		}

		/// <summary>
		/// Returns null when there is nothing to report.
		/// </summary>
		private ValidationProblem ValidateSingleLayer(BaseImage layer, Container device)
		{
			if (!VirtualMachineVendors.IsVirtualMachine(layer.Vendor))
			{
				string titleKey = "DeviceTypeMismatchLayerAndDevice";
				if (device.Laptop != layer.Laptop)
				{
					if (layer.LayerType == LayerType.App)
					{
						titleKey += "AppLayer";
					}
					else
					{
						titleKey += "BaseLayer";
					}

					// The suffix names the layer's kind, since a layer whose flag differs from a
					// laptop device is a desktop layer. Example: a base layer with device.Laptop
					// true and layer.Laptop false gives
					// "DeviceTypeMismatchLayerAndDeviceBaseLayerDesktop".
					if (device.Laptop)
					{
						titleKey += "Desktop";
					}
					else
					{
						titleKey += "Laptop";
					}

					return new ValidationProblem
					       {
					       	Blocking = IsBlocking, Code = ValidationProblemCode.BlockOnDeviceBaseLayerLaptopMismatchTitle, TitleKey = titleKey
					       };
				}
			}

			return null;
		}
	}
}
