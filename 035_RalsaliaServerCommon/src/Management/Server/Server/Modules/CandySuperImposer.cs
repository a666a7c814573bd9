using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Lays the inventories of a layer update over each other: the old list holds the programs of
    /// the old base and app layers, the new list those of the new ones, and the CVD list those of
    /// the CVD, or of the device when the CVD has no inventory.
    /// </summary>
    public class CandySuperImposer : ISuperImposer
    {
        public IList<AddRemoveProgram> OldLayersProgramList { get; private set; }

        public IList<AddRemoveProgram> NewLayersProgramList { get; private set; }

        public IList<AddRemoveProgram> CvdProgramsList { get; private set; }

        public CandySuperImposer()
        {
            OldLayersProgramList = new List<AddRemoveProgram>();
            NewLayersProgramList = new List<AddRemoveProgram>();
            CvdProgramsList = new List<AddRemoveProgram>();
        }

        public void SuperimposeProgramFiles(MachineInventory oldBiMachineInventory, IEnumerable<MachineInventory> oldLayerMachineInventories,
                                            MachineInventory biMachineInventory, IEnumerable<MachineInventory> layerMachineInventories,
                                            MachineInventory cvdMachineInventory, MachineInventory deviceMachineInventory)
        {
            OldLayersProgramList = Programs(new[] { oldBiMachineInventory }.Concat(oldLayerMachineInventories ?? new MachineInventory[0]));
            NewLayersProgramList = Programs(new[] { biMachineInventory }.Concat(layerMachineInventories ?? new MachineInventory[0]));
            CvdProgramsList = Programs(MachineInventories(cvdMachineInventory, deviceMachineInventory));
        }

        /// <summary>
        /// The inventories whose programs stand on the machine.
        /// </summary>
        protected virtual IEnumerable<MachineInventory> MachineInventories(MachineInventory cvdMachineInventory, MachineInventory deviceMachineInventory)
        {
            return new[] { cvdMachineInventory ?? deviceMachineInventory };
        }

        private static IList<AddRemoveProgram> Programs(IEnumerable<MachineInventory> inventories)
        {
            return inventories.Where(x => x != null && x.AddRemovePrograms != null).SelectMany(x => x.AddRemovePrograms).ToList();
        }
    }
}
