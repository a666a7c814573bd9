using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;

namespace Ralsalia.Management.ControlContainers
{
    /// <summary>
    /// Hosts the WPF layer deployment control in the console's result pane, filling it.
    /// </summary>
    public class BIDeploymentContainer : UserControl, IViewContainer
    {
        private readonly IBIDeploymentControl control;
        private ElementHost elementHost;

        public BIDeploymentContainer()
        {
            control = ClientEnvironment.FormFactory.CreateBiDeploymentControl();
            elementHost = new ElementHost { Dock = DockStyle.Fill, Child = (System.Windows.UIElement)control };
            Controls.Add(elementHost);
            Dock = DockStyle.Fill;
        }

        public global::Management.ClientCommon.IContainerControl ContainerControl
        {
            get { return control; }
        }

        public void Close()
        {
            elementHost.Dispose();
            elementHost = null;
        }
    }
}
