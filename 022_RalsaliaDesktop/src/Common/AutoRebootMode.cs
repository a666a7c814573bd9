namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// The desktop activation auto reboot decision
    /// </summary>
    public enum AutoRebootMode
    {
        /// <summary>
        /// Automatically reboot after applying activation
        /// </summary>
        Enabled,

        /// <summary>
        /// Don't reboot automatically after applying activation. To apply the activation, a manual reboot is required.
        /// </summary>
        Disabled,

        /// <summary>
        /// Automatically reboot when the user log off applying activation
        /// </summary>
        OnLogoff,
    }
}
