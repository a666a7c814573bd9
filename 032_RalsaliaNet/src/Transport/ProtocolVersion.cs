/*
 * Wraps a four-part System.Version as a protocol version that can be parsed from dotted text,
 * packed into four bytes or an int, and compared. To encode, ToBuffer writes one byte per part,
 * and ToInt turns those bytes into an int with major first. To decode, FromInt splits the int back
 * into bytes and FromBuffer rebuilds the version, so a part round-trips intact only when it lies
 * in 0 to 255. Equality and ordering compare the parts in major, minor, build, revision order.
 */
using System;


namespace Ralsalia.Net.Transport
{
    public class ProtocolVersion
    {
        private readonly Version innerVersion;

        /// <summary>
        /// Length of the packed form: one byte per part, at the offsets below.
        /// </summary>
        public const int Size = 4;
        private const int MajorVersionOffset = 0;
        private const int MinorVersionOffset = 1;
        private const int BuildOffset = 2;
        private const int RevisionOffset = 3;

        public int Major { get { return innerVersion.Major; } }
        public int Minor { get { return innerVersion.Minor; } }
        public int Build { get { return innerVersion.Build; } }
        public int Revision { get { return innerVersion.Revision; } }
        public Version FullVersion { get { return innerVersion; } }

        public ProtocolVersion(int major, int minor, int build, int rev)
        {
            innerVersion = new Version(major, minor, build, rev);
        }

        public static ProtocolVersion Parse(string verStr)
        {
            // The literal text "null" yields a null result instead of an exception, while a null
            // reference reaches Split and throws.
            if (verStr == "null")
            {
                return null;
            }

            string[] verNumbers = verStr.Split('.');
            // Exactly four dot-separated parts are accepted, so "1.2.3" throws here, and a
            // non-numeric part throws from Int32.Parse.
            if (verNumbers.Length != 4) {
                throw new FormatException("Incorrect version format, required X.Y.Z.W");
            }

            return new ProtocolVersion(Int32.Parse(verNumbers[0]), Int32.Parse(verNumbers[1]),
                                       Int32.Parse(verNumbers[2]), Int32.Parse(verNumbers[3]));
        }

        public static int ToInt(ProtocolVersion protocolVersion)
        {
            byte[] buffer = protocolVersion.ToBuffer();

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(buffer);
            }

            return BitConverter.ToInt32(buffer, 0);
        }

        public static ProtocolVersion FromInt(int intVersion)
        {
            // Reversing the bytes on little-endian hosts undoes ToInt, so 0x01020304 gives back
            // 1.2.3.4.
            byte[] buffer = BitConverter.GetBytes(intVersion);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(buffer);
            }

            return FromBuffer(buffer);
        }

        public static ProtocolVersion FromBuffer(byte[] buffer)
        {
            // Each part is read as one byte in the range 0 to 255, so the buffer needs at least
            // four bytes, and any beyond the fourth are ignored.
            int major = ((int)buffer[MajorVersionOffset]) & 0xff;
            int minor = ((int)buffer[MinorVersionOffset]) & 0xff;
            int build = ((int)buffer[BuildOffset]) & 0xff;
            int revision = ((int)buffer[RevisionOffset]) & 0xff;

            return new ProtocolVersion(major, minor, build, revision);
        }

        public static void ToBuffer(ProtocolVersion version, byte[] buffer)
        {
            // The cast keeps only the low eight bits, so a part of 256 is written as 0; the buffer
            // must hold at least Size bytes.
            buffer[MajorVersionOffset] = (byte)version.FullVersion.Major;
            buffer[MinorVersionOffset] = (byte)version.FullVersion.Minor;
            buffer[BuildOffset] = (byte)version.FullVersion.Build;
            buffer[RevisionOffset] = (byte)version.FullVersion.Revision;
        }

        public byte[] ToBuffer()
        {
            byte[] buffer = new byte[Size];
            ToBuffer(this, buffer);
            return buffer;
        }

        public bool Equals(ProtocolVersion other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return other.Major == Major && other.Minor == Minor && other.Build == Build && other.Revision == Revision;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type match is required, so an instance of a derived type never equals a
            // ProtocolVersion.
            if (obj.GetType() != typeof (ProtocolVersion)) return false;
            return Equals((ProtocolVersion) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each step multiplies by 397 and XORs in the next part; unchecked lets the
                // multiplication wrap instead of throwing.
                int result = Major;
                result = (result*397) ^ Minor;
                result = (result*397) ^ Build;
                result = (result*397) ^ Revision;
                return result;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}.{3}", Major, Minor, Build, Revision);
        }

        public static bool operator ==(ProtocolVersion left, ProtocolVersion right)
        {
            // The static object.Equals returns true for the same reference or two nulls and false
            // if only one side is null, so the operators accept null operands.
            return Equals(left, right);
        }

        public static bool operator !=(ProtocolVersion left, ProtocolVersion right)
        {
            return !Equals(left, right);
        }

        public static bool operator <(ProtocolVersion left, ProtocolVersion right)
        {
            // The first part that differs decides the result, so equal versions return false; a
            // null operand throws on property access.
            if (left.Major < right.Major)
            {
                return true;
            }

            if (left.Major > right.Major)
            {
                return false;
            }

            if (left.Minor < right.Minor)
            {
                return true;
            }

            if (left.Minor > right.Minor)
            {
                return false;
            }

            if (left.Build < right.Build)
            {
                return true;
            }

            if (left.Build > right.Build)
            {
                return false;
            }

            return left.Revision < right.Revision;
        }

        public static bool operator >(ProtocolVersion left, ProtocolVersion right)
        {
            // The result is true only when right sorts strictly before left, so equal versions
            // give false.
            return (left != right && right < left);
        }

    }
}
