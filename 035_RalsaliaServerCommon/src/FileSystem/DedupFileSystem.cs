using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// The volume's single-instance store: each data entry is kept once, under its signature, as
    /// "SIS\&lt;2 hex&gt;\&lt;2 hex&gt;\&lt;28 hex&gt;", behind a <see cref="SisHeader"/>.
    /// </summary>
    public class DedupFileSystem
    {
        public const string SisRoot = "SIS";

        public static string GetSisPath(Signature signature)
        {
            string hex = signature.ToString();
            return SisRoot + "\\" + hex.Substring(0, 2) + "\\" + hex.Substring(2, 2) + "\\" + hex.Substring(4);
        }

        /// <summary>
        /// Reads the header at the stream's position (its start for an entry just opened).
        /// </summary>
        public static SisHeader ReadHeader(IFileStream stream)
        {
            var bytes = new byte[SisHeader.Size];
            int read = 0;
            while (read < bytes.Length)
            {
                int count = stream.Read(bytes, read, bytes.Length - read);
                if (count <= 0)
                {
                    break;
                }
                read += count;
            }
            return SisHeader.FromByteArray(bytes);
        }
    }
}
