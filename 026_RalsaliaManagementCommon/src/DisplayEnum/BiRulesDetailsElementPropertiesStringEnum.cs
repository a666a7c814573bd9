using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for base-image rule action details. DateApplied uses the generic Date text.
    /// </summary>
    public class BiRulesDetailsElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public BiRulesDetailsElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.BiActionDetails_Id, ManagementStrings.Id());
            Add((int) ElementProperties.BiActionDetails_Name, ManagementStrings.Name());
            Add((int) ElementProperties.BiActionDetails_Description, ManagementStrings.Description());
            Add((int) ElementProperties.BiActionDetails_Status, ManagementStrings.Status());
            Add((int) ElementProperties.BiActionDetails_DateApplied, ManagementStrings.Date());
        }
    }
}
