/*
 * Computes a rolling fingerprint over a 48-byte window. Each new byte shifts the value by one
 * byte, folds the overflowing bits back in with a fixed constant, and removes the byte that leaves
 * the window. A static constructor fills lookup tables once: eight tables that advance the value
 * by a whole 8-byte word, one that reduces the byte shifted out at the top, and one that cancels a
 * byte after 48 further shifts. The instance constructor seeds the value and the circular window
 * from the last 48 bytes of a range. Roll then slides the window one byte at a time, and the low
 * bits of the value are compared with a breakpoint.
 */
using System.Collections.Generic;

namespace Ralsalia.Net.FingerPrint {
    public class SimpleRabinFingerPrint : IFingerPrint {
        public const int MinBlockSize = 48;
        private const long Zero = 0;
        private const long InitialPoly = -4618801345804661373;
        private const int ByteShift = 8;
        private const int HighByteShift = 56;
        private const long Msb = -9223372036854775808;
        private const long Pt = -4618801345804661373;

        private static readonly long[] TA;
        private static readonly long[] TB;
        private static readonly long[] TC;
        private static readonly long[] TD;
        private static readonly long[] TE;
        private static readonly long[] TF;
        private static readonly long[] TG;
        private static readonly long[] TH;
        private static readonly long[] In;
        private static readonly long[] Out;

        /// <summary>
        /// Masks[i] has its lowest i+1 bits set: Masks[0] is 1, Masks[2] is 7, and Masks[63] has
        /// all 64 bits set.
        /// </summary>
        private static readonly long[] Masks;

        private long fp;
        /// <summary>
        /// Circular buffer of the bytes currently in the window; windowCursor points at the oldest
        /// one, which is the next to be replaced.
        /// </summary>
        private byte[] windowBytes = new byte[MinBlockSize];
        private int windowCursor;

        static SimpleRabinFingerPrint() {
            TA = new long[256];
            TB = new long[256];
            TC = new long[256];
            TD = new long[256];
            TE = new long[256];
            TF = new long[256];
            TG = new long[256];
            TH = new long[256];
            In = new long[256];
            Out = new long[256];
            Masks = new long[64];
            InitMasks();
            InitPolynoms();
            PrecalculateInBytes();
            PrecalculateOutBytes();
        }

        private static void InitMasks() {
            long mask = 0;
            for (int i = 0; i < Masks.Length; ++i) {
                mask = (mask << 1) | 1;
                Masks[i] = mask;
            }
        }

        private static void InitPolynoms() {
            for (long n = 0; n < 256; ++n) {
                // Each table is the previous one shifted 8 more bits with reduction. For a byte at
                // a given position of a 64-bit value (TH for the lowest, TA for the highest), the
                // matching table gives that byte's value after a 64-bit shift.
                TH[n] = multiT8(n << HighByteShift, InitialPoly);
                TG[n] = multiT8(TH[n], InitialPoly);
                TF[n] = multiT8(TG[n], InitialPoly);
                TE[n] = multiT8(TF[n], InitialPoly);
                TD[n] = multiT8(TE[n], InitialPoly);
                TC[n] = multiT8(TD[n], InitialPoly);
                TB[n] = multiT8(TC[n], InitialPoly);
                TA[n] = multiT8(TB[n], InitialPoly);
            }
        }

        private static void PrecalculateInBytes() {
            for (long n = 0; n < 256; n++) {
                // In[n] is byte n standing just past the top of the 64-bit value, shifted one bit
                // at a time and XORed with InitialPoly on each carried-out top bit; Roll XORs it
                // in to restore the byte its left shift drops.
                In[n] = n << HighByteShift;
                for (int count = (ByteShift - 1); count >= 0; --count) {
                    bool mxored = ((In[n] & Msb) == Msb);
                    In[n] <<= 1;
                    if (mxored) {
                        In[n] ^= InitialPoly;
                    }
                }
            }
        }

        private static void PrecalculateOutBytes() {
            for (long n = 0; n < 256; n++) {
                // Out[n] is byte n carried through MinBlockSize byte shifts, which is the weight a
                // byte has once 48 newer bytes have followed it; Roll XORs it in to cancel the
                // byte leaving the window.
                Out[n] = n;
                for (int count = 0; count < MinBlockSize; ++count) {
                    Out[n] = multiT8(Out[n], InitialPoly);
                }
            }
        }

        /// <summary>
        /// Shifts lword left 8 bits, one bit per step, and XORs in P whenever a set top bit is
        /// shifted out, so the result stays within 64 bits.
        /// </summary>
        private static long multiT8(long lword, long P) {
            long l = lword;
            for (int count = 0; count < ByteShift; ++count) {
                bool carry = ((l & Msb) == Msb);
                l <<= 1;
                if (carry) {
                    l ^= P;
                }
            }
            return l;
        }

        public SimpleRabinFingerPrint(IList<byte> data)
            : this(data, 0, data.Count) {
        }

        /// <summary>
        /// The range must hold at least MinBlockSize bytes, since start is offset + length - 48.
        /// For example, offset 0 and length 100 seed from bytes 52 to 99 in six 8-byte steps, and
        /// only those bytes affect the result.
        /// </summary>
        public SimpleRabinFingerPrint(IList<byte> data, int offset, int length) {
            // Initiate fp with last bytes
            int start = offset + length - MinBlockSize;
            int end = offset + length;
            for (int i = start; i < end; i += ByteShift) {
                long w = 0;
                for (int k = 0; k < ByteShift; k++) {
                    // Bytes are packed big-endian: data[i] lands in the top byte of w.
                    w = (w << ByteShift) | data[i + k];
                }

                int b1 = (int)(fp >> HighByteShift) & 0xff;
                int b2 = (int)(fp >> 48) & 0xff;
                int b3 = (int)(fp >> 40) & 0xff;
                int b4 = (int)(fp >> 32) & 0xff;
                int b5 = (int)(fp >> 24) & 0xff;
                int b6 = (int)(fp >> 16) & 0xff;
                int b7 = (int)(fp >> ByteShift) & 0xff;
                int b8 = (int)(fp) & 0xff;

                // The eight lookups shift the old fp left by 64 bits with reduction, and then the
                // next word is XORed in, one 8-byte step per loop pass.
                fp = w ^ TA[b1] ^ TB[b2] ^ TC[b3] ^ TD[b4] ^ TE[b5] ^ TF[b6] ^ TG[b7] ^ TH[b8];

                // Fill window
                for (int k = 0; k < ByteShift; k++) {
                    windowBytes[windowCursor] = data[i + k];
                    // After 48 bytes the cursor has wrapped back to 0, so the slot of the oldest
                    // window byte is the first one Roll overwrites.
                    windowCursor = windowCursor == windowBytes.Length - 1 ? 0 : windowCursor + 1;
                }
            }
        }

        public void Roll(byte nextByte) {
            long b = nextByte & 0xff;
            // The left shift drops the top byte, and In for that byte XORs its reduced value back
            // in; the new byte fills the low 8 bits.
            fp = (fp << ByteShift | b) ^ In[(fp >> HighByteShift) & 0xff];
            // Cancels the byte that entered 48 rolls earlier, so fp depends only on the last 48
            // bytes.
            fp = fp ^ Out[windowBytes[windowCursor] & 0xff];
            windowBytes[windowCursor] = nextByte;
            windowCursor = windowCursor == windowBytes.Length - 1 ? 0 : windowCursor + 1;
        }

        public long getLastNBits(int nbits) {
            // nbits must be 0 to 63, because it indexes Masks.
            return fp & Masks[nbits];
        }

        /// <summary>
        /// True when fp and breakpoint agree on the bits kept by Masks[nbits]; higher bits of
        /// breakpoint are ignored.
        /// </summary>
        public bool MatchesBreakpoint(long breakpoint, int nbits) {
            long tmp = getLastNBits(nbits);
            long tmp2 = breakpoint & Masks[nbits];
            return tmp == tmp2;
        }

        public bool Equals(SimpleRabinFingerPrint obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            // Two instances are equal when their fp values match, whatever their window contents
            // or cursor position.
            return obj.fp.Equals(fp);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            if (obj.GetType() != typeof(SimpleRabinFingerPrint)) {
                return false;
            }
            return Equals((SimpleRabinFingerPrint)obj);
        }

        public override int GetHashCode() {
            return fp.GetHashCode();
        }

        public override string ToString() {
            return fp.ToString();
        }
    }
}
