using System;
using System.IO;

namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// The meta part of a file, directory or volume: its attributes and security descriptor. The
    /// serialized form (what meta signatures hash and what the meta stream holds) is the attributes
    /// dword, a volume flag byte, then the security descriptor's length dword and bytes.
    /// </summary>
    public class MetaData
    {
        public static readonly MetaData DefaultMetaData = new MetaData(FileAttributes.Normal, new byte[0], false);

        public static readonly MetaData DefaultDirMetaData = new MetaData(FileAttributes.Directory, new byte[0], false);

        private const int FixedLength = 9;

        private readonly FileAttributes attributes;
        private readonly byte[] securityBuffer;
        private readonly bool isVolume;

        public MetaData(FileAttributes attributes, byte[] securityBuffer, bool isVolume)
        {
            this.attributes = attributes;
            this.securityBuffer = securityBuffer ?? new byte[0];
            this.isVolume = isVolume;
        }

        /// <summary>
        /// Metadata read from disk may also carry the reparse buffer to set back on the file; it is
        /// not part of the serialized form.
        /// </summary>
        public MetaData(FileAttributes attributes, byte[] securityBuffer, byte[] reparseBuffer, bool isVolume)
            : this(attributes, securityBuffer, isVolume)
        {
            ReparseBuffer = reparseBuffer;
        }

        public byte[] ReparseBuffer { get; private set; }

        public FileAttributes Attributes
        {
            get { return attributes; }
        }

        public byte[] SecurityBuffer
        {
            get { return securityBuffer; }
        }

        public bool IsVolume
        {
            get { return isVolume; }
        }

        /// <summary>
        /// The length of the serialized form.
        /// </summary>
        public int Size
        {
            get { return FixedLength + securityBuffer.Length; }
        }

        public Signatures.Signature CalculateSignature()
        {
            return Signatures.SignatureCalc.CalculateSignature(this);
        }

        public byte[] Serialize()
        {
            byte[] bytes = new byte[FixedLength + securityBuffer.Length];
            DataUtils.WriteDword((int)attributes, bytes, 0);
            bytes[4] = isVolume ? (byte)1 : (byte)0;
            DataUtils.WriteDword(securityBuffer.Length, bytes, 5);
            Array.Copy(securityBuffer, 0, bytes, FixedLength, securityBuffer.Length);
            return bytes;
        }

        public static MetaData Deserialize(byte[] bytes)
        {
            if (bytes.Length < FixedLength || DataUtils.ReadDword(bytes, 5) != bytes.Length - FixedLength)
            {
                throw new InvalidDataException("Meta data is corrupted.");
            }

            byte[] security = new byte[bytes.Length - FixedLength];
            Array.Copy(bytes, FixedLength, security, 0, security.Length);
            return new MetaData((FileAttributes)DataUtils.ReadDword(bytes, 0), security, bytes[4] != 0);
        }
    }
}
