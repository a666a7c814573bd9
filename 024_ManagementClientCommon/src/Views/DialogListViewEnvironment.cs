/*
 * Plain settable IManagementViewEnvironment for dialogs, holding the server IP, container control
 * and snapin with no checks on assignment.
 */
using Management.ClientCommon.Views;
namespace Management.ClientCommon.Views
{
    public class DialogListViewEnvironment : IManagementViewEnvironment
    {
        public string ServerIP
        {
            get;
            set;
        }

        public IContainerControl ContainerControl
        {
            get;
            set;
        }

        public IManagementSnapin Snapin
        {
            get;
            set;
        }
    }
}
