using System;
using System.Globalization;

namespace Ralsalia.Common.Signatures
{
    /// <summary>
    /// A 16-byte content hash (MD5), kept as two halves: High holds bytes 0 to 7 and Low bytes 8 to
    /// 15, each read big-endian, so the hex string of High then Low is the hex of the bytes in
    /// order. The default value is the null signature (all zero); EmptySignature is the hash of no
    /// content.
    /// </summary>
    [Serializable]
    public struct Signature : IEquatable<Signature>
    {
        public const int Length = 16;

        public static readonly Signature NullSignature = default(Signature);

        public static readonly Signature EmptySignature = new Signature("D41D8CD98F00B204E9800998ECF8427E");

        private readonly long high;
        private readonly long low;

        public Signature(long high, long low)
        {
            this.high = high;
            this.low = low;
        }

        public Signature(Signature copy)
            : this(copy.high, copy.low)
        {
        }

        public Signature(byte[] bytes)
            : this(bytes, 0)
        {
        }

        private Signature(byte[] bytes, int index)
        {
            high = ReadBigEndian(bytes, index);
            low = ReadBigEndian(bytes, index + 8);
        }

        /// <summary>
        /// Parses the 32 hex digits of ToString (either case), as found in storage paths.
        /// </summary>
        public Signature(string hex)
        {
            if (hex == null || hex.Length != 2 * Length)
            {
                throw new FormatException("A signature has 32 hex digits: " + hex);
            }

            high = (long)ulong.Parse(hex.Substring(0, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            low = (long)ulong.Parse(hex.Substring(16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        }

        public static Signature FromByteArray(byte[] bytes, int index)
        {
            return new Signature(bytes, index);
        }

        public long High
        {
            get { return high; }
        }

        public long Low
        {
            get { return low; }
        }

        public bool IsNull
        {
            get { return high == 0 && low == 0; }
        }

        public bool IsEmpty
        {
            get { return Equals(EmptySignature); }
        }

        public byte[] Bytes
        {
            get
            {
                byte[] bytes = new byte[Length];
                for (int i = 0; i < 8; i++)
                {
                    bytes[i] = (byte)(high >> (56 - 8 * i));
                    bytes[i + 8] = (byte)(low >> (56 - 8 * i));
                }
                return bytes;
            }
        }

        private static long ReadBigEndian(byte[] bytes, int index)
        {
            long value = 0;
            for (int i = 0; i < 8; i++)
            {
                value = (value << 8) | bytes[index + i];
            }
            return value;
        }

        public bool Equals(Signature other)
        {
            return high == other.high && low == other.low;
        }

        public override bool Equals(object obj)
        {
            return obj is Signature && Equals((Signature)obj);
        }

        public override int GetHashCode()
        {
            return (int)high ^ (int)(high >> 32) ^ (int)low ^ (int)(low >> 32);
        }

        public static bool operator ==(Signature a, Signature b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Signature a, Signature b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return high.ToString("X16", CultureInfo.InvariantCulture) + low.ToString("X16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The lower-case form of ToString, as used in file names and stored texts.
        /// </summary>
        public string ToNormalizedString()
        {
            return ToString().ToLowerInvariant();
        }
    }
}
