namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// Actions of the policy list view.
    /// </summary>
    public enum PolicyListViewActions
    {
        /// <summary>
        /// Show policy action.
        /// </summary>
        ShowPolicy = 0,
        /// <summary>
        /// Add policy action.
        /// </summary>
        Add = 1,
        /// <summary>
        /// Remove policy action.
        /// </summary>
        Remove = 2,
    }

    /// <summary>
    /// Handles an add policy command with the policy data and name.
    /// </summary>
    public delegate void PolicyListViewAddCommandEventHandler(byte[] data, string name);

    /// <summary>
    /// Handles a policy list view event.
    /// </summary>
    public delegate void PolicyListViewEventHandler();
}
