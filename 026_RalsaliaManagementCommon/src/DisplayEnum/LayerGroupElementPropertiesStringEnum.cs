/*
 * Builds display labels for layer-group element properties, each ElementProperties value cast to
 * int and paired with its ManagementStrings text.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class LayerGroupElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public LayerGroupElementPropertiesStringEnum()
        {
            Add((int)ElementProperties.LAYERGROUP_ID, ManagementStrings.Id());
            Add((int)ElementProperties.LAYERGROUP_NAME, ManagementStrings.Name());
            Add((int)ElementProperties.LAYERGROUP_DESCRIPION, ManagementStrings.Description());
            // The base layer and the app layers each get one label for the layer itself and a
            // separate label for its version, added below.
            Add((int)ElementProperties.LAYERGROUP_BASELAYER, ManagementStrings.BaseLayer());
            Add((int)ElementProperties.LAYERGROUP_APPLAYER, ManagementStrings.AppLayers());
            Add((int)ElementProperties.LAYERGROUP_BASELAYER_VERSION, ManagementStrings.BaseLayerVersion());
            Add((int)ElementProperties.LAYERGROUP_APPLAYER_VERSION, ManagementStrings.AppLayerVersion());
        }
    }
}
