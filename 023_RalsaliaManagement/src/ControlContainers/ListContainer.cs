using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Management.ClientCommon;
using Management.ClientCommon.Controls;

namespace Ralsalia.Management.ControlContainers
{
    /// <summary>
    /// Hosts the WPF list control in the console's result pane, filling it.
    /// </summary>
    public class ListContainer : UserControl, IViewContainer
    {
        private readonly IDataListContainerControl control;
        private ElementHost elementHost;

        public ListContainer()
        {
            control = ClientEnvironment.FormFactory.CreateDataListControl();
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
