/*
 * Groups several client actions behind one action: setting Enabled pushes the value to every
 * member in list order, while reading it reports only the first member's state.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;

namespace Management.ClientCommon
{
    public class CompositeAction : IClientAction
    {
        private readonly IList<IClientAction> actions;

        public CompositeAction(IList<IClientAction> actions)
        {
            this.actions = actions;
        }

        public bool Enabled
        {
            get
            {
                // A null or empty list reads as disabled; otherwise the first action stands for
                // the whole group.
                return actions != null && actions.Count > 0 && actions[0].Enabled;
            }
            set
            {
                foreach (var action in actions)
                {
                    action.Enabled = value;
                }
            }
        }

        public bool Visible
        {
            set
            {

            }
        }
    }
}
