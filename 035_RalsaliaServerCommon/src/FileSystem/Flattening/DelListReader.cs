using System;
using System.IO;
using System.Text;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    /// <summary>
    /// Reads a deletion list: one path a record, each a UTF-8 line ending in '\n'; an empty line
    /// ends a finished list (DeleteMarker.MarkFinalize writes it). A list that ends without it, or
    /// inside a record, was cut short while it was written: it reads as corrupted, and the paths
    /// before the cut are still returned.
    /// </summary>
    public class DelListReader : IDelListReader, IDisposable
    {
        public const byte RecordEnd = (byte)'\n';

        private readonly IFileStream stream;
        private readonly byte[] buffer = new byte[64 * 1024];
        private int count;
        private int position;
        private bool finished;

        public DelListReader(IFileStream stream)
        {
            this.stream = stream;
        }

        public bool IsCorrupted { get; private set; }

        /// <summary>
        /// The next path, or null at the end of the list (a missing list has none).
        /// </summary>
        public string ReadNextPath()
        {
            if (finished || stream == null)
            {
                return null;
            }
            var record = new MemoryStream();
            while (true)
            {
                if (position == count)
                {
                    count = stream.Read(buffer, 0, buffer.Length);
                    position = 0;
                    if (count <= 0)
                    {
                        // The end of the stream before the closing empty line.
                        finished = true;
                        IsCorrupted = true;
                        return null;
                    }
                }
                byte b = buffer[position++];
                if (b != RecordEnd)
                {
                    record.WriteByte(b);
                    continue;
                }
                if (record.Length == 0)
                {
                    finished = true;
                    return null;
                }
                return Encoding.UTF8.GetString(record.ToArray());
            }
        }

        public void Dispose()
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }
    }
}
