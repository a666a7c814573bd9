/*
 * Reads manifest headers that carry encrypted-size totals, a base image id table and a table of
 * EFS user groups, then node fields that refer to both tables by index. ReadManifestHeader
 * replaces the lists passed to the constructor, so it must run before ReadManifestData.
 * ReadManifestData's base-class traversal then calls ReadCommonFields once per node. Each table
 * has an inline part inside the header plus an optional overflow block at an absolute stream
 * offset, which is reached by seeking and then left again.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.DataStructures;

namespace Ralsalia.Common.Manifest
{
    public class BinaryManifestEntryReaderV5 : AbstractBinaryManifestEntryReader
    {
        /// <summary>
        /// Maps a node's one-byte source index to an id; replaced by the list read from the header.
        /// </summary>
        private IList<int> baseImageIds;
        /// <summary>
        /// Groups picked by the index in a node's EfsInfo extra record; replaced by the list read
        /// from the header.
        /// </summary>
        private IList<EfsInfo> efsInfos;

        public BinaryManifestEntryReaderV5(IList<int> baseImageIds, IList<EfsInfo> efsInfos)
        {
            this.baseImageIds = baseImageIds;
            this.efsInfos = efsInfos;
        }

        public override IManifest ReadManifestHeader(Stream inStream)
        {
            Manifest manifest = new Manifest();
            Signature uniqueIdentifier;
            ulong totalFileSize;
            uint totalFileCount, totalDataCount;
            ulong totalEncryptedFileSize;
            List<int> biids; 
            List<EfsInfo> efsUserInfos;
            ReadManifestHeader(inStream, out uniqueIdentifier, out totalFileSize, out totalFileCount, out totalDataCount, out totalEncryptedFileSize, out biids, out efsUserInfos);
            manifest.UniqueIdentifier = uniqueIdentifier;
            manifest.TotalFileSize = totalFileSize;
            manifest.TotalFileCount = totalFileCount;
            manifest.TotalDataCount = totalDataCount;
            manifest.TotalEncryptedFileSize = totalEncryptedFileSize;
            baseImageIds = biids;
            efsInfos = efsUserInfos;

            return manifest;
        }

        public override void ReadManifestData(Stream inStream, IManifest manifest)
        {
            // For version 5, child nodes processing is identical to version 4,
            // thanks to processing extra node info for EFS.
            ProcessChildren(inStream, manifest);
        }

        /// <summary>
        /// Reads strictly in stream order: 40 fixed bytes, then the 12-byte id block, then the
        /// 460-byte EFS block. Each helper relies on the stream sitting just after the part before
        /// it.
        /// </summary>
        public static void ReadManifestHeader(Stream inStream, 
            out Signature uniqueIdentifier, 
            out ulong totalFileSize, 
            out uint totalFileCount, 
            out uint totalDataCount, 
            out ulong totalEncryptedFileSize,
            out List<int> biids, 
            out List<EfsInfo> efsUserInfos)
        {
            // Signature at 0 to 15, total size at 16, file count at 24, data count at 28, and
            // total encrypted size as an eight-byte value at 32.
            byte[] manifestFieldsBuf = new byte[40];
            if(inStream.Read(manifestFieldsBuf, 0, 40) != 40)
            {
                throw new InvalidDataException("Manifest doesn't contain full header.");
            }

            uniqueIdentifier = ReadSignature(manifestFieldsBuf, 0);
            totalFileSize = (ulong)DataUtils.ReadQword(manifestFieldsBuf, 16);
            totalFileCount = (uint)DataUtils.ReadDword(manifestFieldsBuf, 24);
            totalDataCount = (uint)DataUtils.ReadDword(manifestFieldsBuf, 28);
            totalEncryptedFileSize = (ulong)DataUtils.ReadQword(manifestFieldsBuf, 32);

            biids = ReadBiids(inStream);            
            efsUserInfos = ReadEfsUserInfos(inStream);
        }

        /// <summary>
        /// The block holds an overflow position word and two inline id slots. A nonzero position
        /// points at a count word followed by that many four-byte ids, which are appended after the
        /// nonzero inline ids.
        /// </summary>
        private static List<int> ReadBiids(Stream inStream)
        {
            byte[] biidsInfoBuf = new byte[12];
            if (inStream.Read(biidsInfoBuf, 0, 12) != 12)
            {
                throw new InvalidDataException("Manifest doesn't contain full header.");
            }

            uint overflowPos = (uint)DataUtils.ReadDword(biidsInfoBuf, 0);

            // Saved so the stream can return just past the 12-byte block after the overflow ids
            // are read from elsewhere.
            long curPos = inStream.Position;
            int overflowCount;
            if (overflowPos == 0)
            {
                overflowCount = 0;
            }
            else
            {
                // In case we have 3 or more biids we need to read trailer as well.
                inStream.Seek(overflowPos, SeekOrigin.Begin);

                // Read number of 4-byte words.
                byte[] count = new byte[4];
                if (inStream.Read(count, 0, count.Length) != count.Length)
                {
                    throw new InvalidDataException("Manifest doesn't contain BI Ids trailer.");
                }

                overflowCount = DataUtils.ReadDword(count, 0);
                // The count must fit in the remaining bytes; for example, 20 bytes left allow at
                // most 5 ids, so a corrupt count cannot size a huge buffer.
                if (overflowCount < 0 || overflowCount > (inStream.Length - inStream.Position) / 4)
                {
                    throw new InvalidDataException("Manifest trailer doesn't contain all BI Ids.");
                }
            }

            // If can happan: in case of taking base from regular fs overflowPos will be 0,
            // but image Id will be zeroed.
            List<int> biids = new List<int>(2 + overflowCount);
            int index = 4;
            for (int i = 0; i < 2; i++)
            {
                int imageId = DataUtils.ReadDword(biidsInfoBuf, index);
                index += 4;
                // Zero slots are dropped, which shifts later indexes: slots 7 and 0 with overflow
                // id 9 give [7, 9], so a node's source byte 1 resolves to 9.
                if (imageId != 0)
                {
                    biids.Add(imageId);
                }
            }
            if (overflowCount == 0)
            {
                return biids;
            }

            byte[] extendedBuf = new byte[overflowCount * 4];
            if (inStream.Read(extendedBuf, 0, extendedBuf.Length) != extendedBuf.Length)
            {
                throw new InvalidDataException("Manifest trailer doesn't contain all BI Ids.");
            }
            for (int i = 0; i < extendedBuf.Length; i += 4)
            {
                biids.Add(DataUtils.ReadDword(extendedBuf, i));
            }

            // Restore original position.
            inStream.Seek(curPos, SeekOrigin.Begin);
            return biids;
        }

        /// <summary>
        /// The 460-byte block starts with an overflow position word, and the rest holds groups up
        /// to one with a zero user count. A nonzero position adds further groups, read the same way
        /// from that offset in the stream.
        /// </summary>
        private static List<EfsInfo> ReadEfsUserInfos(Stream inStream)
        {
            byte[] efsBuf = new byte[460];
            if (inStream.Read(efsBuf, 0, efsBuf.Length) != efsBuf.Length)
            {
                throw new InvalidDataException("Manifest doesn't contain full header.");
            }

            uint overflowPos = (uint)DataUtils.ReadDword(efsBuf, 0);
            List<EfsInfo> efsUserInfos = new List<EfsInfo>();
            
            // Wrapping the bytes after the position word in a MemoryStream lets ReadEfsInfo parse
            // the inline part with the same code as the overflow part.
            MemoryStream efsDataStream = new MemoryStream(efsBuf, 4, efsBuf.Length - 4);
            EfsInfo efsInfo = ReadEfsInfo(efsDataStream);
            // If the inline bytes end before a zero count, ReadEfsPartLen throws, so the inline
            // part needs its own terminator.
            while (efsInfo != null)
            {
                efsUserInfos.Add(efsInfo);
                efsInfo = ReadEfsInfo(efsDataStream);
            }

            if (overflowPos == 0)
            {
                return efsUserInfos;
            }

            inStream.Seek((long)overflowPos, SeekOrigin.Begin);
            efsInfo = ReadEfsInfo(inStream);
            while (efsInfo != null)
            {
                efsUserInfos.Add(efsInfo);
                efsInfo = ReadEfsInfo(inStream);
            }

            // 521 is the 8 bytes and 1 node-type byte read by CheckStreamStart plus the 40, 12 and
            // 460 header bytes read here. That is the same position the no-overflow path ends at,
            // so node reading starts at one place either way.
            inStream.Seek(521, SeekOrigin.Begin);
            return efsUserInfos;
        }

        /// <summary>
        /// A group is a two-byte user count followed by that many user records; a count of 0
        /// returns null, which ends the caller's loop.
        /// </summary>
        private static EfsInfo ReadEfsInfo(Stream efsInfoDataStream)
        {
            ushort efsInfoCount = ReadEfsPartLen(efsInfoDataStream);
            if (efsInfoCount == 0)
            {
                return null;
            }

            EfsInfo efsInfo = new EfsInfo();
            for(int i = 0; i < efsInfoCount; i++)
            {
                efsInfo.Users.Add(ReadEfsUserInfo(efsInfoDataStream));
            }

            return efsInfo;
        }

        /// <summary>
        /// Three length-prefixed parts in fixed order: SID bytes, certificate thumbprint bytes and
        /// a UTF-16 name. A zero SID length leaves the SID null, while zero thumbprint or name
        /// lengths give an empty array or an empty string.
        /// </summary>
        private static EfsInfo.EfsUserInfo ReadEfsUserInfo(Stream efsUserDataStream)
        {
            // Read SID.
            ushort len = ReadEfsPartLen(efsUserDataStream);
            SecurityIdentifier sid = null;
            if (len != 0)
            {
                byte[] sidBytes = new byte[len];
                if (efsUserDataStream.Read(sidBytes, 0, len) != len)
                {
                    throw new InvalidDataException("Manifest EFS user info corrupted.");
                }
                sid = new SecurityIdentifier(sidBytes, 0);
            }

            // Read Certificate Thumbprint.
            len = ReadEfsPartLen(efsUserDataStream);
            byte[] certThumbprint = new byte[len];
            if (efsUserDataStream.Read(certThumbprint, 0, len) != len)
            {
                throw new InvalidDataException("Manifest EFS user info corrupted.");
            }

            // Read name.
            len = ReadEfsPartLen(efsUserDataStream);
            byte[] nameBytes = new byte[len];
            if(efsUserDataStream.Read(nameBytes, 0, len) != len)
            {
                throw new InvalidDataException("Manifest EFS user info corrupted.");
            }
            string name = Encoding.Unicode.GetString(nameBytes);

            return new EfsInfo.EfsUserInfo(sid, certThumbprint, name);
        }

        /// <summary>
        /// Lengths and counts are two bytes decoded by DataUtils.ReadWord; a stream that ends early
        /// throws rather than returning a partial value.
        /// </summary>
        private static ushort ReadEfsPartLen(Stream stream)
        {
            byte[] lenBuf = new byte[2];
            if (stream.Read(lenBuf, 0, 2) != 2)
            {
                throw new InvalidDataException("Manifest EFS user info corrupted.");
            }
            return DataUtils.ReadWord(lenBuf, 0);
        }

        public override void ReadCommonFields(Stream inStream, ManifestNode entry)
        {
            entry.ShortName = ReadShortName(inStream);

            // now read the rest of the fields
            byte[] fields = new byte[43];
            inStream.Read(fields, 0, 43);
            entry.MetaSignature = ReadSignature(fields, 0);
            entry.CreateTime = ReadTime(fields, 16);
            entry.ModifyTime = ReadTime(fields, 24);
            entry.Attributes = (FileAttributes)DataUtils.ReadDword(fields, 32);
            entry.Priority = (uint)DataUtils.ReadDword(fields, 36);
            entry.Operation = (ManifestOperation)fields[40];
            entry.Content = (ManifestContent)fields[41];

            // Hole Image ids are re-indexed with 0.
            byte sourceId = fields[42];
            // Byte 0xff means no base image and gives Source 0; any other byte must index
            // baseImageIds, so with three ids bytes 0 to 2 pass and 3 throws.
            if (sourceId != 0xff && sourceId >= baseImageIds.Count)
            {
                throw new InvalidDataException(string.Format("Unexpected base image index in manifest ({0}).", sourceId));
            }
            entry.Source = sourceId == 0xff ? 0 : baseImageIds[sourceId];

            // We need to read additional info about node to provide nodes with efs info
            // (as it's done in version 5).
            ReadExtraInfo(inStream, entry);
        }

        /// <summary>
        /// Reads type bytes until a zero one. The only type accepted is EfsInfo, whose one-byte
        /// payload indexes efsInfos; if a node has several such records, the last one is kept.
        /// </summary>
        private void ReadExtraInfo(Stream inStream, ManifestNode entry)
        {
            int extraInfoType = inStream.ReadByte();
            while (extraInfoType != 0)
            {
                // ReadByte gives -1 at end of stream, which would otherwise be cast to 255 and
                // read as a type byte.
                if (extraInfoType == -1)
                {
                    throw new InvalidDataException("Unexpected end of file during manifest reading");
                }

                switch ((ExtraNodeInfoType)(byte)extraInfoType)
                {
                    case (ExtraNodeInfoType.EfsInfo):
                        int efsInfoIndex = inStream.ReadByte();
                        if (efsInfoIndex == -1)
                        {
                            throw new InvalidDataException("Unexpected end of file during manifest reading");
                        }
                        if (efsInfoIndex >= efsInfos.Count)
                        {
                            throw new InvalidDataException(string.Format("Unexpected EFS info index in manifest ({0}).", efsInfoIndex));
                        }
                        entry.EfsInfo = efsInfos[efsInfoIndex];
                        break;

                    default:
                        throw new InvalidDataException(string.Format("Unexpected extra info type in manifest ({0}).", (ExtraNodeInfoType)(byte)extraInfoType));
                }
                extraInfoType = inStream.ReadByte();
            }
        }

        public override int ManifestFieldsLen
        {
            get { return 512; }
        }
    }
}
