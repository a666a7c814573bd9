namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// One stretch of a file: where it starts and how many bytes it covers. The PST splitter
    /// describes each attachment, and the residue of a .pst, as a list of these.
    /// </summary>
    public class FileFragment
    {
        public long Offset { get; set; }
        public long Size { get; set; }
    }
}
