using Management.ClientCommon;

namespace Ralsalia.Management.ControlContainers
{
    /// <summary>
    /// Hosts the WPF layer deployment control in the console's result pane, filling it.
    /// </summary>
    public class BIDeploymentContainer : ElementHostContainer
    {
        public BIDeploymentContainer()
            : base(ClientEnvironment.FormFactory.CreateBiDeploymentControl())
        {
        }
    }
}
