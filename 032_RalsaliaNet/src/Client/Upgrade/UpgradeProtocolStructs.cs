/*
 * Defines serializable upgrade-protocol versions of the data-transfer types (a signature wrapper,
 * per-block info and stream info), plus a static Convert class that maps between them and the
 * DataTransfer types in both directions. A TransferStreamInfo passes through
 * ToUpgradeTransferStreamInfo, which converts its stream type, whole-stream signature and
 * per-block signature list piece by piece; ToTransferStreamInfo undoes each step with the matching
 * private helper. The enum mappings throw ArgumentException for any value they do not list, except
 * the error mapping, which returns null. NamedValue holds XML-serialized name/value pairs and has
 * a lookup helper.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using System.Xml.Serialization;

namespace Ralsalia.Net.Client.Upgrade
{
    /// <summary>
    /// Holds the raw signature bytes; being a struct, it is copied on assignment, but the copies
    /// still share the same byte array.
    /// </summary>
    [Serializable]
    public struct UpgradeSignature
    {
        public byte[] SignatureBytes { get; set; }
    }

    [Serializable]
    public class UpgradeBlockInfo
    {
        /// <summary>
        /// Set only by the constructor; Hash hands out a copy of the struct, whose SignatureBytes
        /// still points at the same array.
        /// </summary>
        private readonly UpgradeSignature hash;

        public UpgradeBlockInfo(UpgradeSignature signature)
        {
            this.hash = signature;
        }

        public UpgradeSignature Hash {
            get { return hash; }
        }
    }
    /// <summary>
    /// Serializable mirror of TransferStreamInfo; the constructor stores each argument as given,
    /// with no validation, and keeps the caller's block list rather than copying it.
    /// </summary>
    [Serializable]
    public class UpgradeTransferStreamInfo
    {
        public UpgradeTransferStreamInfo(UpgradeStreamType type, string name, long size, UpgradeSignature signature, IList<UpgradeBlockInfo> blockSignatures)
        {
            this.Type = type;
            this.Name = name;
            this.Size = size;
            this.Signature = signature;
            this.BlockSignatures = blockSignatures;
        }

        public UpgradeStreamType Type
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public long Size
        {
            get;
            set;
        }

        public UpgradeSignature Signature
        {
            get;
            set;
        }

        public IList<UpgradeBlockInfo> BlockSignatures
        {
            get;
            set;
        }
    }

    public static class Convert
    {
        #region From C# to C++ argument types.
        /// <summary>
        /// Only Clients and Server are mapped; any other EventType throws an ArgumentException
        /// whose message is the parameter name.
        /// </summary>
        public static UpgradeServerEventType ToUpgradeServerEventType(Ralsalia.Common.Events.EventType eventType)
        {
            switch (eventType)
            {
                case Ralsalia.Common.Events.EventType.Clients:
                    return UpgradeServerEventType.Clients;
                case Ralsalia.Common.Events.EventType.Server:
                    return UpgradeServerEventType.Server;
                default:
                    throw new ArgumentException("eventType");
            }
        }

        /// <summary>
        /// Info, Warning and Critical map one to one, and anything else throws in the same way as
        /// the event type mapping.
        /// </summary>
        public static UpgradeServerEventSeverity ToUpgradeServerEventSeverity(Ralsalia.Common.Events.EventSeverity eventSeverity)
        {
            switch (eventSeverity)
            {
                case Ralsalia.Common.Events.EventSeverity.Info:
                    return UpgradeServerEventSeverity.Info;
                case Ralsalia.Common.Events.EventSeverity.Warning:
                    return UpgradeServerEventSeverity.Warning;
                case Ralsalia.Common.Events.EventSeverity.Critical:
                    return UpgradeServerEventSeverity.Critical;
                default:
                    throw new ArgumentException("eventSeverity");
            }
        }

        /// <summary>
        /// Success maps to Success and Failure to InternalError; any other status returns null
        /// instead of throwing, so callers must handle a null result.
        /// </summary>
        public static ServerError ToServerError(UpgradeError status)
        {
            switch (status)
            {
                case UpgradeError.Success: return ServerError.Success;
                case UpgradeError.Failure: return ServerError.InternalError;
                default: return null;
            }

        }

        #endregion

        #region From C++ to C# Argument types.
        private static UpgradeSignature ToUpgradeSignature(Signature s)
        {
            return new UpgradeSignature
            {
                SignatureBytes = s.Bytes
            };
        }

        private static Signature ToSignature(UpgradeSignature s)
        {
            return new Signature(s.SignatureBytes);
        }

        /// <summary>
        /// Converts a single block by wrapping its signature; it shares its name with the list
        /// overload below.
        /// </summary>
        private static UpgradeBlockInfo ToUpgradeBlockInfo(BlockInfo b)
        {
            return new UpgradeBlockInfo(ToUpgradeSignature(b.Signature));
        }

        private static BlockInfo ToBlockInfo(UpgradeBlockInfo b)
        {
            return new BlockInfo(ToSignature(b.Hash));
        }

        /// <summary>
        /// A null list gives null; otherwise it builds an array of the same length, converted
        /// element by element in order, so three BlockInfo items give a three-element array. The
        /// result has a fixed size, so Add or Remove on it throws NotSupportedException.
        /// </summary>
        private static IList<UpgradeBlockInfo> ToUpgradeBlockInfo(IList<BlockInfo> b)
        {
            if (b == null)
            {
                return null;
            }

            IList<UpgradeBlockInfo> ret = new UpgradeBlockInfo[b.Count];

            for (int i = 0; i < ret.Count; i++)
            {
                ret[i] = ToUpgradeBlockInfo(b[i]);
            }
            return ret;
        }

        /// <summary>
        /// The reverse of the list conversion above, with the same null handling, ordering and
        /// fixed-size result.
        /// </summary>
        private static IList<BlockInfo> ToBlockInfo(IList<UpgradeBlockInfo> b)
        {
            if (b == null)
            {
                return null;
            }

            IList<BlockInfo> ret = new BlockInfo[b.Count];
            for (int i = 0; i < ret.Count; i++)
            {
                ret[i] = ToBlockInfo(b[i]);
            }
            return ret;
        }

        /// <summary>
        /// Covers the five stream types that both enums share; any other value throws
        /// ArgumentException, so a new member has to be added here and in ToStreamType.
        /// </summary>
        private static UpgradeStreamType ToUpgradeStreamType(Ralsalia.Net.DataTransfer.StreamType type)
        {
            switch (type)
            {
                case StreamType.BlockDiff:
                    return UpgradeStreamType.BlockDiff;
                case StreamType.DirMeta:
                    return UpgradeStreamType.DirMeta;
                case StreamType.FileData:
                    return UpgradeStreamType.FileData;
                case StreamType.FileMeta:
                    return UpgradeStreamType.FileMeta;
                case StreamType.SignatureSetResponse:
                    return UpgradeStreamType.SignatureSetResponse;
                default:
                    throw new ArgumentException("type");
            }
        }

        private static StreamType ToStreamType(UpgradeStreamType type)
        {
            switch (type)
            {
                case UpgradeStreamType.BlockDiff:
                    return StreamType.BlockDiff;
                case UpgradeStreamType.DirMeta:
                    return StreamType.DirMeta;
                case UpgradeStreamType.FileData:
                    return StreamType.FileData;
                case UpgradeStreamType.FileMeta:
                    return StreamType.FileMeta;
                case UpgradeStreamType.SignatureSetResponse:
                    return StreamType.SignatureSetResponse;

                default:
                    throw new ArgumentException("type");
            }
        }

        /// <summary>
        /// Converts field by field: name and size pass through unchanged, an unmapped type throws,
        /// and a null block list stays null.
        /// </summary>
        public static UpgradeTransferStreamInfo ToUpgradeTransferStreamInfo(TransferStreamInfo b)
        {
            return new UpgradeTransferStreamInfo(ToUpgradeStreamType(b.Type),
                                                 b.Name,
                                                 b.Size,
                                                 ToUpgradeSignature(b.Signature),
                                                 ToUpgradeBlockInfo(b.BlockSignatures)
                                                 );

        }
        /// <summary>
        /// The inverse of ToUpgradeTransferStreamInfo; each Signature is rebuilt from the stored
        /// bytes through the Signature constructor.
        /// </summary>
        public static TransferStreamInfo ToTransferStreamInfo(UpgradeTransferStreamInfo b)
        {
            return new TransferStreamInfo(ToStreamType(b.Type),
                                          b.Name,
                                          b.Size,
                                          ToSignature(b.Signature),
                                          ToBlockInfo(b.BlockSignatures)
                                          );

        }

        #endregion
    }

	public class NamedValue
	{
		#region known named values constants
		public const string CONTAINER_ID = "ContainerId";
		public const string HARDWARE_ID = "HardwareId";
		public const string BIOS = "BIOS";
		public const string UNIQUE_ID = "UniqueId";
		#endregion

		/// <summary>
		/// Name is serialized as an XML attribute and Value as a child element.
		/// </summary>
		[XmlAttribute]
		public String Name { get; set; }
		[XmlElement]
		public String Value { get; set; }

		/// <summary>
		/// Scans in order and returns the first entry whose Name equals name under ordinal,
		/// case-sensitive comparison, or null if none matches. name must not be null because it is
		/// the receiver of Equals, and a null values list throws in the foreach.
		/// </summary>
		public static NamedValue GetNamedValue(IList<NamedValue> values, String name)
		{
			foreach (NamedValue value in values)
				if (name.Equals(value.Name))
					return value;
			return null;
		}
	}
}
