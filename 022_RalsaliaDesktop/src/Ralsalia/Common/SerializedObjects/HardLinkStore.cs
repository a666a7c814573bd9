namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// The hard links of a volume set, as stored in hardLinkStore.xml of a CVD or base image.
    /// </summary>
    public class HardLinkStore
    {
        /// <summary>
        /// One entry per volume; null when the store holds no volume.
        /// </summary>
        public VolumeMapType[] Volume { get; set; }
    }

    /// <summary>
    /// The hard-link groups of one volume, keyed by the volume letter.
    /// </summary>
    public class VolumeMapType
    {
        public string Volume { get; set; }

        public IndexMapType[] IndexMap { get; set; }
    }

    /// <summary>
    /// One hard-link group: the file index the names share, and every path of the group.
    /// </summary>
    public class IndexMapType
    {
        public long FileIndex { get; set; }

        public string[] Path { get; set; }
    }
}
