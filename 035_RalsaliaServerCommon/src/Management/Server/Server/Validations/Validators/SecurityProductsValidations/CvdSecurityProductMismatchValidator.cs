/*
 * Warns when a change of layers would bring in more security products than the old layers carried.
 * A base class reads one product list out of SecurityProducts through a property chosen by the
 * injected traits. It gathers the old list from the CVD's actual base image and the new list from
 * the desired base image, and compares them alongside the subclass's own current list, which the
 * CVD subclass takes from the CVD. A resulting warning carries the traits' code and title and an
 * error text listing all three sets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators.SecurityProductsValidations
{
	public abstract class SecurityProductValidatorBase : WarningValidator
	{
		/// <summary>
		/// Static, so one serializer instance is shared by every validator in this hierarchy.
		/// </summary>
		protected static readonly Entities.SecurityProductsSerializer Serializer = new Entities.SecurityProductsSerializer();
		/// <summary>
		/// Supplies the property read from SecurityProducts, and the problem code and title used in
		/// the warning.
		/// </summary>
		private readonly ISecurityProductsTraits traits;

		protected abstract SecurityProducts GetSpecificValidationSecurityProduct(ValidationDataInfo validationData);

		protected SecurityProductValidatorBase(ISecurityProductsTraits traits)
		{
			this.traits = traits;
		}

		/// <summary>
		/// Warns when the new layers hold more than one distinct product besides "Windows Defender"
		/// and the old layers held fewer than two. Example: new {"Windows Defender", "A", "B"}
		/// leaves 2 and old {"A"} leaves 1, so it warns; old {"A", "B"} would not.
		/// </summary>
		public static bool NeedToWarnOnMismatch(IList<string> cvdOrDeviceSecurityProductLine, IList<string> oldLayersSecurityProductLine, IList<string> newLayersSecurityProductLine)
		{
			return newLayersSecurityProductLine.Except(new List<string> {"Windows Defender"}).Count() > 1 &&
			       oldLayersSecurityProductLine.Except(new List<string> {"Windows Defender"}).Count() < 2;
		}

		public static string BuildErrorDescription(IEnumerable<string> cvdOrDeviceSecurityProductLine, IEnumerable<string> oldLayersSecurityProductLine, IEnumerable<string> newLayersSecurityProductLine)
		{
			// The text has three labelled sections, CVD-or-device, old layers and new layers, each
			// followed by its comma-joined product list and separated by the localized comma and
			// space.
			var sb = new StringBuilder();
			sb.Append(ManagementStrings.CvdOrDevice()).Append(ManagementStrings.Colon()).Append(ManagementStrings.Space());
			sb.Append(BuildListOfProducts(cvdOrDeviceSecurityProductLine));
			sb.Append(ManagementStrings.Comma()).Append(ManagementStrings.Space());
			sb.Append(ManagementStrings.Old()).Append(ManagementStrings.Layers()).Append(ManagementStrings.Colon()).Append(ManagementStrings.Space());
			sb.Append(BuildListOfProducts(oldLayersSecurityProductLine));
			sb.Append(ManagementStrings.Comma()).Append(ManagementStrings.Space());
			sb.Append(ManagementStrings.Layers()).Append(ManagementStrings.Colon()).Append(ManagementStrings.Space());
			sb.Append(BuildListOfProducts(newLayersSecurityProductLine));

			return sb.ToString();
		}

		private static string BuildListOfProducts(IEnumerable<string> productLine)
		{
			// An empty sequence yields an empty string.
			return string.Join(", ", new List<string>(productLine).ToArray());
		}

		private string[] GetSecurityProduct(string serializedProducts)
		{
			SecurityProducts fieldvalue = Serializer.Deserialize(serializedProducts);
			return GetSecurityProduct(fieldvalue);
		}

		private string[] GetSecurityProduct(SecurityProducts products)
		{
			// Reads the traits' property from products by reflection through its getter and casts
			// the result to string[].
			return (string[]) traits.SecurityProductField.GetGetMethod().Invoke(products, null);
		}

		[NoAppLayerSupport]
		protected string[] SafeGetSecurityProducts(BaseImage baseLayer, IEnumerable<BaseImage> appLayers)
		{
			var productsList = new List<string>();

			if (baseLayer != null)
			{
				productsList.AddRange(GetSecurityProduct(baseLayer.SecurityProducts));
			}

			return productsList.Distinct().ToArray();
		}

		protected virtual string[] GetOldLayersSecurityProducts(ValidationDataInfo validationData)
		{
			// A null Cvd yields no old products.
			return SafeGetSecurityProducts((validationData.Cvd == null) ? null : validationData.Cvd.ActualBaseImage, validationData.ActualLayers);
		}

		protected virtual string[] GetNewLayersSecurityProducts(ValidationDataInfo validationData)
		{
			if (validationData.AssignmentData == null)
			{
				return SafeGetSecurityProducts(null, null);
			}
			return SafeGetSecurityProducts(validationData.AssignmentData.DesiredBaseImage, validationData.AssignmentData.DesiredLayers);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			string[] oldLayers = GetOldLayersSecurityProducts(validationData);
			string[] newLayers = GetNewLayersSecurityProducts(validationData);
			string[] oldValue = GetSecurityProduct(GetSpecificValidationSecurityProduct(validationData));

			if (NeedToWarnOnMismatch(oldValue, oldLayers, newLayers))
			{
				return new List<ValidationProblem>
				       {
				       	new ValidationProblem
				       		{
				       			Blocking = IsBlocking, Code = traits.ProblemCode, Title = traits.ProblemTitle, Error = BuildErrorDescription(oldValue, oldLayers, newLayers)
				       		}
				       };
			}

			return NoProblems;
		}
	}

	public class CvdSecurityProductMismatchValidator : SecurityProductValidatorBase
	{
		public CvdSecurityProductMismatchValidator(ISecurityProductsTraits traits)
			: base(traits)
		{
		}

		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched);
		}

		protected override SecurityProducts GetSpecificValidationSecurityProduct(ValidationDataInfo validationData)
		{
			return Serializer.Deserialize(validationData.Cvd.SecurityProducts);
		}
	}
}
