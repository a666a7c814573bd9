namespace Web.Management.Models.Devices.Ver2_0
{
    /// <summary>
    /// The id that stands for "none" in the drivers pages: no folder chosen (the "All" folder,
    /// whose FolderId is unset) and no profile (an unset ProfileId).
    /// </summary>
    public enum InvalidIds
    {
        Folder = 0,
        Profile = 0
    }
}
