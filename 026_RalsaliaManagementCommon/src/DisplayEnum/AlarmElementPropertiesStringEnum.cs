using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for alarms. The CvdID label is composed as Cvd + space + Id.
    /// </summary>
    public class AlarmElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public AlarmElementPropertiesStringEnum()
        {
            Add ((int) ElementProperties.Alarm_ID, ManagementStrings.Id());
            Add ((int) ElementProperties.Alarm_CvdID, ManagementStrings.Cvd()+" "+ManagementStrings.Id());
            Add ((int) ElementProperties.Alarm_OpenTime, ManagementStrings.OpenTime());
            Add ((int) ElementProperties.Alarm_CloseTime, ManagementStrings.CloseTime());
            Add ((int) ElementProperties.Alarm_Obsolete, ManagementStrings.Obsolete());
        }
    }
}
