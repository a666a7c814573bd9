/*
 * Detects Office version conflicts between the layers being replaced, the layers being applied and
 * the CVD. Both entry points first superimpose the inventories, then convert the three resulting
 * program lists into Office GUIDs through the converter. Each list is reduced to an OfficeState
 * flag set by GetOfficeState, and the three states go to the mapper. When the mapper returns a
 * problem, its Error is overwritten with the display names of the machine GUIDs joined by commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict
{
    /// <summary>
    /// Validates if there are office conflicts
    /// </summary>
    [Validation(ValidatorType.WarnOnOfficeConflict)]
    public class OfficeConflictValidator : ProgramFilesValidator
    {
        protected readonly IArpToOfficeConverter converter;
        private readonly IValidationMapper validationMapper;

        public OfficeConflictValidator()
            : this(new ArpToOfficeConverter(), new ValidationMapper())
        {
        }

        /// <summary>
        /// The public constructors pick CandySuperImposer, while the protected one lets subclasses
        /// such as OfficeConflictMigrationValidator supply another.
        /// </summary>
        public OfficeConflictValidator(IArpToOfficeConverter converter, IValidationMapper validationMapper)
            : this(converter, validationMapper, new CandySuperImposer())
        {
        }

        protected OfficeConflictValidator(IArpToOfficeConverter converter, IValidationMapper validationMapper, ISuperImposer superImposer)
            : base(superImposer)
        {
            this.converter = converter;
            this.validationMapper = validationMapper;
        }

        public override ValidationProblem Validate(
            MachineInventory containerMachineInventory, MachineInventory oldBiMachineInventory,
            MachineInventory oldLayerMachineInventory, MachineInventory biMachineInventory,
            MachineInventory layerMachineInventory, MachineInventory cvdMachineInventory)
        {
            SuperimposeProgramFiles(oldBiMachineInventory, oldLayerMachineInventory, biMachineInventory,
                                    layerMachineInventory, cvdMachineInventory);

            // Convert excludes old-layer GUIDs from the machine list, so MachineLayersGuids holds
            // only CVD Office products the old layers did not provide.
            var conversion = converter.Convert(OldLayersProgramList, NewLayersProgramList, CvdProgramsList);

            // With the default ValidationMapper, a problem arises in two cases: the new-layer and
            // machine states are both non-empty and differ, or a version that is both removed and
            // on the machine is not wholly in the new layers. Example: old Office2007, new
            // Office2010 and machine Office2007 differ with both sides set, so a non-blocking
            // SharedComponentsError comes back.
            var validationProblem = validationMapper.Validate(
                GetOfficeState(conversion.OldLayersGuids),
                GetOfficeState(conversion.NewLayersGuids),
                GetOfficeState(conversion.MachineLayersGuids));

            if (validationProblem == null)
                return null;

            // The error lists the display name of every machine GUID, whichever version caused the
            // problem.
            var conflictedProducts = new List<string>(conversion.MachineLayersGuids.Count);
            conflictedProducts.AddRange(conversion.MachineLayersGuids.Select(machineGuid => machineGuid.Value));

            validationProblem.Error = StringUtils.EnumerableToString(conflictedProducts, ", ");

            return validationProblem;
        }

        /// <summary>
        /// This is the ValidationDataInfo entry point, and it delegates to the virtual
        /// GetValidationProblems so subclasses can override that step.
        /// </summary>
        protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
        {
            return GetValidationProblems(validationData);
        }

        protected virtual IList<ValidationProblem> GetValidationProblems(ValidationDataInfo validationData)
        {
            SuperimposeProgramFiles(validationData);

            var conversion = converter.Convert(OldLayersProgramList, NewLayersProgramList, CvdProgramsList);

            var validationProblem = validationMapper.Validate(
                GetOfficeState(conversion.OldLayersGuids),
                GetOfficeState(conversion.NewLayersGuids),
                GetOfficeState(conversion.MachineLayersGuids));

            // No problem yields NoProblems, and a conflict yields a one-element array.
            if (validationProblem == null)
                return NoProblems;

            var conflictedProducts = new List<string>(conversion.MachineLayersGuids.Count);
            conflictedProducts.AddRange(conversion.MachineLayersGuids.Select(machineGuid => machineGuid.Value));

            validationProblem.Error = StringUtils.EnumerableToString(conflictedProducts, ", ");

            return new[] { validationProblem };
        }

        protected virtual void SuperimposeProgramFiles(ValidationDataInfo validationData)
        {
            // Maps the six inventories of the validation data, in this order, onto the
            // six-parameter SuperimposeProgramFiles overload. Derived classes can override this
            // method to change the mapping.
            SuperimposeProgramFiles(
                validationData.CvdActualBaseLayerMachineInventory,
                validationData.ActualAppLayersMachineInventories,
                validationData.DesiredBaseLayerMachineInventory,
                validationData.DesiredAppLayersMachineInventories,
                validationData.CvdMachineInventory,
                validationData.DeviceMachineInventory);
        }

        /// <summary>
        /// Example: GUIDs with major versions 18 and 20 give Office2007 | Office2010. Other major
        /// versions add no flag, and an empty sequence gives None.
        /// </summary>
        protected static OfficeState GetOfficeState(IEnumerable<KeyValuePair<OfficeGuid, string>> officeGuids)
        {
            var officeState = OfficeState.None;
            foreach (var officeGuid in officeGuids)
            {
                if (officeGuid.Key.MajorVersion == 18)
                {
                    officeState |= OfficeState.Office2007;
                }
                else if (officeGuid.Key.MajorVersion == 20)
                {
                    officeState |= OfficeState.Office2010;
                }
                else if (officeGuid.Key.MajorVersion == 21)
                {
                    officeState |= OfficeState.Office2013;
                }
                else if (officeGuid.Key.MajorVersion == 22)
                {
                    officeState |= OfficeState.Office2016;
                }
            }
            return officeState;
        }
    }
}
