/*
 * Pairs a path with a 64-bit index. Serialize writes a byte-length prefix, the UTF-16 path bytes
 * and the index, and Deserialize reads the same three fields in the same order.
 */
namespace Ralsalia.Desktop.Service
{
    using System;

    using Ralsalia.Desktop.Common;

    public class OfflineFileIndex : IBinarySerializable
    {
        public OfflineFileIndex(string path, long index)
        {
            this.Path = path;
            this.Index = index;
        }

        public string Path { get; private set; }

        public long Index { get; private set; }

        public void Serialize(IBinaryStreamWriter writer)
        {
            // The prefix is Path.Length * 2, the UTF-16 byte count. For example, "ab" writes 4 and
            // then four path bytes.
            writer.Write(BitConverter.GetBytes(this.Path.Length * 2));
            writer.Write(System.Text.Encoding.Unicode.GetBytes(this.Path));
            writer.Write(BitConverter.GetBytes(this.Index));
        }

        public static OfflineFileIndex Deserialize(IBinaryStreamReader reader)
        {
            int pathLength = reader.ReadInt32();
            byte[] pathBytes = reader.ReadBytes(pathLength);
            string path = System.Text.Encoding.Unicode.GetString(pathBytes);
            long index = reader.ReadInt64();
            return new OfflineFileIndex(path, index);
        }
    }
}
