namespace Management.ClientCommon.Windows
{
    /// <summary>
    /// Mode enumeration.
    /// </summary>
    public enum PolicyWindowMode
    {
        /// <summary>
        /// Add, Edit and Show; Show is view-only.
        /// </summary>
        Add,
        Edit,
        Show
    }

}
