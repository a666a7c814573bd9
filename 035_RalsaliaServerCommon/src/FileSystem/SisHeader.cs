using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// The 40-byte header at the start of a single-instance-store entry, little-endian:
    /// magic "MM" (0x4D4D) at 0, version at 2, header size at 4, flags at 6, reference count at 8,
    /// CVD hints at 12, data length at 16 and the data's signature at 24. A reference count of
    /// int.MaxValue marks an entry of the second generation, which is no longer counted.
    /// </summary>
    public class SisHeader
    {
        public const int Size = 40;
        public const ushort Magic = 0x4D4D;

        [Flags]
        public enum HeaderFlags : ushort
        {
            None = 0,
            PointTo_DiffFile = 1
        }

        /// <summary>
        /// What a reference comes from, given as a one-byte hint (for example derived from the
        /// CVD that refers to the entry).
        /// </summary>
        public class ContextHint
        {
            public ContextHint(byte hint)
            {
                Hint = hint;
            }

            public byte Hint { get; private set; }
        }

        /// <summary>
        /// Up to four different context hints an entry has been referenced from; zero is an empty
        /// slot. A hint already held, or one beyond the fourth, changes nothing.
        /// </summary>
        public class CvdHintsType
        {
            private readonly byte[] hints = new byte[4];

            public CvdHintsType(uint packed)
            {
                for (int i = 0; i < hints.Length; i++)
                {
                    hints[i] = (byte)(packed >> (8 * i));
                }
            }

            public CvdHintsType(CvdHintsType existing, byte newHint)
                : this(existing == null ? 0 : existing.Packed)
            {
                if (newHint == 0 || hints.Contains(newHint))
                {
                    return;
                }
                int free = Array.IndexOf(hints, (byte)0);
                if (free >= 0)
                {
                    hints[free] = newHint;
                }
            }

            public uint Packed
            {
                get
                {
                    uint packed = 0;
                    for (int i = 0; i < hints.Length; i++)
                    {
                        packed |= (uint)hints[i] << (8 * i);
                    }
                    return packed;
                }
            }

            public int CountDifferentContexts()
            {
                return hints.Count(h => h != 0);
            }

            public override string ToString()
            {
                return string.Join(",", hints.Select(h => h.ToString()).ToArray());
            }
        }

        public SisHeader(ushort version, ushort flags, int refCount, CvdHintsType cvdHints, Signature dataSig, long dataLen)
        {
            Version = version;
            Flags = flags;
            RefCount = refCount;
            CvdHints = cvdHints ?? new CvdHintsType(0);
            DataSig = dataSig;
            DataLen = dataLen;
        }

        public ushort Version { get; private set; }

        public ushort Flags { get; private set; }

        public int RefCount { get; private set; }

        public CvdHintsType CvdHints { get; private set; }

        public Signature DataSig { get; private set; }

        public long DataLen { get; private set; }

        public bool IsGen2
        {
            get { return RefCount == int.MaxValue; }
        }

        /// <summary>
        /// The entry holds no data of its own but points to a diff file.
        /// </summary>
        public bool IsPointer
        {
            get { return (Flags & (ushort)HeaderFlags.PointTo_DiffFile) != 0; }
        }

        public byte[] ToByteArray()
        {
            var bytes = new byte[Size];
            DataUtils.WriteWord(Magic, bytes, 0);
            DataUtils.WriteWord(Version, bytes, 2);
            DataUtils.WriteWord((ushort)Size, bytes, 4);
            DataUtils.WriteWord(Flags, bytes, 6);
            DataUtils.WriteDword(RefCount, bytes, 8);
            DataUtils.WriteDword(CvdHints.Packed, bytes, 12);
            DataUtils.WriteQword(DataLen, bytes, 16);
            Array.Copy(DataSig.Bytes, 0, bytes, 24, Signature.Length);
            return bytes;
        }

        /// <summary>
        /// Reads a header; bytes that are not one throw ApplicationException.
        /// </summary>
        public static SisHeader FromByteArray(byte[] bytes)
        {
            if (bytes == null || bytes.Length < Size || DataUtils.ReadWord(bytes, 0) != Magic || DataUtils.ReadWord(bytes, 4) != Size)
            {
                throw new SisHeaderMissingException("Not a SIS entry header");
            }
            return new SisHeader(DataUtils.ReadWord(bytes, 2), DataUtils.ReadWord(bytes, 6), DataUtils.ReadDword(bytes, 8),
                new CvdHintsType((uint)DataUtils.ReadDword(bytes, 12)), Signature.FromByteArray(bytes, 24), DataUtils.ReadQword(bytes, 16));
        }
    }
}
