/*
 * Holds, for one report entry, a Cvd, a container and a layer, plus actual and desired base images
 * with their layers, each paired with a MachineInventory; it only stores values set by callers.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    public class ItemContainerForReport
    {
        public Pvd Cvd { get; set; }
        public MachineInventory CvdInventory { get; set; }

        public Container Container { get; set; }
        public MachineInventory ContainerInventory { get; set; }

        public BaseImage Layer { get; set; }
        public MachineInventory LayerInventory { get; set; }

        /// <summary>
        /// The actual and desired groups mirror each other, so a BaseImage property pairs with the
        /// MachineInventory property next to it, and each layer list pairs with its inventory list.
        /// The lists start as null until assigned.
        /// </summary>
        public BaseImage ActualBi { get; set; }
        public IList<BaseImage> ActualLayers { get; set; }
        public MachineInventory ActualBiInventory { get; set; }
        public IList<MachineInventory> ActualLayerInventories { get; set; }

        public BaseImage DesiredBi { get; set; }
        public IList<BaseImage> DesiredLayers { get; set; }
        public MachineInventory DesiredBiInventory { get; set; }
        public IList<MachineInventory> DesiredLayerInventories { get; set; }
    }
}
