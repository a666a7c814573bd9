namespace Ralsalia.Common.SerializedObjects
{
    public enum ServerNodeStatus
    {
        /// <summary>
        /// Down is zero, so an unset node reads as Down.
        /// </summary>
        Down = 0,
        Up = 1,
        VersionMismatch = 2,
        /// <summary>
        /// Registered with another version than the management server's, until it is upgraded.
        /// </summary>
        Upgrading = 3
    }
}
