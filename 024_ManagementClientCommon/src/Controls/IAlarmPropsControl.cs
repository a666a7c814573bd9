/*
 * Write-only view contract through which a presenter hands over an alarm to display.
 */
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    public interface IAlarmPropsControl
    {
        AlarmInfo Alarm { set; }
    }
}
