using Management.ClientCommon;

namespace Ralsalia.Management.ControlContainers
{
    /// <summary>
    /// Hosts the WPF browser control of the getting-started page in the console's result pane, filling it.
    /// </summary>
    public class BrowserContainer : ElementHostContainer
    {
        public BrowserContainer()
            : base(ClientEnvironment.FormFactory.CreateBrowserControl())
        {
        }
    }
}
