/*
 * Adapts a WPF ContextMenu to the client menu interface, adding wrapped menu items, groups and
 * separators directly to its item collection.
 */
using System.Windows.Controls;
using Management.ClientCommon;

namespace Management.Wpf
{
    public class WpfContextMenu : IClientContextMenu
    {
        private readonly ContextMenu contextMenu;

        public WpfContextMenu(ContextMenu contextMenu)
        {
            this.contextMenu = contextMenu;
        }

        public void AddAction(IClientAction action)
        {
            // Requires a WpfAction, since the underlying MenuItem is taken from it by cast.
            this.contextMenu.Items.Add(((WpfAction) action).InternalAction);
        }

        public void InsertAction(int index, IClientAction action)
        {
            this.contextMenu.Items.Insert(index, ((WpfAction) action).InternalAction);
        }

        public void AddActionGroup(IClientActionGroup group)
        {
            this.contextMenu.Items.Add(group.InternalActionGroup);
        }

        public bool Enabled
        {
            get { return this.contextMenu.IsEnabled; }
            set { this.contextMenu.IsEnabled = value; }
        }

        public ContextMenu InternalContextMenu
        {
            get { return this.contextMenu; }
        }

        public bool IsOpen
        {
            get { return this.contextMenu.IsOpen; }
        }

        /// <summary>
        /// Adds a separator only after a non-separator item: an empty menu gets nothing, items [A,
        /// B] get one appended, and [A, Separator] stays unchanged, so separators never lead or
        /// repeat through this method.
        /// </summary>
        public void AddSeparator()
        {
            int last = 0;
            if (this.contextMenu.Items != null && this.contextMenu.Items.Count > 0)
            {
                last = this.contextMenu.Items.Count - 1;
            }

            if (this.contextMenu.Items != null && this.contextMenu.Items.Count > 0 && 
                !(this.contextMenu.Items[last] is Separator))
            {
                this.contextMenu.Items.Add(new Separator());
            }
        }

        public void AddSeparator(int index)
        {
            // Unlike AddSeparator(), this inserts at the given position without checking the
            // neighbouring items.
            this.contextMenu.Items.Insert(index, new Separator());
        }
    }
}
