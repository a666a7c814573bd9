/*
 * Names the value type of a report parameter: boolean, date-time, integer, float or string.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    public enum ReportingParameterType
    {
        Boolean = 0,
        DateTime = 1,
        Integer = 2,
        Float = 3,
        String = 4
    }
}
