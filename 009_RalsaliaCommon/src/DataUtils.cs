namespace Ralsalia.Common
{
    /// <summary>
    /// Reads and writes little-endian words (2 bytes), dwords (4) and qwords (8) in byte arrays,
    /// the byte order of the binary formats (manifests, caches).
    /// </summary>
    public static class DataUtils
    {
        /// <summary>
        /// Copies the source stream from its current position to its end into the destination.
        /// </summary>
        public static void CopyContent(FileSystem.IFileStream source, FileSystem.IFileStream destination)
        {
            var buffer = new byte[65536];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// As CopyContent, stopping between chunks when the queue status asks the task to stop.
        /// </summary>
        public static void CopyContent(FileSystem.IFileStream source, FileSystem.IFileStream destination, IQueueStatus queueStatus)
        {
            var buffer = new byte[65536];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                queueStatus.ThrowIfShouldStop();
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Appends the source stream, from its current position to its end, to the list.
        /// </summary>
        public static void CopyContentToByteList(System.Collections.Generic.List<byte> destination, FileSystem.IFileStream source)
        {
            var buffer = new byte[65536];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.AddRange(new System.ArraySegment<byte>(buffer, 0, read));
            }
        }

        public static ushort ReadWord(byte[] bytes, int index)
        {
            return (ushort)(bytes[index] | bytes[index + 1] << 8);
        }

        public static int ReadDword(byte[] bytes, int index)
        {
            return bytes[index] | bytes[index + 1] << 8 | bytes[index + 2] << 16 | bytes[index + 3] << 24;
        }

        public static long ReadQword(byte[] bytes, int index)
        {
            return (uint)ReadDword(bytes, index) | (long)ReadDword(bytes, index + 4) << 32;
        }

        public static void WriteWord(ushort value, byte[] bytes, int index)
        {
            bytes[index] = (byte)value;
            bytes[index + 1] = (byte)(value >> 8);
        }

        public static void WriteDword(int value, byte[] bytes, int index)
        {
            for (int i = 0; i < 4; i++)
            {
                bytes[index + i] = (byte)(value >> (8 * i));
            }
        }

        public static void WriteDword(uint value, byte[] bytes, int index)
        {
            WriteDword((int)value, bytes, index);
        }

        public static void WriteQword(long value, byte[] bytes, int index)
        {
            WriteDword((int)value, bytes, index);
            WriteDword((int)(value >> 32), bytes, index + 4);
        }
    }
}
