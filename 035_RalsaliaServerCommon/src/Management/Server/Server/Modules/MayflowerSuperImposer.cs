using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// For an OS migration: the machine gets a new system, so the programs of the CVD and of the
    /// device do not stay on it and the CVD list is empty.
    /// </summary>
    public class MayflowerSuperImposer : CandySuperImposer
    {
        protected override IEnumerable<MachineInventory> MachineInventories(MachineInventory cvdMachineInventory, MachineInventory deviceMachineInventory)
        {
            return new MachineInventory[0];
        }
    }
}
