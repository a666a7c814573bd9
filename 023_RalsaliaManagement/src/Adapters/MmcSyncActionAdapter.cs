using Management.ClientCommon;
using Microsoft.ManagementConsole;

namespace Ralsalia.Management.Adapters
{
    /// <summary>
    /// Exposes an MMC SyncAction to the shared client code as an IClientAction.
    /// </summary>
    public class MmcSyncActionAdapter : IClientAction
    {
        private readonly SyncAction action;

        public MmcSyncActionAdapter(SyncAction action)
        {
            this.action = action;
        }

        public SyncAction Action
        {
            get { return action; }
        }

        public bool Enabled
        {
            get { return action.Enabled; }
            set { action.Enabled = value; }
        }

        public bool Visible
        {
            set { action.Visible = value; }
        }
    }
}
