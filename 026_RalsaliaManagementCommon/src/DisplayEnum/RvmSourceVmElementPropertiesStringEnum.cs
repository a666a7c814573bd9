/*
 * Holds three independent label tables: one for source VM element properties, one for management
 * server node properties and one for source VM image properties. Each constructor casts
 * ElementProperties values to int and registers them with ManagementStrings text. The tables share
 * only their base class and the texts they happen to reuse.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class RvmSourceVmElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public RvmSourceVmElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.RVM_SOURCE_VM_ID, ManagementStrings.Id());
            Add((int) ElementProperties.RVM_SOURCE_VM_GUID, ManagementStrings.Guid());
            // The name uses the combined SourceVmName text, while the description uses the generic
            // Description text.
            Add((int) ElementProperties.RVM_SOURCE_VM_NAME, ManagementStrings.SourceVmName());
            Add((int) ElementProperties.RVM_SOURCE_VM_DESCRIPTION, ManagementStrings.Description());
            Add((int) ElementProperties.RVM_SOURCE_VM_URL, ManagementStrings.SourceVmUrl());
            Add((int) ElementProperties.RVM_SOURCE_VM_IMAGE, ManagementStrings.Image());
            Add((int) ElementProperties.RVM_SOURCE_VM_EULA, ManagementStrings.Eula());
            Add((int) ElementProperties.RVM_SOURCE_VM_BIOS_ID, ManagementStrings.BiosId());
        }
    }

    /// <summary>
    /// Labels for the combined management node properties. The class is declared in this file but
    /// stands on its own and keeps no link to the source VM table.
    /// </summary>
    public class ManagementServerNodeStringEnum : ElementPropertiesStringEnum
    {
        public ManagementServerNodeStringEnum()
        {
            Add((int)ElementProperties.COMBINED_MGMT_NODE_ID, ManagementStrings.Id());
            Add((int)ElementProperties.COMBINED_MGMT_NODE_NAME, ManagementStrings.Name());
            Add((int)ElementProperties.COMBINED_MGMT_NODE_CPU, ManagementStrings.CPU());
            // COMBINED_MGMT_NODE_RAM is shown as used memory and COMBINED_MGMT_NODE_TOTAL_RAM as
            // physical memory, so the two RAM figures read as used versus total.
            Add((int)ElementProperties.COMBINED_MGMT_NODE_RAM, ManagementStrings.UsedMemory());
            Add((int)ElementProperties.COMBINED_MGMT_NODE_TOTAL_RAM, ManagementStrings.PhysicalMem());
            Add((int)ElementProperties.COMBINED_MGMT_NODE_VERSION, ManagementStrings.Version());
            Add((int)ElementProperties.COMBINED_MGMT_NODE_MONGO_VOLUME_PATH, ManagementStrings.MongoVolumePath());
            Add((int)ElementProperties.COMBINED_MGMT_NODE_STATUS, ManagementStrings.Status());
        }
    }

    /// <summary>
    /// Labels for source VM image properties, including separate entries for the binary encoding
    /// and the image data.
    /// </summary>
    public class RvmSourceVmImageElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public RvmSourceVmImageElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.RVM_SOURCE_VM_IMAGE_ID, ManagementStrings.Id());
            Add((int) ElementProperties.RVM_SOURCE_VM_IMAGE_BINARY_ENCODING, ManagementStrings.BinaryEncoding());
            Add((int) ElementProperties.RVM_SOURCE_VM_IMAGE_IMAGE_DATA, ManagementStrings.ImageData());
            Add((int) ElementProperties.RVM_SOURCE_VM_IMAGE_TYPE, ManagementStrings.Type());
        }
    }
}
