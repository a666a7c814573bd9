using System.IO;

namespace Web.Management.Core.Utils
{
    /// <summary>
    /// Reads a USMT store file in the chunks the import sends to the management server.
    /// </summary>
    public static class UsmtUtils
    {
        public const int ChunkSize = 1048576;

        /// <summary>
        /// The next chunk of the stream: up to ChunkSize bytes from its position, fewer at its end.
        /// </summary>
        public static byte[] ReadData(Stream stream)
        {
            var buffer = new byte[ChunkSize];
            int read = 0, n;
            while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += n;
            }
            if (read < buffer.Length)
            {
                var chunk = new byte[read];
                System.Array.Copy(buffer, chunk, read);
                return chunk;
            }
            return buffer;
        }
    }
}
