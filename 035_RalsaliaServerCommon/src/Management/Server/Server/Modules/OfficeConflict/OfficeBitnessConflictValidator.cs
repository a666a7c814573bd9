using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict
{
    /// <summary>
    /// Blocks an assignment after which 32-bit and 64-bit Office products would stand side by side
    /// on the machine: those of the new layers with those the machine keeps (its own, less those of
    /// the old layers).
    /// </summary>
    [Validation(ValidatorType.BlockOnOfficeBitnessConflict)]
    public class OfficeBitnessConflictValidator : ProgramFilesValidator
    {
        private readonly IArpToOfficeConverter converter;

        public OfficeBitnessConflictValidator()
            : this(new ArpToOfficeConverter(), new CandySuperImposer())
        {
        }

        protected OfficeBitnessConflictValidator(IArpToOfficeConverter converter, ISuperImposer superImposer)
            : base(superImposer)
        {
            this.converter = converter;
        }

        public override bool IsBlocking
        {
            get { return true; }
        }

        protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
        {
            SuperimposeProgramFiles(validationData.CvdActualBaseLayerMachineInventory, validationData.ActualAppLayersMachineInventories,
                                    validationData.DesiredBaseLayerMachineInventory, validationData.DesiredAppLayersMachineInventories,
                                    validationData.CvdMachineInventory, validationData.DeviceMachineInventory);
            ArpToOfficeConversion conversion = converter.Convert(OldLayersProgramList, NewLayersProgramList, CvdProgramsList);
            var products = conversion.NewLayersGuids.Concat(conversion.MachineLayersGuids).ToList();
            if (products.Select(p => p.Key.Is64Bit).Distinct().Count() < 2)
            {
                return NoProblems;
            }
            return new[]
                {
                    new ValidationProblem
                        {
                            Code = ValidationProblemCode.OfficeBitnessMismatch,
                            Blocking = IsBlocking,
                            TitleKey = "OfficeBitnessMismatchTitle",
                            Error = StringUtils.EnumerableToString(products.Select(p => p.Value + (p.Key.Is64Bit ? " (64-bit)" : " (32-bit)")).Distinct(), ", ")
                        }
                };
        }
    }

    /// <summary>
    /// The same check for an OS migration, where the machine keeps none of its programs.
    /// </summary>
    [Validation(ValidatorType.BlockOnOfficeBitnessConflictMigration)]
    public class OfficeBitnessConflictMigrationValidator : OfficeBitnessConflictValidator
    {
        public OfficeBitnessConflictMigrationValidator()
            : base(new ArpToOfficeConverter(), new MayflowerSuperImposer())
        {
        }
    }

    /// <summary>
    /// The same check when a device is first centralized with layers: the machine's programs are
    /// the device's own.
    /// </summary>
    [Validation(ValidatorType.BlockOnOfficeBitnessConflictDayZero)]
    public class OfficeBitnessConflictDayZeroValidator : OfficeBitnessConflictValidator
    {
        private class DeviceSuperImposer : CandySuperImposer
        {
            protected override IEnumerable<MachineInventory> MachineInventories(MachineInventory cvdMachineInventory, MachineInventory deviceMachineInventory)
            {
                return new[] { deviceMachineInventory };
            }
        }

        public OfficeBitnessConflictDayZeroValidator()
            : base(new ArpToOfficeConverter(), new DeviceSuperImposer())
        {
        }
    }
}
