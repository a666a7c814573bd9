namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// One part of a split .pst (an attachment or the residue): its total size, the fragments of
    /// the .pst it is made of, and the data signature of those bytes.
    /// </summary>
    public class PstPartInfo
    {
        public long Size { get; set; }
        public FileFragment[] FileFragments { get; set; }
        public string DataSignature { get; set; }
    }

    /// <summary>
    /// A PstPartInfo with the manifest path it belongs to, the form in which the part map is
    /// stored as a CVD object (pstPartMap.xml).
    /// </summary>
    public class PathAndPstPartInfo
    {
        public string Path { get; set; }
        public PstPartInfo PstPartInfo { get; set; }
    }
}
