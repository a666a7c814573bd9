/*
 * Wraps an AlarmInfo by copying its fields into this serializable subclass. It adds
 * AlarmTypeString, which turns AlarmType into display text through AlarmTypeStringEnum.
 */
using System;
using Ralsalia.Management.Common;
using Ralsalia.Management.Common.DisplayEnum;

namespace Web.Management.Core.History
{
    /// <summary>
    /// This class is in charge of extend the AlarmInfo class
    /// </summary>
    [Serializable]
    public class AlarmInfoExt : AlarmInfo
    {
        /// <summary>
        /// Copies nine properties from info, and any other AlarmInfo members keep their defaults. A
        /// null info fails at the first read.
        /// </summary>
        public AlarmInfoExt(AlarmInfo info)
        {
            AlarmId = info.AlarmId;
            AlarmType = info.AlarmType;
            CloseReason = info.CloseReason;
            CloseTime = info.CloseTime;
            Description = info.Description;
            Details = info.Details;
            Obsolete = info.Obsolete;
            OpenTime = info.OpenTime;
            PvdId = info.PvdId;
        }
        
        public string AlarmTypeString
        {
            get
            {
                // Recomputed on each read: a fresh AlarmTypeStringEnum gets the code and returns
                // its display string, so nothing is cached here.
                var alarmType = new AlarmTypeStringEnum();
                alarmType.CodeValue = AlarmType;
                return alarmType.DisplayStringValue;
            }
        }
    }
}
