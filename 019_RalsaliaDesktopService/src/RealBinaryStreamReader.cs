using System;
using System.IO;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// IBinaryStreamReader over a file or a part of a byte array.
    /// </summary>
    public class RealBinaryStreamReader : IBinaryStreamReader
    {
        private readonly BinaryReader reader;

        public RealBinaryStreamReader(string path)
            : this(path, Win32Defs.FILE_SHARE.FILE_SHARE_READ)
        {
        }

        public RealBinaryStreamReader(string path, Win32Defs.FILE_SHARE share)
        {
            reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, (FileShare)share));
        }

        public RealBinaryStreamReader(byte[] buffer, int offset, int count)
            : this(new MemoryStream(buffer, offset, count, false))
        {
        }

        protected RealBinaryStreamReader(Stream stream)
        {
            reader = new BinaryReader(stream);
        }

        public int ReadInt32() { return reader.ReadInt32(); }
        public long ReadInt64() { return reader.ReadInt64(); }
        public uint ReadUInt32() { return reader.ReadUInt32(); }
        public ulong ReadUInt64() { return reader.ReadUInt64(); }
        public ushort ReadUInt16() { return reader.ReadUInt16(); }
        public Byte[] ReadBytes(int count) { return reader.ReadBytes(count); }
        public int PeekChar() { return reader.PeekChar(); }

        public long SeekTo(long position, SeekOrigin offset)
        {
            return reader.BaseStream.Seek(position, offset);
        }

        public bool IsEndOfFile()
        {
            return reader.BaseStream.Position >= reader.BaseStream.Length;
        }

        /// <summary>
        /// The bytes from the current position to the end.
        /// </summary>
        public Byte[] ReadAllBytes()
        {
            return reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
        }

        public Int64 Length
        {
            get { return reader.BaseStream.Length; }
        }

        public void Dispose()
        {
            reader.Close();
        }
    }
}
