using Management.ClientCommon;
using Microsoft.ManagementConsole;

namespace Ralsalia.Management.Adapters
{
    /// <summary>
    /// Exposes an MMC ActionGroup to the shared client code as an IClientActionGroup.
    /// </summary>
    public class MmcActionGroupAdapter : IClientActionGroup
    {
        private readonly ActionGroup group;

        public MmcActionGroupAdapter(ActionGroup group)
        {
            this.group = group;
        }

        public void AddAction(IClientAction action)
        {
            group.Items.Add(((MmcSyncActionAdapter)action).Action);
        }

        public void AddSeperator()
        {
            group.Items.Add(new ActionSeparator());
        }

        public object InternalActionGroup
        {
            get { return group; }
        }
    }
}
