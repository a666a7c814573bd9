using System;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Tools.Analysis
{
    /// <summary>
    /// One record of a SIS transaction (reference count) log: the entry's signature, as its 16
    /// bytes, followed by the change to its reference count as a 4-byte integer.
    /// </summary>
    public class RefCountLogEntry
    {
        public const int Size = Signature.Length + sizeof(int);

        public Signature Signature { get; private set; }

        public int CurrentOp { get; private set; }

        /// <summary>
        /// Reads the next record; null at the end of the log or at a record cut short.
        /// </summary>
        public static RefCountLogEntry ParseFromStream(IBufferedFileStream stream)
        {
            var buffer = new byte[Size];
            int read = 0;
            int count;
            while (read < Size && (count = stream.Read(buffer, read, Size - read)) > 0)
            {
                read += count;
            }
            if (read < Size)
            {
                return null;
            }
            return new RefCountLogEntry { Signature = new Signature(buffer), CurrentOp = BitConverter.ToInt32(buffer, Signature.Length) };
        }
    }
}
