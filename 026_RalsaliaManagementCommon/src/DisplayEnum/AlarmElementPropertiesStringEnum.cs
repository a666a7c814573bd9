/*
 * Maps alarm element properties to display labels by casting each ElementProperties value to int
 * and registering it with its ManagementStrings text through the inherited Add.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class AlarmElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public AlarmElementPropertiesStringEnum()
        {
            Add ((int) ElementProperties.ALARM_ID, ManagementStrings.Id());
            // Composed label: the Cvd text and the Id text, joined by one space.
            Add ((int) ElementProperties.ALARM_PVD_ID, ManagementStrings.Cvd()+" "+ManagementStrings.Id());
            Add ((int) ElementProperties.ALARM_OPEN_TIME, ManagementStrings.OpenTime());
            Add ((int) ElementProperties.ALARM_CLOSE_TIME, ManagementStrings.CloseTime());
            Add ((int) ElementProperties.ALARM_OBSOLETE, ManagementStrings.Obsolete());
        }
    }
}
