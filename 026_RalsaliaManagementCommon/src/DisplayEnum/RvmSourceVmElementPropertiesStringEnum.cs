using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for source VMs. The name and URL labels are shared with the entitlement
    /// table's source-VM columns.
    /// </summary>
    public class RvmSourceVmElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public RvmSourceVmElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.SourceVm_ID, ManagementStrings.Id());
            Add((int) ElementProperties.SourceVm_GUID, ManagementStrings.Guid());
            Add((int) ElementProperties.SourceVm_Name, ManagementStrings.SourceVmName());
            Add((int) ElementProperties.SourceVm_Description, ManagementStrings.Description());
            Add((int) ElementProperties.SourceVm_URL, ManagementStrings.SourceVmUrl());
            Add((int) ElementProperties.SourceVm_Image, ManagementStrings.Image());
            Add((int) ElementProperties.SourceVm_EULA, ManagementStrings.Eula());
            Add((int) ElementProperties.SourceVm_BiosId, ManagementStrings.BiosId());
        }
    }

    /// <summary>
    /// Column labels for management server nodes, including memory and volume-path columns.
    /// </summary>
    public class ManagementServerNodeStringEnum : ElementPropertiesStringEnum
    {
        public ManagementServerNodeStringEnum()
        {
            Add((int)ElementProperties.ManagementServerNode_ID, ManagementStrings.Id());
            Add((int)ElementProperties.ManagementServerNode_Name, ManagementStrings.Name());
            Add((int)ElementProperties.ManagementServerNode_CPU, ManagementStrings.CPU());
            Add((int)ElementProperties.ManagementServerNode_UsedMemory, ManagementStrings.UsedMemory());
            Add((int)ElementProperties.ManagementServerNode_PhysicalMem, ManagementStrings.PhysicalMem());
            Add((int)ElementProperties.ManagementServerNode_Version, ManagementStrings.Version());
            Add((int)ElementProperties.ManagementServerNode_MongoVolumePath, ManagementStrings.MongoVolumePath());
            Add((int)ElementProperties.ManagementServerNode_Status, ManagementStrings.Status());
        }
    }

    /// <summary>
    /// Column labels for source VM images. This class does not appear in the composite presenter
    /// array, so these keys are never resolved through CompositeElementPropertiesStringEnum.
    /// </summary>
    public class RvmSourceVmImageElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public RvmSourceVmImageElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.SourceVmImage_ID, ManagementStrings.Id());
            Add((int) ElementProperties.SourceVmImage_BinaryEncoding, ManagementStrings.BinaryEncoding());
            Add((int) ElementProperties.SourceVmImage_ImageData, ManagementStrings.ImageData());
            Add((int) ElementProperties.SourceVmImage_Type, ManagementStrings.Type());
        }
    }
}
