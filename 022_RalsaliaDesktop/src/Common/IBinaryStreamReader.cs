using System;
using System.IO;

namespace Ralsalia.Desktop.Common
{
    public interface IBinaryStreamReader : IDisposable
    {
        /// <summary>
        /// Reads the next 4 bytes as a signed 32-bit integer.
        /// </summary>
        int ReadInt32();

        /// <summary>
        /// Reads the next 8 bytes as a long
        /// </summary>
        long ReadInt64();

        /// <summary>
        /// Reads 4 bytes as a UInt32
        /// </summary>
        uint ReadUInt32();

        /// <summary>
        /// Reads the next 8 bytes as an unsigned 64-bit integer.
        /// </summary>
        ulong ReadUInt64();

        /// <summary>
        /// Reads the next 2 bytes as a 16bit unsigned int
        /// </summary>
        ushort ReadUInt16();

        Byte[] ReadBytes(int count);

        /// <summary>
        /// Returns the next character without advancing the position.
        /// </summary>
        int PeekChar();

        /// <summary>
        /// Despite its name, offset is the seek origin, and position is relative to it.
        /// </summary>
        long SeekTo(long position, SeekOrigin offset);

        bool IsEndOfFile();

        /// <summary>
        /// reads all the bytes and returns them as an array of bytes
        /// the inner position counter will not reset to the beginning
        /// of the stream, so the next read operation returns EOF.
        /// </summary>
        Byte[] ReadAllBytes();

        /// <summary>
        /// The total stream length, independent of the current position.
        /// </summary>
        Int64 Length { get; }
    }
}
