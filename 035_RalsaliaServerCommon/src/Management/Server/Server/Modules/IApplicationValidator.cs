/*
 * Contract for checking six machine inventories, named for a container, old and current base and
 * layer images and a CVD, which yields one ValidationProblem.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IApplicationValidator
    {
        ValidationProblem Validate(MachineInventory containerMachineInventory, MachineInventory oldBiMachineInventory, MachineInventory oldLayerMachineInventory, MachineInventory biMachineInventory, MachineInventory layerMachineInventory, MachineInventory cvdMachineInventory);
    }
}
