namespace Ralsalia.Server.Common.Enums
{
    /// <summary>
    /// Represents direction in linked-list-like structure.
    /// </summary>
    public enum LinkDirection
    {
        /// <summary>
        /// Specifies linked-list-like structure ascent. 
        /// </summary>
        Incoming,

        /// <summary>
        /// Specifies linked-list-like structure descent.
        /// </summary>
        Outgoing
    }
}
