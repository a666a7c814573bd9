/*
 * Describes one transfer stream by its type, name, size, content signature and optional per-block
 * signatures, and sorts stream types into kinds for the transfer logic. Instances do not change
 * after construction, and equality and hashing cover type, name, size and signature but not the
 * block list. Static predicates group types into data, metadata, directory and patch kinds. The
 * heaviness checks combine those kinds with boolean configuration values that default to true.
 * ToFileProperties turns the description into a file-system record.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{

    public class TransferStreamInfo
    {
        private readonly StreamType type;
        private readonly String name;
        private readonly Signature signature;
        private readonly IList<BlockInfo> blockSignatures;
        private readonly Int64 size;

        /// <summary>
        /// blockSignatures may be null: the four-argument constructor passes null, and ToString
        /// then reports zero blocks.
        /// </summary>
        public TransferStreamInfo(StreamType type, string name, Int64 size, Signature signature, IList<BlockInfo> blockSignatures)
        {
            this.type = type;
            this.name = name;
            this.size = size;
            this.signature = signature;
            this.blockSignatures = blockSignatures;
        }

        public TransferStreamInfo(StreamType type, String name, Int64 size, Signature signature)
            : this(type, name, size, signature, null)
        {
        }

        public StreamType Type
        {
            get { return type; }
        }

        public string Name
        {
            get { return name; }
        }

        public Int64 Size
        {
            get { return size; }
        }

        public Signature Signature
        {
            get { return signature; }
        }

        public IList<BlockInfo> BlockSignatures
        {
            get { return blockSignatures; }
        }

        public override string ToString()
        {
            return string.Format(
                "[Type: {0}, Name: {1}, Size: {2}, Signature: {3}, Blocks: {4}]"
                , type
                , name
                , StringUtils.FormatNumber(size)
                , signature
                , blockSignatures != null ? blockSignatures.Count : 0);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Types must match exactly, so an instance of a derived class never equals a
            // TransferStreamInfo even when every field is the same.
            if (obj.GetType() != typeof (TransferStreamInfo)) return false;
            return Equals((TransferStreamInfo) obj);
        }

        public bool Equals(TransferStreamInfo obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Block signatures are left out, so two infos that differ only in their block lists
            // are equal. This matches GetHashCode, which also ignores them.
            return Equals(obj.type, type) && Equals(obj.name, name) && Equals(obj.size, size) && Equals(obj.signature, signature);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Fields are folded with multiply-by-397 and XOR in an unchecked context, so
                // overflow wraps instead of throwing. A null name or null signature adds 0.
                int result = type.GetHashCode();
                result = (result*397) ^ (name != null ? name.GetHashCode() : 0);
                result = (result*397) ^ size.GetHashCode();
                result = (result*397) ^ (!signature.IsNull ? signature.GetHashCode() : 0);
                return result;
            }
        }


        public bool IsStreamTypeData()
        {
            return IsStreamTypeData(Type);
        }
        
        public bool IsStreamTypeMeta()
        {
            return IsStreamTypeMeta(Type);
        }
        
        public bool IsStreamTypeDir()
        {
            return IsStreamTypeDir(Type);
        }

        public bool IsStreamTypePatch()
        {
            return IsStreamTypePatch(Type);
        }

        public bool IsStreamTypeHeavy()
        {
            return IsStreamTypeHeavy(Type);
        }

        public bool IsStreamTypeHeavyOnLast()
        {
            return IsStreamTypeHeavyOnLast(Type);
        }

        /// <summary>
        /// Data streams carry file content, either as full file data or as one of the two kinds of
        /// block diff.
        /// </summary>
        public static bool IsStreamTypeData(StreamType streamType)
        {
            switch (streamType)
            {
                case StreamType.FileData:
                case StreamType.BlockDiff:
                case StreamType.PartialBlockDiff:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsStreamTypeMeta(StreamType streamType)
        {
            switch (streamType)
            {
                case StreamType.FileMeta:
                case StreamType.DirMeta:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsStreamTypeDir(StreamType streamType)
        {
            return streamType == StreamType.DirMeta;
        }

        public static bool IsStreamTypePatch(StreamType streamType)
        {
            return (streamType == StreamType.BlockDiff) || (streamType == StreamType.PartialBlockDiff);
        }

        /// <summary>
        /// A stream is heavy when it is metadata and isMetaDataHeavy is set, or when it is a block
        /// diff whose own flag is set. FileData never qualifies here. With every flag at its
        /// default of true, FileMeta, DirMeta, BlockDiff and PartialBlockDiff are heavy.
        /// </summary>
        private static bool IsStreamTypeHeavy(StreamType streamType)
        {
            return (IsStreamTypeMeta(streamType) && IsMetaDataHeavy())
                   || IsStreamTypePatchHeavy(streamType);
        }

        /// <summary>
        /// Applies only to data streams. Because isCloseDataHeavy defaults to true, the per-patch
        /// close flags matter only when it is set to false. In that case FileData is not heavy on
        /// last, while BlockDiff still is if isBlockDiffCloseHeavy is true.
        /// </summary>
        private static bool IsStreamTypeHeavyOnLast(StreamType streamType)
        {
            return IsStreamTypeData(streamType) && IsCloseDataHeavy(streamType);
        }

        private static bool IsStreamTypePatchHeavy(StreamType streamType)
        {
            return (streamType == StreamType.BlockDiff && IsBlockDiffHeavy()
                    || streamType == StreamType.PartialBlockDiff && IsPartialBlockDiffHeavy());
        }

        /// <summary>
        /// The configuration value is looked up on every call rather than stored, and the same
        /// holds for each flag helper below.
        /// </summary>
        private static bool IsBlockDiffHeavy()
        {
            return ConfigEnvironment.GetConfigBool("isBlockDiffDataHeavy", true);
        }

        private static bool IsPartialBlockDiffHeavy()
        {
            return ConfigEnvironment.GetConfigBool("isPartialBlockDiffDataHeavy", true);
        }

        private static bool IsCloseDataHeavy(StreamType streamType)
        {
            return ConfigEnvironment.GetConfigBool("isCloseDataHeavy", true)
                   || IsStreamTypePatchCloseHeavy(streamType);
        }

        private static bool IsStreamTypePatchCloseHeavy(StreamType streamType)
        {
            return (streamType == StreamType.BlockDiff && IsBlockDiffCloseHeavy()
                    || streamType == StreamType.PartialBlockDiff && IsPartialBlockDiffCloseHeavy());
        }

        private static bool IsPartialBlockDiffCloseHeavy()
        {
            return ConfigEnvironment.GetConfigBool("isPartialBlockDiffCloseHeavy", true);
        }

        private static bool IsBlockDiffCloseHeavy()
        {
            return ConfigEnvironment.GetConfigBool("isBlockDiffCloseHeavy", true);
        }

        private static bool IsMetaDataHeavy()
        {
            return ConfigEnvironment.GetConfigBool("isMetaDataHeavy", true);
        }

        /// <summary>
        /// The stream name becomes the file path, and the file type follows DetermineType.
        /// </summary>
        public FileProperties ToFileProperties()
        {
            return new FileProperties
                       {
                           signature = signature,
                           path = name,
                           size = size,
                           type = DetermineType()
                       };
        }

        /// <summary>
        /// Only FileMeta and DirMeta map to MetaData. Data streams and every other stream type map
        /// to PlainData.
        /// </summary>
        public FileType DetermineType()
        {
            return IsStreamTypeMeta() ? FileType.MetaData : FileType.PlainData;
        }
    }
}
