using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace Ralsalia.Management.ControlContainers
{
    /// <summary>
    /// Hosts one WPF control of the console in the result pane, filling it; the containers below
    /// differ only in the control they host.
    /// </summary>
    public abstract class ElementHostContainer : UserControl, IViewContainer
    {
        private readonly global::Management.ClientCommon.IContainerControl control;
        private ElementHost elementHost;

        protected ElementHostContainer(global::Management.ClientCommon.IContainerControl control)
        {
            this.control = control;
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
