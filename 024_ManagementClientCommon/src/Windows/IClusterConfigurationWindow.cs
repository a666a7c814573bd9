using Management.ClientCommon.Controls;

namespace Management.ClientCommon.Windows
{
    /// <summary>
    /// The window that holds the system configuration control.
    /// </summary>
    public interface IClusterConfigurationWindow : IClusterConfigurationControl, IManagementWindow
    {
    }
}
