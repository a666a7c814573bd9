using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict
{
    /// <summary>
    /// Blocks layers that deliver Office by streaming (Click-to-Run) rather than by Windows
    /// Installer: such a product has no installer product code, and its uninstall entry is named
    /// after the product and its licence channel and language ("O365ProPlusRetail - en-us").
    /// </summary>
    [Validation(ValidatorType.BlockOnUnsupportedOfficeDelivery)]
    public class OfficeDeliveryUnsupportedValidator : ProgramFilesValidator
    {
        private static readonly Regex ClickToRunEntry = new Regex(@"^[A-Za-z0-9]+(Retail|Volume) - [a-z]{2,3}(-[a-z]{2,4})?$", RegexOptions.IgnoreCase);

        public override bool IsBlocking
        {
            get { return true; }
        }

        public static bool IsClickToRunOffice(AddRemoveProgram program)
        {
            return string.IsNullOrEmpty(program.ProductId) && program.ParentKeyName != null &&
                   ClickToRunEntry.IsMatch(program.ParentKeyName) &&
                   program.Publisher != null && program.Publisher.StartsWith("Microsoft");
        }

        protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
        {
            SuperimposeProgramFiles(validationData.CvdActualBaseLayerMachineInventory, validationData.ActualAppLayersMachineInventories,
                                    validationData.DesiredBaseLayerMachineInventory, validationData.DesiredAppLayersMachineInventories,
                                    validationData.CvdMachineInventory, validationData.DeviceMachineInventory);
            var streamed = NewLayersProgramList.Where(IsClickToRunOffice).Select(p => p.DisplayName).Distinct().ToList();
            if (streamed.Count == 0)
            {
                return NoProblems;
            }
            return new[]
                {
                    new ValidationProblem
                        {
                            Code = ValidationProblemCode.OfficeDeliveryUnsupported,
                            Blocking = IsBlocking,
                            TitleKey = "OfficeDeliveryUnsupportedTitle",
                            Error = StringUtils.EnumerableToString(streamed, ", ")
                        }
                };
        }
    }
}
