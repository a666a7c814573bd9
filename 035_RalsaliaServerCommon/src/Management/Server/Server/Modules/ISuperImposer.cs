/*
 * Declares a component that is given the machine inventories of the old base image and layers, the
 * new base image and layers, the CVD and the device. It exposes program lists for the old layers,
 * the new layers and the CVD.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface ISuperImposer
    {
        IList<AddRemoveProgram> OldLayersProgramList { get; }
        IList<AddRemoveProgram> NewLayersProgramList { get; }
        IList<AddRemoveProgram> CvdProgramsList { get; }
        void SuperimposeProgramFiles(
            MachineInventory oldBiMachineInventory, IEnumerable<MachineInventory> oldLayerMachineInventories, 
            MachineInventory biMachineInventory, IEnumerable<MachineInventory> layerMachineInventories,
            MachineInventory cvdMachineInventory, MachineInventory deviceMachineInventory);
    }
}
