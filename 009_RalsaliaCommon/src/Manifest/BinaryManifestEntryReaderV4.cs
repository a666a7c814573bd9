/*
 * Reads manifest headers that list a counted array of base image ids, then per-node fields whose
 * last byte indexes that array. ReadManifestHeader replaces the list given to the constructor, so
 * it must run before ReadManifestData. ReadManifestData's base-class traversal then calls
 * ReadCommonFields once for each node.
 */
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
    public class BinaryManifestEntryReaderV4 : AbstractBinaryManifestEntryReader
    {
        private IList<int> baseImageIds;

        public BinaryManifestEntryReaderV4(IList<int> baseImageIds)
        {
            this.baseImageIds = baseImageIds;
        }

        public override IManifest ReadManifestHeader(Stream inStream)
        {
            Manifest manifest = new Manifest();
            Signature uniqueIdentifier;
            ulong totalFileSize;
            uint totalFileCount, totalDataCount;
            List<int> biids;
            ReadManifestHeader(inStream, out uniqueIdentifier, out totalFileSize, out totalFileCount, out totalDataCount, out biids);
            manifest.UniqueIdentifier = uniqueIdentifier;
            manifest.TotalFileSize = totalFileSize;
            manifest.TotalFileCount = totalFileCount;
            manifest.TotalDataCount = totalDataCount;
            baseImageIds = biids;

            return manifest;
        }

        public override void ReadManifestData(Stream inStream, IManifest manifest)
        {
            ProcessChildren(inStream, manifest);
        }

        public static void ReadManifestHeader(Stream inStream, out Signature uniqueIdentifier, out ulong totalFileSize, out uint totalFileCount, out uint totalDataCount, out List<int> biids)
        {
            byte[] manifestFieldsBuf = new byte[36];
            // A short read means the stream ends inside the 36-byte fixed header, so it is
            // rejected before any field is parsed.
            if (inStream.Read(manifestFieldsBuf, 0, 36) != 36)
            {
                throw new InvalidDataException("Manifest doesn't contain full header.");
            }

            uniqueIdentifier = ReadSignature(manifestFieldsBuf, 0);
            totalFileSize = (ulong)DataUtils.ReadQword(manifestFieldsBuf, 16);
            totalFileCount = (uint)DataUtils.ReadDword(manifestFieldsBuf, 24);
            totalDataCount = (uint)DataUtils.ReadDword(manifestFieldsBuf, 28);

            // Capping count by the remaining bytes divided by four stops a corrupt count from
            // sizing a huge buffer; with 40 bytes left, count can be at most 10.
            int count = DataUtils.ReadDword(manifestFieldsBuf, 32);
            if (count < 0 || count > (inStream.Length - inStream.Position) / 4)
            {
                throw new InvalidDataException("Manifest doesn't contain all BI Ids.");
            }
            biids = new List<int>(count);
            byte[] biidsBuf = new byte[count * 4];
            if (inStream.Read(biidsBuf, 0, biidsBuf.Length) != biidsBuf.Length)
            {
                throw new InvalidDataException("Manifest doesn't contain all BI Ids.");
            }

            // Each id is a four-byte integer, so a count of 3 gives a 12-byte buffer read at
            // offsets 0, 4 and 8.
            for (int i = 0; i < biidsBuf.Length; i += 4)
            {
                biids.Add(DataUtils.ReadDword(biidsBuf, i));
            }

            // 1065 equals the 9 bytes consumed by CheckStreamStart plus ManifestFieldsLen (32 +
            // 1024), so node reading starts at the same offset however many ids the header listed.
            inStream.Seek(1065, SeekOrigin.Begin);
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
            // 0xff marks a node with no base image and maps to Source 0; any other byte must be a
            // valid index, so with two ids only 0 and 1 pass and 2 throws.
            if (sourceId != 0xff && sourceId >= baseImageIds.Count)
            {
                throw new InvalidDataException(string.Format("Unexpected base image index in manifest ({0}).", sourceId));
            }
            entry.Source = sourceId == 0xff ? 0 : baseImageIds[sourceId];
        }

        public override int ManifestFieldsLen
        {
            get { return 32 + 1024; }
        }
    }
}
