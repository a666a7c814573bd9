using System.IO;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Reads the whole of another reader into memory at once, then serves every read from there;
    /// the other reader is disposed at once.
    /// </summary>
    public class BufferedBinaryStreamReader : RealBinaryStreamReader
    {
        public BufferedBinaryStreamReader(IBinaryStreamReader source)
            : base(new MemoryStream(ReadAndDispose(source), false))
        {
        }

        private static byte[] ReadAndDispose(IBinaryStreamReader source)
        {
            using (source)
            {
                return source.ReadAllBytes();
            }
        }
    }
}
