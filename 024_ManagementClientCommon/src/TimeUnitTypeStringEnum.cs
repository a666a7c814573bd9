using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Display labels for the units of a restriction's server polling interval.
    /// </summary>
    [Serializable]
    public class TimeUnitTypeStringEnum : DisplayEnum<TimeUnit>
    {
        public TimeUnitTypeStringEnum()
        {
            Add(TimeUnit.Minutes, ManagementStrings.Minutes());
            Add(TimeUnit.Hours, ManagementStrings.Hours());
            Add(TimeUnit.Days, ManagementStrings.Days());
        }
    }
}
