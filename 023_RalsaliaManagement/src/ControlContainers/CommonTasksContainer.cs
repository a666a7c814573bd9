using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Management.ClientCommon;
using Management.ClientCommon.Controls;

namespace Ralsalia.Management.ControlContainers
{
    /// <summary>
    /// Hosts the WPF common tasks control in the console's result pane, filling it.
    /// </summary>
    public class CommonTasksContainer : UserControl, IViewContainer
    {
        private readonly ICommonTasksControl control;
        private ElementHost elementHost;

        public CommonTasksContainer()
        {
            control = ClientEnvironment.FormFactory.CreateCommonTasksControl();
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
