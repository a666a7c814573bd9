using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Web.Management.Models
{
    /// <summary>
    /// The inventory and license keys of one layer, as the layer properties page reads them.
    /// </summary>
    public class LayerProperties : ILayerProperties
    {
        public MachineInventory LayerInventory { get; set; }
        public IList<LicenseKey> LicenseKeys { get; set; }
    }
}
