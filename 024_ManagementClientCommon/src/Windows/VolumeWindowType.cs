namespace Management.ClientCommon.Windows
{
    /// <summary>
    /// Volume windows operations types.
    /// </summary>
    public enum VolumeWindowType
    {
        /// <summary>
        /// Selects whether the volume window creates or modifies; Edit goes with a non-null
        /// VolumeId.
        /// </summary>
        Add,
        Edit
    }


}
