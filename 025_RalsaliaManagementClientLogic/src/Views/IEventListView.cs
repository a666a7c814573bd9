using System;
using Management.ClientCommon.Views;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for the events page. Acknowledge, reinstate and delete carry the selected
    /// events. DeleteAllAction and DeleteAllAckAction carry nothing, because they apply to the
    /// whole store and not to the selection. ShowConfirmActionMessage takes the
    /// EventListViewActions value, so each action can show its own wording. GoToCvdAction passes a
    /// PvdId, not an event.
    /// </summary>
    public interface IEventListView : ITreeNodeListView<EventInfo>
    {
        /// <summary>
        /// Occurs when the acknowledge toggle button or menu item is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<EventInfo>> AcknowledgeAction;

        /// <summary>
        /// Occurs when the reinstate toggle button or menu item is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<EventInfo>> ReinstateAction;

        /// <summary>
        /// Occurs when the delete toggle button or menu item is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<EventInfo>> DeleteAction;

        /// <summary>
        /// Occurs when the delete all button is clicked.
        /// </summary>
        event Action DeleteAllAction;

        /// <summary>
        /// Occurs when the delete all ack button is clicked.
        /// </summary>
        event Action DeleteAllAckAction;

        /// <summary>
        /// Occurs when show properties button is clicked
        /// </summary>
        event Action<EventInfo> ShowPropertiesAction;

        /// <summary>
        /// Shows event list confirm dialog message by action type.
        /// </summary>
        /// <param name="action">The action type.</param>
        /// <returns>True if the action approved, False otherwise.</returns>
        bool ShowConfirmActionMessage(EventListViewActions action);

        /// <summary>
        /// Shows a popup window with the event details, and all available data.
        /// </summary>
        /// <param name="evnt"><see cref="EventInfo"/> object.</param>
        /// <param name="description">The event description message.</param>
        void ShowEventDescription(EventInfo evnt, string description);

        /// <summary>
        /// Occurs when the Go to CVD toggle button or menu item is clicked.
        /// </summary>
        event Action<PvdId> GoToCvdAction;
    }
}
