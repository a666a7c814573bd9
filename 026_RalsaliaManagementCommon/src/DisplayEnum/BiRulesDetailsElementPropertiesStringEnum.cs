/*
 * Pairs the five business-rule detail properties of ElementProperties, cast to int, with display
 * text from ManagementStrings, so a new rule property needs an Add here before it has a label in
 * this table.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class BiRulesDetailsElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public BiRulesDetailsElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.BI_RULES_ID, ManagementStrings.Id());
            Add((int) ElementProperties.BI_RULES_NAME, ManagementStrings.Name());
            Add((int) ElementProperties.BI_RULES_DESCRIPTION, ManagementStrings.Description());
            Add((int) ElementProperties.BI_RULES_STATUS, ManagementStrings.Status());
            Add((int) ElementProperties.BI_RULES_DATE, ManagementStrings.Date());
        }
    }
}
