using System;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Stand-in: the encoding of mail archive (PST) data blocks needs the archive format's byte
    /// permutation tables, which neither this source nor a served package holds. Encoding and
    /// decoding therefore refuse; they are reached only with intraPstDedup on (off by default),
    /// when the parts of a split archive are read or written.
    /// </summary>
    public static class PstDataEncoder
    {
        public static void EncryptDataBlocks(byte[] buffer)
        {
            throw new NotSupportedException("PST data block encoding is not available");
        }

        public static void DecryptDataBlocks(byte[] buffer)
        {
            throw new NotSupportedException("PST data block decoding is not available");
        }
    }
}
