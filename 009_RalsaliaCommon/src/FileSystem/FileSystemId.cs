namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// Identifies a file system, so caches keyed by path can tell apart equal paths of different
    /// file systems. Ids are equal when their numbers are.
    /// </summary>
    public sealed class FileSystemId
    {
        public static readonly FileSystemId Undefined = new FileSystemId(0);

        private readonly long id;

        public FileSystemId(long id)
        {
            this.id = id;
        }

        /// <summary>
        /// The file system of one image's staging area; equal image infos give equal ids.
        /// </summary>
        public FileSystemId(Ralsalia.Common.SerializedObjects.ImageInfo imageInfo)
            : this(imageInfo.GetHashCode())
        {
        }

        public long Id
        {
            get { return id; }
        }

        public override bool Equals(object obj)
        {
            FileSystemId other = obj as FileSystemId;
            return other != null && other.id == id;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public override string ToString()
        {
            return id.ToString();
        }
    }
}
