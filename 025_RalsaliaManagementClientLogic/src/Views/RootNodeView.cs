/*
 * Gives the root tree node two actions for adding a management server: one runs an initialization
 * wizard for a typed address, the other connects straight to localhost. Both actions are
 * registered in the constructor and enabled again each time OnShow runs.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class RootNodeView
    {
        public RootNodeView(IRootNodeViewEnvironment environment, IManagementSnapin snapin)
        {
            this.snapin = snapin;
            addServerAction = environment.AddTreeViewNodeAction(ManagementStrings.AddSystem() + "...",
                ManagementStrings.AddSystem(), OnAddServerAction);
            addLocalHostServerAction = environment.AddTreeViewNodeAction(ManagementStrings.AddLocalHostSystem(),
                ManagementStrings.AddLocalHostSystem(), OnAddLocalHostServerAction);
        }

        private IInitializationWindow CreateInitializationWizard()
        {
            return new InitializationWizardProxy(snapin);
        }

        public string ServerIp { get; private set; }

        private readonly IManagementSnapin snapin;
        private readonly IClientAction addServerAction;
        private readonly IClientAction addLocalHostServerAction;

        public void OnShow()
        {
            addServerAction.Enabled = true;
            addLocalHostServerAction.Enabled = true;
        }

        private void OnAddServerAction()
        {
            IInitializationWindow wizard = CreateInitializationWizard();
            // The dialog is shown on the proxy's inner window; the address is read and trimmed
            // afterwards whatever the result, so ServerIp changes even when the result is not
            // true.
            var result = snapin.ShowDialog(((InitializationWizardProxy)wizard).window);
            ServerIp = wizard.ServerIP.Trim();
            // Only a true result initializes the server; false or null stops here.
            if ((result == true))
            {
                snapin.InitServer(ServerIp);
            }
        }
        private void OnAddLocalHostServerAction()
        {
            snapin.InitServer("localhost");
        }
        public void OnSyncAction(System.Action action)
        {
            // A null action is ignored.
            if (action != null)
                action();
        }
    }
}
