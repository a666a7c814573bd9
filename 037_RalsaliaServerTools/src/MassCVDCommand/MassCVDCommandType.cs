namespace Ralsalia.Server.Tools.MassCVDCommand
{
    /// <summary>
    /// The command that MassCVDCommand runs on each CVD of its list; None until -commandtype is parsed.
    /// </summary>
    public enum MassCVDCommandType
    {
        None,
        DeleteCVD,
        ArchiveCVD,
        DeleteArchive
    }
}
