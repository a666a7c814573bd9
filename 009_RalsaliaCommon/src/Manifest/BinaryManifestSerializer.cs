using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// Writes the parts of a binary manifest in the layout the version 6 reader reads (which the
    /// writer's version 7 shares). A node is its type byte, its name (a byte counting UTF-16
    /// characters), its short name (a byte counting ASCII characters), 43 bytes of common fields,
    /// its extra info (type and index byte pairs closed by a zero byte) and, for a file, 24 bytes
    /// of data signature and size. The base images and EFS infos that nodes refer to by index are
    /// collected here for the header.
    /// </summary>
    public class BinaryManifestSerializer
    {
        /// <summary>
        /// The source byte that stands for "no base image".
        /// </summary>
        private const byte NoBaseImage = 0xFF;

        private readonly List<int> baseImages = new List<int>();
        private readonly List<EfsInfo> efsInfos = new List<EfsInfo>();

        public List<int> BaseImages
        {
            get { return baseImages; }
        }

        public List<EfsInfo> EfsInfos
        {
            get { return efsInfos; }
        }

        public void WriteNodeType(BinaryNodeType type, Stream stream)
        {
            stream.WriteByte((byte)type);
        }

        /// <summary>
        /// Writes the whole 512-byte block of manifest fields: the 44 bytes of totals, then zeros
        /// where the header's base image and EFS blocks go.
        /// </summary>
        public void WriteManifestFields(Stream stream, Signature uniqueIdentifier, ulong totalFileSize, uint totalFileCount, uint totalDataCount, ulong totalEncryptedFileSize, uint totalEncryptedFileCount)
        {
            byte[] fields = new byte[BinaryManifestConsts.ManifestFieldsLenV6];
            WriteSignature(uniqueIdentifier, fields, 0);
            DataUtils.WriteQword((long)totalFileSize, fields, 16);
            DataUtils.WriteDword(totalFileCount, fields, 24);
            DataUtils.WriteDword(totalDataCount, fields, 28);
            DataUtils.WriteQword((long)totalEncryptedFileSize, fields, 32);
            DataUtils.WriteDword(totalEncryptedFileCount, fields, 40);
            stream.Write(fields, 0, fields.Length);
        }

        public void WriteCommonData(Stream stream, ManifestNode node)
        {
            WriteCommonData(stream, node, node.Operation, node.Content, node.MetaSignature, node.Priority, node.Source);
        }

        public void WriteCommonData(Stream stream, ManifestNode node, ManifestOperation op, ManifestContent content, Signature metaSignature, uint priority, int source)
        {
            WriteName(stream, node.Name);

            byte[] shortName = Encoding.ASCII.GetBytes(node.ShortName ?? string.Empty);
            stream.WriteByte((byte)shortName.Length);
            stream.Write(shortName, 0, shortName.Length);

            byte[] fields = new byte[BinaryManifestConsts.CommonFieldsLenV6];
            WriteSignature(metaSignature, fields, 0);
            WriteTime(node.CreateTime, fields, 16);
            WriteTime(node.ModifyTime, fields, 24);
            DataUtils.WriteDword((int)node.Attributes, fields, 32);
            DataUtils.WriteDword(priority, fields, 36);
            fields[40] = (byte)op;
            fields[41] = (byte)content;
            fields[42] = BaseImageIndex(source);
            stream.Write(fields, 0, fields.Length);

            EfsInfo efsInfo = node.EfsInfo;
            if (efsInfo != null)
            {
                stream.WriteByte((byte)ExtraNodeInfoType.EfsInfo);
                stream.WriteByte(EfsInfoIndex(efsInfo));
            }
            stream.WriteByte((byte)ExtraNodeInfoType.None);
        }

        public void WriteFileData(Stream stream, FileEntry file)
        {
            WriteFileData(stream, file, file.Operation, file.Content, file.DataSignature, file.MetaSignature, file.Priority, file.Source);
        }

        public void WriteFileData(Stream stream, FileEntry file, ManifestOperation op, ManifestContent content, Signature dataSignature, Signature metaSignature, uint priority, int source)
        {
            WriteCommonData(stream, file, op, content, metaSignature, priority, source);

            byte[] fileFields = new byte[BinaryManifestConsts.FileFieldsLenV2];
            WriteSignature(dataSignature, fileFields, 0);
            DataUtils.WriteQword(file.Size, fileFields, 16);
            stream.Write(fileFields, 0, fileFields.Length);
        }

        private byte BaseImageIndex(int source)
        {
            if (source == 0)
            {
                return NoBaseImage;
            }

            int index = baseImages.IndexOf(source);
            if (index < 0)
            {
                index = baseImages.Count;
                baseImages.Add(source);
            }
            return (byte)index;
        }

        private byte EfsInfoIndex(EfsInfo efsInfo)
        {
            int index = efsInfos.IndexOf(efsInfo);
            if (index < 0)
            {
                index = efsInfos.Count;
                efsInfos.Add(efsInfo);
            }
            return (byte)index;
        }

        private static void WriteName(Stream stream, string name)
        {
            byte[] chars = Encoding.Unicode.GetBytes(name);
            stream.WriteByte((byte)name.Length);
            stream.Write(chars, 0, chars.Length);
        }

        private static void WriteSignature(Signature signature, byte[] bytes, int index)
        {
            signature.Bytes.CopyTo(bytes, index);
        }

        /// <summary>
        /// The high dword comes first, as AbstractBinaryManifestEntryReader.ReadTime reads it.
        /// </summary>
        private static void WriteTime(FILETIME time, byte[] bytes, int index)
        {
            DataUtils.WriteDword(time.dwHighDateTime, bytes, index);
            DataUtils.WriteDword(time.dwLowDateTime, bytes, index + 4);
        }
    }
}
