using Management.ClientCommon;

namespace Ralsalia.Management.ControlContainers
{
    /// <summary>
    /// Hosts the WPF list control in the console's result pane, filling it.
    /// </summary>
    public class ListContainer : ElementHostContainer
    {
        public ListContainer()
            : base(ClientEnvironment.FormFactory.CreateDataListControl())
        {
        }
    }
}
