using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for layer groups, covering the base layer and app layer lists and their
    /// versions.
    /// </summary>
    public class LayerGroupElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public LayerGroupElementPropertiesStringEnum()
        {
            Add((int)ElementProperties.LayerGroup_Id, ManagementStrings.Id());
            Add((int)ElementProperties.LayerGroup_Name, ManagementStrings.Name());
            Add((int)ElementProperties.LayerGroup_Description, ManagementStrings.Description());
            Add((int)ElementProperties.LayerGroup_BaseLayer, ManagementStrings.BaseLayer());
            Add((int)ElementProperties.LayerGroup_AppLayersList, ManagementStrings.AppLayers());
            Add((int)ElementProperties.LayerGroup_BaseLayerVersion, ManagementStrings.BaseLayerVersion());
            Add((int)ElementProperties.LayerGroup_AppLayerVersions, ManagementStrings.AppLayerVersion());
        }
    }
}
