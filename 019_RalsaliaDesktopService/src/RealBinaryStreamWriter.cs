using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// IBinaryStreamWriter over a file, opened by path or from an open file handle.
    /// </summary>
    public class RealBinaryStreamWriter : IBinaryStreamWriter
    {
        private readonly BinaryWriter writer;

        public RealBinaryStreamWriter(string path, bool toAppend)
        {
            writer = new BinaryWriter(new FileStream(path, toAppend ? FileMode.Append : FileMode.Create, FileAccess.Write));
        }

        public RealBinaryStreamWriter(SafeFileHandle handle)
        {
            writer = new BinaryWriter(new FileStream(handle, FileAccess.Write));
        }

        public void Write(Byte[] bytes)
        {
            writer.Write(bytes);
        }

        public void Flush()
        {
            writer.Flush();
        }

        public void Dispose()
        {
            writer.Close();
        }
    }
}
