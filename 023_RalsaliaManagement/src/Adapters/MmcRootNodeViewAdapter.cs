/*
 * Adapts an MMC message view to the shared RootNodeView logic. The constructor builds that view
 * with this adapter as its environment and the snap-in cast to IManagementSnapin.
 * AddTreeViewNodeAction puts a sync action in the actions pane and returns it wrapped, and
 * OnSyncAction hands each triggered action back to the view.
 */
using Microsoft.ManagementConsole;
using Ralsalia.Management.ClientLogic.Views;
using Management.ClientCommon;
using System;

namespace Ralsalia.Management.Adapters
{
    public class MmcRootNodeViewAdapter : MessageView, IRootNodeViewEnvironment
    {
        readonly RootNodeView rootNodeView;

        public MmcRootNodeViewAdapter()
        {
            rootNodeView = new RootNodeView(this, (IManagementSnapin)(this.SnapIn));
        }

        public IClientAction AddTreeViewNodeAction(string name, string description, Action raiser)
        {
            var syncAction = new SyncAction(name, description, -1, raiser);
            ActionsPaneItems.Add((ActionsPaneItem)syncAction);
            return new MmcSyncActionAdapter(syncAction);
        }

        protected override void OnSyncAction(Microsoft.ManagementConsole.SyncAction action, SyncStatus status)
        {
            base.OnSyncAction(action, status);
            // The base handler runs first, then the action's Tag is cast to Action; a Tag holding
            // anything other than an Action makes this cast throw.
            rootNodeView.OnSyncAction((Action)action.Tag);
        }
    }
}
