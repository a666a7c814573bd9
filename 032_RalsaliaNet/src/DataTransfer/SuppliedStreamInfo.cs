/*
 * Describes one stream to be supplied: its path, signature, size, whether it carries file data or
 * metadata, whether a metadata stream belongs to a directory, and a source index. All of these are
 * fixed at construction; only DataStream can be set afterwards. ToFileProperties reduces it to a
 * FileProperties entry typed as data or metadata, and ToString formats it for logging.
 */
using System;

using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net.DataTransfer
{
    public class SuppliedStreamInfo
    {
        private readonly String path;
        private readonly Signature streamSignature;
        private readonly long size;
        private readonly bool isData;
        private readonly bool isDir;
        /// <summary>
        /// Printed under the label BI in ToString.
        /// </summary>
        private readonly int source;

        public SuppliedStreamInfo(String path, Signature streamSignature, long size, bool isData, bool isDir, int source)
        {
            this.path = path;
            this.source = source;
            this.size = size;
            this.isData = isData;
            this.isDir = isDir;
            this.streamSignature = streamSignature;
        }

        public String Path
        {
            get { return path; }
        }

        public Signature StreamSignature
        {
            get { return streamSignature; }
        }

        public bool IsData
        {
            get { return isData; }
        }

        public bool IsDir
        {
            get { return isDir; }
        }

        public long Size
        {
            get { return size; }
        }

        public int Source
        {
            get { return source; }
        }

        /// <summary>
        /// The only mutable member; it is null until assigned, and ToString shows it as empty until
        /// then.
        /// </summary>
        public ITransferStream DataStream { get; set; }

        public override string ToString()
        {
            // IsDir is left out, so two entries that differ only in directory status print the
            // same.
            return
                String.Format("Path: {0}, Signature: {1}, Size: {2}, IsData: {3}, BI: {4}, DataStream: {5}", path, streamSignature,
                              size, isData, source, DataStream);
        }

        public FileProperties ToFileProperties()
        {
            // Any non-data stream is mapped to FileType.MetaData, even the meta of a regular file.
            return new FileProperties { path = path, signature = streamSignature, size = size, type = isData ? FileType.PlainData : FileType.MetaData };
        }
    }
}
