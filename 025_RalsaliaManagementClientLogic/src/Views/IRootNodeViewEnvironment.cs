using System;
using Management.ClientCommon;
using Management.ClientCommon.Windows;
using Management.ClientCommon.Views;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// This interface describes the requiement from management client form to the root node view.
    /// </summary>
    public interface IRootNodeViewEnvironment
    {
        /// <summary>
        /// Adds an action to menu for the tree view part.
        /// </summary>
        /// <param name="name">The action name.</param>
        /// <param name="description">The action description.</param>
        /// <param name="raiser">The action to execute.</param>
        /// <returns>The tree view client action object which interacts with the UI action creation.</returns>
        IClientAction AddTreeViewNodeAction(string name, string description, Action raiser);
    }
}
