/*
 * Wraps a WPF MenuItem so it serves both as a single client action and as a group that nests other
 * actions as submenu items.
 */
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon;

namespace Management.Wpf
{
    public class WpfAction : IClientAction, IClientActionGroup
    {
        private readonly MenuItem menuItem;

        public WpfAction(MenuItem item)
        {
            this.menuItem = item;
        }

        public bool Enabled
        {
            get { return this.menuItem.IsEnabled; }
            set { this.menuItem.IsEnabled = value; }
        }

        public bool Visible
        {
            // False collapses the item so it takes no space in the menu, rather than only hiding
            // it.
            set { this.menuItem.Visibility = value ? 
                 Visibility.Visible : Visibility.Collapsed; }
        }

        public MenuItem InternalAction
        {
            get { return this.menuItem; }
        }

        public void AddAction(IClientAction action)
        {
            // Only WpfAction instances are accepted; any other IClientAction fails this cast with
            // an InvalidCastException.
            MenuItem item = (((WpfAction)action).InternalAction);
            this.menuItem.Items.Add(item);
        }

        public void AddSeperator()
        {
            this.menuItem.Items.Add(new Separator());
        }

        public object InternalActionGroup
        {
            get { return this.menuItem; }
        }
    }
}
