using Ralsalia.Management.Common;

namespace Management.ClientCommon.Windows
{
    /// <summary>
    /// The alarm properties window, filled once its alarm has been fetched.
    /// </summary>
    public interface IAlarmPropsWindow : IManagementWindow
    {
        void SetAlarmInfo(AlarmInfo alarm);
    }
}
