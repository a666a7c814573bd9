/*
 * Keeps a bit array indexed by the leading bitsToRemember bits of a signature, so each signature
 * maps to one bit that can be set, cleared or tested. Signatures with the same leading bits share
 * a bit, so a set bit only says that some signature with that prefix was set. Every access locks
 * the instance through MethodImplOptions.Synchronized, because Set and Clear rewrite a whole byte
 * whose other bits belong to neighbouring indices.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
    public class NegativeTable : INegativeTable
    {
        private const int BitsInByte = 8;
        private const int BitsForByte = 3;      // 2^3 = 8
        private readonly int bitsToRemember;
        private readonly byte[] buffer;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(NegativeTable));

        public NegativeTable(int bitsToRemember)
        {
            if (bitsToRemember >= 32 || bitsToRemember <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    "bitsToRemember", "Bits to remember must be between 0 and 32 (excluding).");
            }

            this.bitsToRemember = bitsToRemember;
            var byteCount = 1;
            // One bit per possible index: 2^bitsToRemember bits need 2^(bitsToRemember - 3) bytes,
            // so 20 bits give 2^17 = 131072 bytes. Below 3 bits the index is at most 3 and fits in
            // the single default byte.
            if (bitsToRemember >= BitsForByte)
            {
                var shift = bitsToRemember - BitsForByte;
                byteCount = 1 << shift;
                logger.InfoFormat("The cache negative table is initialized with 2^{0}={1} bytes",
                                  shift, StringUtils.FormatNumber(byteCount));
            }

            buffer = new byte[byteCount];
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Set(Signature signature)
        {
            var bitIndex = ExtractBitIndex(signature);
            // The upper bits of the index pick the byte and the low three bits pick the bit within
            // it.
            var byteIndex = (bitIndex >> BitsForByte);
            var bits = buffer[byteIndex];
            bitIndex &= (BitsInByte - 1);
            var posVal = (byte)(1 << bitIndex);
            bits = (byte)(bits | posVal);
            buffer[byteIndex] = bits;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Clear(Signature signature)
        {
            var bitIndex = ExtractBitIndex(signature);
            var byteIndex = (bitIndex >> BitsForByte);
            var bits = buffer[byteIndex];
            bitIndex &= (BitsInByte - 1);
            var posVal = (byte)~(1 << bitIndex);
            bits = (byte)(bits & posVal);
            buffer[byteIndex] = bits;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void ClearAll()
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = 0;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public bool Test(Signature signature)
        {
            var bitIndex = ExtractBitIndex(signature);
            var byteIndex = (bitIndex >> BitsForByte);
            var bits = buffer[byteIndex];
            bitIndex &= (BitsInByte - 1);
            var posVal = (byte)(1 << bitIndex);
            return (bits & posVal) != 0;
        }

        /// <summary>
        /// Reads the first bitsToRemember bits of the signature bytes, most significant first.
        /// Example with 12 bits: bytes 171 and 205 give 171, then (171 &lt;&lt; 4) | (205 &gt;&gt;
        /// 4) = 2736 + 12 = 2748. Set maps that to byte 343, bit 4.
        /// </summary>
        private int ExtractBitIndex(Signature signature)
        {
            var byteIndex = 0;
            var ind = 0;
            var bytes = signature.Bytes;
            var bits = bitsToRemember;
            while (bits >= BitsInByte)
            {
                byteIndex <<= BitsInByte;
                byteIndex |= bytes[ind++];
                bits -= BitsInByte;
            }

            if (bits > 0)
            {
                byteIndex <<= bits;
                byteIndex |= bytes[ind] >> (BitsInByte - bits);
            }

            return byteIndex;
        }
    }
}
