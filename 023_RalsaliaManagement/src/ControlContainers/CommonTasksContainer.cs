using Management.ClientCommon;

namespace Ralsalia.Management.ControlContainers
{
    /// <summary>
    /// Hosts the WPF common tasks control in the console's result pane, filling it.
    /// </summary>
    public class CommonTasksContainer : ElementHostContainer
    {
        public CommonTasksContainer()
            : base(ClientEnvironment.FormFactory.CreateCommonTasksControl())
        {
        }
    }
}
