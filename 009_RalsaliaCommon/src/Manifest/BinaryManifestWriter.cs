/*
 * Serializes a manifest into a seekable binary stream in three steps: an 8-byte header whose
 * length field starts as zero, the body written by BinarySerializingVisitor, and a header fix-up
 * that seeks back to fixed offsets. While it walks the tree, the visitor collects base image ids
 * and EFS infos. FixHeader writes those lists in place starting at byte 53. Anything that does not
 * fit is appended at the end of the stream, with an offset in the header pointing to it. Last, the
 * total stream length is stored at byte 4. FixHeader must run after everything else is written,
 * because the spill offsets and the length field are taken from stream.Length at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest.Visitors;

namespace Ralsalia.Common.Manifest
{
    public sealed class BinaryManifestWriter : IManifestWriter
    {
        /// <summary>
        /// The visitor must finish before FixHeader runs, since its id and EFS lists are only
        /// complete after the whole tree has been visited.
        /// </summary>
        public void Write(IManifest manifest, Stream outStream)
        {
            WriteHeader(outStream);
            BinarySerializingVisitor visitor = new BinarySerializingVisitor(outStream);
            visitor.Visit(manifest);
            FixHeader(outStream, visitor.BaseImageIds, visitor.EfsInfos);
        }

        public static void WriteHeader(Stream stream)
        {
            // Bytes 4 to 7 stay zero here and are overwritten with the total stream length by
            // FixHeader.
            byte[] header = new byte[8];
            // The word at offset 2 is 7, matching the v7-style layout that WriteBaseImages fills
            // in.
            DataUtils.WriteWord(19784, header, 0);
            DataUtils.WriteWord(7, header, 2);

            stream.Write(header, 0, header.Length);
        }

        public static void FixHeader(Stream stream, IList<int> baseImageIds, IList<EfsInfo> efsInfos)
        {
            // write base image ids:

            WriteBaseImages(stream, baseImageIds);

            // write EFS infos:

            WriteEfsInfos(stream, efsInfos);

            // write total manifest length:

            long length = stream.Length;
            // This is checked after both overflow blocks are appended, so the limit covers them;
            // the length field is a signed 32-bit dword.
            if (length > int.MaxValue)
            {
                throw new InvalidDataException("The manifest is bigger than max supported size.");
            }

            // Position 4 is the slot WriteHeader left zeroed.
            stream.Seek(4, SeekOrigin.Begin);
            byte[] lengthBytes = new byte[4];
            DataUtils.WriteDword((int)length, lengthBytes, 0);
            stream.Write(lengthBytes, 0, lengthBytes.Length);
        }

        private static void WriteBaseImages(Stream stream, IList<int> baseImageIds)
        {
            // v7 style:
            stream.Seek(53, SeekOrigin.Begin);
            // Holds an overflow-offset dword followed by two id slots; slots without an id stay
            // zero, so ids [10] give 0, 10, 0.
            byte[] baseImageIdsBytes = new byte[12];

            int bytesIndex = 0;

            // base ids offset: if 2 base ids or less exist, offset is 0.
            uint baseIdsOffset = baseImageIds.Count > 2 ? (uint)stream.Length : 0;
            DataUtils.WriteDword(baseIdsOffset, baseImageIdsBytes, bytesIndex);
            bytesIndex += 4;

            // write at least 2 base ids as part of the header
            int baseImageIndex = 0;
            // Example: ids [10, 20, 30] put the old stream length L, then 10 and 20, in the
            // header; the loop leaves baseImageIndex at 2, so the overflow block starts with 30.
            for (; baseImageIndex < baseImageIds.Count && baseImageIndex < 2; baseImageIndex++)
            {
                DataUtils.WriteDword(baseImageIds[baseImageIndex], baseImageIdsBytes, bytesIndex);
                bytesIndex += 4;
            }

            stream.Write(baseImageIdsBytes, 0, baseImageIdsBytes.Length);

            // This is 65 (53 + 12), where WriteEfsInfos continues after any jump to the end of the
            // stream.
            long endPosition = stream.Position;

            // If there are more than 2 base ids write them at the end
            if (baseIdsOffset == 0)
            {
                return;
            }

            stream.Seek(baseIdsOffset, SeekOrigin.Begin);

            // Overflow block: a count dword, then the remaining ids at 4 bytes each; for the
            // three-id example that is count 1 then 30, 8 bytes appended at offset L.
            byte[] overflowBaseImageIdsBytes = new byte[4 + 4 * (baseImageIds.Count - baseImageIndex)];

            bytesIndex = 0;
            DataUtils.WriteDword(baseImageIds.Count - baseImageIndex, overflowBaseImageIdsBytes, bytesIndex);
            bytesIndex += 4;

            for (; baseImageIndex < baseImageIds.Count; baseImageIndex++)
            {
                DataUtils.WriteDword(baseImageIds[baseImageIndex], overflowBaseImageIdsBytes, bytesIndex);
                bytesIndex += 4;
            }

            stream.Write(overflowBaseImageIdsBytes, 0, overflowBaseImageIdsBytes.Length);

            // restore position before base image ids serialization
            stream.Seek(endPosition, SeekOrigin.Begin);
        }

        private static void WriteEfsInfos(Stream stream, IList<EfsInfo> efsInfos)
        {
            // Every EFS info is serialized up front so the total size is known before choosing
            // between inline-only and spill.
            int efsInfosSize = 0;
            List<byte[]> efsInfoBytesList = new List<byte[]>(efsInfos.Count);
            foreach (EfsInfo efsInfo in efsInfos)
            {
                byte[] efsInfoBytes = SerializeEfsInfo(efsInfo);
                efsInfoBytesList.Add(efsInfoBytes);

                efsInfosSize += efsInfoBytes.Length;
            }

            // Calculate offset - if we can't fit it in the header then write at the end:
            uint efsInfosOffset = efsInfosSize > 450 ? (uint)stream.Length : 0;

            // The offset is zero when all blobs total 450 bytes or less, which also guarantees
            // they all fit inline below; otherwise it is the current stream length, which already
            // includes any base id overflow block.
            byte[] efsInfosOffsetBytes = new byte[4];
            DataUtils.WriteDword(efsInfosOffset, efsInfosOffsetBytes, 0);

            // Write offset in the beginning of the manifest
            stream.Write(efsInfosOffsetBytes, 0, 4);

            // Blobs go inline in order until the first one that does not fit, and later smaller
            // ones are not pulled forward. Example: blobs of 300 and 200 bytes total 500, so an
            // offset is set; 300 goes inline leaving 150, and the 200-byte blob goes to the end.
            int headerRemainingBytes = 450;
            int i = 0;

            for (; i < efsInfoBytesList.Count; i++)
            {
                byte[] efsInfoBytes = efsInfoBytesList[i];
                if (headerRemainingBytes < efsInfoBytes.Length)
                {
                    break;
                }

                stream.Write(efsInfoBytes, 0, efsInfoBytes.Length);
                headerRemainingBytes -= efsInfoBytes.Length;
            }

            // When everything fit inline, nothing is appended and no terminator word is written.
            if (efsInfosOffset == 0)
            {
                return;
            }

            // Write the remaining EFS infos at the end
            stream.Seek(efsInfosOffset, SeekOrigin.Begin);
            for (; i < efsInfoBytesList.Count; i++)
            {
                byte[] efsInfoBytes = efsInfoBytesList[i];
                stream.Write(efsInfoBytes, 0, efsInfoBytes.Length);
            }

            // Add a terminating EFS info
            WriteWordToStream(stream, 0);
        }

        /// <summary>
        /// Layout: a user-count word, then for each user a SID length word with the SID bytes, a
        /// hash length word with the hash bytes, and a display-info length word with its UTF-16
        /// bytes.
        /// </summary>
        private static byte[] SerializeEfsInfo(EfsInfo efsInfo)
        {
            // A corrupted info, or more users than the count word can hold (above 65535), throws
            // InvalidDataException and aborts the whole write.
            if (efsInfo.IsCorrupted)
            {
                throw new InvalidDataException("There is a corrupted EfsInfo object.");
            }

            if (efsInfo.Users.Count > ushort.MaxValue)
            {
                throw new InvalidDataException("There is an EfsInfo object that contains more than max allowed objects.");
            }

            ushort countBytes = (ushort)efsInfo.Users.Count;
            MemoryStream byteArray = new MemoryStream();
            WriteWordToStream(byteArray, countBytes);

            foreach (EfsInfo.EfsUserInfo userInfo in efsInfo.Users)
            {
                WriteEfsUserToStream(byteArray, userInfo);
            }

            return byteArray.ToArray();
        }

        private static void WriteEfsUserToStream(Stream stream, EfsInfo.EfsUserInfo info)
        {
            if (info.Sid != null)
            {
                byte[] sidBytes = new byte[info.Sid.BinaryLength];
                info.Sid.GetBinaryForm(sidBytes, 0);
                WriteWordToStream(stream, (ushort)sidBytes.Length);
                stream.Write(sidBytes, 0, sidBytes.Length);
            }
            else
            {
                // With no SID, only a zero length word is written and no SID bytes follow it.
                byte[] buffer = new byte[2];
                stream.Write(buffer, 0, buffer.Length);
            }

            WriteWordToStream(stream, (ushort)info.HashBlob.Length);
            stream.Write(info.HashBlob, 0, info.HashBlob.Length);

            byte[] displayInfoBytes = Encoding.Unicode.GetBytes(info.DisplayInfo);
            WriteWordToStream(stream, (ushort)displayInfoBytes.Length);
            stream.Write(displayInfoBytes, 0, displayInfoBytes.Length);
        }

        /// <summary>
        /// Every length and count word in this file goes through this two-byte DataUtils.WriteWord
        /// encoding.
        /// </summary>
        private static void WriteWordToStream(Stream stream, ushort word)
        {
            byte[] buffer = new byte[2];
            DataUtils.WriteWord(word, buffer, 0);
            stream.Write(buffer, 0, 2);
        }
    }
}
