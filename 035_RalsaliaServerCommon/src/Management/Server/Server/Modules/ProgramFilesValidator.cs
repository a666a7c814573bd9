using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Base of the checks on the programs that layers, the CVD and the device hold. The superimposer
    /// turns their inventories into the old, new and CVD program lists the checks read.
    /// </summary>
    public abstract class ProgramFilesValidator : WarningValidator, IApplicationValidator
    {
        private readonly ISuperImposer superImposer;

        protected ProgramFilesValidator()
            : this(new CandySuperImposer())
        {
        }

        protected ProgramFilesValidator(ISuperImposer superImposer)
        {
            this.superImposer = superImposer;
        }

        public override NeededDataFlags DataNeeded
        {
            get { return NeededDataFlags.NeedLayersMachineInventory; }
        }

        protected IList<AddRemoveProgram> OldLayersProgramList
        {
            get { return superImposer.OldLayersProgramList; }
        }

        protected IList<AddRemoveProgram> NewLayersProgramList
        {
            get { return superImposer.NewLayersProgramList; }
        }

        protected IList<AddRemoveProgram> CvdProgramsList
        {
            get { return superImposer.CvdProgramsList; }
        }

        /// <summary>
        /// Checks one set of inventories; null means no problem.
        /// </summary>
        public virtual ValidationProblem Validate(MachineInventory containerMachineInventory, MachineInventory oldBiMachineInventory,
                                                  MachineInventory oldLayerMachineInventory, MachineInventory biMachineInventory,
                                                  MachineInventory layerMachineInventory, MachineInventory cvdMachineInventory)
        {
            return null;
        }

        /// <summary>
        /// Runs the inventory check on the item's data, with the programs of all app layers joined
        /// into one inventory.
        /// </summary>
        protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
        {
            var problems = NoProblems;
            problems.AddProblemIfExists(Validate(validationData.DeviceMachineInventory,
                                                 validationData.CvdActualBaseLayerMachineInventory,
                                                 Join(validationData.ActualAppLayersMachineInventories),
                                                 validationData.DesiredBaseLayerMachineInventory,
                                                 Join(validationData.DesiredAppLayersMachineInventories),
                                                 validationData.CvdMachineInventory));
            return problems;
        }

        protected void SuperimposeProgramFiles(MachineInventory oldBiMachineInventory, MachineInventory oldLayerMachineInventory,
                                               MachineInventory biMachineInventory, MachineInventory layerMachineInventory,
                                               MachineInventory cvdMachineInventory)
        {
            superImposer.SuperimposeProgramFiles(oldBiMachineInventory, new[] { oldLayerMachineInventory },
                                                 biMachineInventory, new[] { layerMachineInventory }, cvdMachineInventory, null);
        }

        protected void SuperimposeProgramFiles(MachineInventory oldBiMachineInventory, IEnumerable<MachineInventory> oldLayerMachineInventories,
                                               MachineInventory biMachineInventory, IEnumerable<MachineInventory> layerMachineInventories,
                                               MachineInventory cvdMachineInventory, MachineInventory deviceMachineInventory)
        {
            superImposer.SuperimposeProgramFiles(oldBiMachineInventory, oldLayerMachineInventories, biMachineInventory,
                                                 layerMachineInventories, cvdMachineInventory, deviceMachineInventory);
        }

        private static MachineInventory Join(IEnumerable<MachineInventory> inventories)
        {
            return new MachineInventory
                   {
                       AddRemovePrograms = inventories.Where(x => x != null && x.AddRemovePrograms != null).SelectMany(x => x.AddRemovePrograms).ToArray()
                   };
        }
    }
}
