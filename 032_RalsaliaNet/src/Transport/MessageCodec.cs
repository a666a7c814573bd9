/*
 * Converts messages to and from a binary frame. The frame starts with a 6-byte prefix: a protocol
 * id byte, a version byte and a little-endian Int32 holding the length of everything after the
 * prefix. Then come a 16-bit command, a 64-bit id, 32-bit flags, a 16-bit parameter count and the
 * named parameters. Encoding writes header and parameters into a MemoryStream, optionally deflates
 * everything after the first 20 bytes, then patches the length field. Decoding takes two calls:
 * ReadMessageSize on the 6-byte prefix gives the length, and DecodeMessage takes the bytes that
 * follow. Each parameter value is a 16-bit TransportType tag plus a body, read and written through
 * the encoder and decoder tables built in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Common.Stat;
using Ralsalia.Net.Client.Upgrade;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Message codec provides the encode/decode functionality
    /// for the low level protocol. It translates 
    /// message object onto a byte buffer and back.
    /// </summary>
    public class MessageCodec : IMessageCodec
    {
        /// <summary>
        /// First two bytes of every frame; WriteHeader writes them and ReadMessageSize skips them
        /// without checking their values.
        /// </summary>
        private const byte ProtocolId = (byte)'M';
        private const byte ProtocolVer = 1;

        /// <summary>
        /// Bytes in the prefix: id (1) + version (1) + size (4). The size field holds the frame
        /// length minus these 6 bytes.
        /// </summary>
        private const int HeaderSize = 6;
        /// <summary>
        /// Byte positions in an encoded frame: size sits at 2 after id and version; flags sit at
        /// 16, after size (2..5), command (6..7) and id (8..15); the parameter count starts at 20,
        /// which is also the length of the part never compressed.
        /// </summary>
        private const int OffsetMessageSize = 2;
        private const int OffsetMessageFlags = 16;
        private const int OffsetMessageParamCnt = 20;
        private const int FieldLenMessageSize = 4;
        private const int FieldLenMessageFlags = 4;

        /// <summary>
        /// Messages shorter than this many bytes go out uncompressed even when the Compressed flag
        /// is asked for.
        /// </summary>
        private const long MinMessageSizeForCompression = 256;
        /// <summary>
        /// Compression is kept only when compressed/plain length is below this; e.g. 1000 bytes
        /// shrunk to 960 (0.96) is kept, shrunk to 980 (0.98) is dropped.
        /// </summary>
        private const double DesiredCompressionRatio = 0.97;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MessageCodec));
        /// <summary>
        /// A single shared statistics manager, so every codec instance adds to the same counters.
        /// </summary>
        private static readonly StatManager<CounterNames> statManager = StatManager<CounterNames>.Instance;

        /// <summary>
        /// Keyed by exact runtime type, so a subclass of a registered type misses this table and
        /// takes the fallback in GetEncoder.
        /// </summary>
        private readonly IDictionary<Type, Encoder> encoders;
        /// <summary>
        /// Keyed by wire tag; besides the encoder's types it also handles the Ulong and
        /// Serializable tags, while the two array tags are resolved in GetDecoder.
        /// </summary>
        private readonly IDictionary<TransportType, Decoder> decoders;

        /// <summary>
        /// When set, byte counters are recorded against this context; when null, the global
        /// counters are used.
        /// </summary>
        private long? statContext = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageCodec"/> class.
        /// </summary>
        public MessageCodec()
        {
            // PartialDiffOutOfSync reuses the SignatureMismatchError writer, so both share one
            // body layout. typeof(void) is the key GetEncoder uses for null values.
            encoders = new Dictionary<Type, Encoder>
            {
                { typeof(TransferStreamInfo), new Encoder(TransportType.TransferStreamInfo, (writer, value) => EncodeTransferStreamInfo(writer, ((TransferStreamInfo) value)))},
                { typeof(Signature), new Encoder(TransportType.Signature, (writer, value) => EncodeSignature(writer, ((Signature) value))) },
                { typeof(ServerError), new Encoder(TransportType.ServerError, (writer, value) => EncodeServerError(writer, ((ServerError) value))) },
                { typeof(SignatureMismatchError), new Encoder(TransportType.SignatureMismatchError, (writer, value) => EncodeSignatureMismatchError(writer, ((SignatureMismatchError) value))) },
                { typeof(PartialDiffOutOfSync), new Encoder(TransportType.PartialDiffOutOfSync, (writer, value) => EncodeSignatureMismatchError(writer, ((PartialDiffOutOfSync) value))) },
                { typeof(UploadPartiallySucceededError), new Encoder(TransportType.UploadPartialySucceededError, (writer, value) => EncodeUploadPartialySucceededError(writer, ((UploadPartiallySucceededError) value))) },
                { typeof(NotEnoughDiskSpaceError), new Encoder(TransportType.NotEnoughDiskSpaceSpaceError, (writer, value) => EncodeNotEnoughDiskSpaceError(writer, ((NotEnoughDiskSpaceError) value))) },
                { typeof(PendingAuthenticationError), new Encoder(TransportType.PendingAuthenticationError, (writer, value) => EncodePendingAuthenticationError(writer, ((PendingAuthenticationError) value))) },
                { typeof(UserAuthenticationError), new Encoder(TransportType.UserAuthenticationError, (writer, value) => EncodeUserAuthenticationError(writer, ((UserAuthenticationError) value))) },
                { typeof(CvdSuspendedError), new Encoder(TransportType.CvdSuspendedError, (writer, value) => EncodeCvdSuspendedError(writer, ((CvdSuspendedError) value))) },
                { typeof(CanceledByUserError), new Encoder(TransportType.CanceledByUserError, (writer, value) => EncodeCanceledByUserError(writer, ((CanceledByUserError) value))) },
                { typeof(Int32), new Encoder(TransportType.Int,(writer, value) => EncodeInt(writer, ((int) value))) },
                { typeof(Int64), new Encoder(TransportType.Long, (writer, value) => EncodeLong(writer, ((long) value))) },
                { typeof(String), new Encoder(TransportType.String, (writer, value) => EncodeString(writer, ((string) value))) },
                { typeof(byte[]), new Encoder(TransportType.ByteArray, (writer, value) => EncodeByteArray(writer, ((byte[]) value)))},
                { typeof(void), new Encoder(TransportType.Null, (writer, value) => EncodeNull())},
                { typeof(Boolean), new Encoder(TransportType.Boolean, (writer, value) => EncodeBoolean(writer, ((bool) value)))},
                { typeof(UpgradeTransferStreamInfo), new Encoder(TransportType.UpgradeTransferStreamInfo, (writer, value) => EncodeUpgradeTransferStreamInfo(writer, ((UpgradeTransferStreamInfo) value))) }
            };

            // Each decoder must read exactly the bytes its encoder writes, in the same order, or
            // every later parameter in the message is misread.
            decoders = new Dictionary<TransportType, Decoder>
            {
                { TransportType.TransferStreamInfo, new Decoder(typeof(TransferStreamInfo), DecodeTransferStreamInfo) },
                { TransportType.Signature, new Decoder(typeof(Signature), DecodeSignature)  },
                { TransportType.ServerError, new Decoder(typeof(ServerError), DecodeServerError) },
                { TransportType.SignatureMismatchError, new Decoder(typeof(SignatureMismatchError), DecodeSignatureMismatchError) },
                { TransportType.PartialDiffOutOfSync, new Decoder(typeof(PartialDiffOutOfSync), DecodePartialDiffOutOfSyncError) },
                { TransportType.UploadPartialySucceededError, new Decoder(typeof (UploadPartiallySucceededError), DecodeUploadPartialySucceededError) },
                { TransportType.NotEnoughDiskSpaceSpaceError, new Decoder(typeof (NotEnoughDiskSpaceError), DecodeNotEnoughDiskSpaceError) },
                { TransportType.PendingAuthenticationError, new Decoder(typeof (PendingAuthenticationError), DecodePendingAuthenticationError) },
                { TransportType.UserAuthenticationError, new Decoder(typeof (UserAuthenticationError), DecodeUserAuthenticationError) },
                { TransportType.CvdSuspendedError, new Decoder(typeof (CvdSuspendedError), DecodeCvdSuspendedError) },
                { TransportType.CanceledByUserError, new Decoder(typeof (CanceledByUserError), DecodeCanceledByUserError) },
                { TransportType.Int, new Decoder(typeof (Int32), DecodeInt) },
                { TransportType.Long, new Decoder(typeof (Int64), DecodeLong) },
                { TransportType.Ulong, new Decoder(typeof (UInt64), DecodeUlong) },
                { TransportType.String, new Decoder(typeof (String), DecodeString) },
                { TransportType.ByteArray, new Decoder(typeof (byte[]), DecodeByteArray) },
                { TransportType.Serializable, new Decoder(typeof (object), DecodeSerializable) },
                { TransportType.Null, new Decoder(typeof (void), DecodeNull) },
                { TransportType.Boolean, new Decoder(typeof (bool), DecodeBoolean) },
                { TransportType.UpgradeTransferStreamInfo, new Decoder(typeof (UpgradeTransferStreamInfo), DecodeUpgradeTransferStreamInfo) }
            };
        }

        /// <summary>
        /// Gets the message header size.
        /// </summary>
        public int MessageHeaderSize { get { return HeaderSize; } }

        /// <summary>
        /// The first 20 bytes of a frame, up to the parameter count; CompressBuffer copies them
        /// unchanged and deflates only what follows, so the flags stay readable.
        /// </summary>
        private static int UncompressedHeaderSize { get { return OffsetMessageParamCnt; } }

        /// <summary>
        /// Encodes the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "No need - MemoryStream doesn't have a finalizer")]
        public byte[] EncodeMessage(IMessage message)
        {
            byte[] buffer;

            using (var innerStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(innerStream))
                {
                    // The size field is written as 0 here and patched by FillMessageSize once the
                    // final, possibly compressed, length is known.
                    WriteHeader(writer, message.Command, message.Id, message.Flags);
                    WriteParameters(writer, message.Parameters);

                    // Returns either a compressed copy or the plain bytes with the Compressed flag
                    // cleared, so the flags in the buffer always match its contents.
                    buffer = CompressBuffer(message, innerStream);
                    // Has to run after CompressBuffer, because the size must describe the bytes
                    // actually sent.
                    FillMessageSize(buffer);

                    // Records the length before compression and the final frame length.
                    UpdateEncodeStats(innerStream.Length, buffer.Length);
                }
            }

            return buffer;
        }

        /// <summary>
        /// Sets the stat context.
        /// </summary>
        /// <param name="context">The context.</param>
        public void SetStatContext(long context)
        {
            // Applies to every later encode and decode on this instance.
            statContext = context;
        }

        /// <summary>
        /// To be invoked after receiving <b>exactly</b> <see cref="MessageHeaderSize"/> bytes.
        /// </summary>
        /// <param name="encodedMessage">The encoded message.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="len">The length.</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "No need - MemoryStream doesn't have a finalizer")]
        public int ReadMessageSize(byte[] encodedMessage, int offset, int len)
        {
            int messageSize;

            // Only the first 6 bytes of the given range are read.
            using (var reader = new BinaryReader(new MemoryStream(encodedMessage, offset, len)))
            {
                // skip protocol id + version
                reader.ReadByte();
                reader.ReadByte();

                // Byte count after the 6-byte prefix, as FillMessageSize wrote it; DecodeMessage
                // takes exactly that many bytes.
                messageSize = reader.ReadInt32();
            }

            return messageSize;
        }

        /// <summary>
        /// Decodes the message.
        /// </summary>
        /// <param name="encodedMessage">The encoded message.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="len">The length.</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "No need - InflateStream doesn't have a finalizer")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "No need - MemoryStream doesn't have a finalizer")]
        public IMessage DecodeMessage(byte[] encodedMessage, int offset, int len)
        {
            long messageId;
            MessageOpcode messageCmd;
            MessageFlags messageFlags;
            IDictionary<string, object> parameters;

            // The range starts at the command field, so encodedMessage holds a frame without its
            // 6-byte prefix.
            using (var outerStream = new MemoryStream(encodedMessage, offset, len))
            {
                using (var reader = new BinaryReader(outerStream))
                {
                    // Command, id and flags are never compressed, so they are read straight from
                    // the outer stream.
                    messageCmd = (MessageOpcode)reader.ReadInt16();
                    messageId = reader.ReadInt64();
                    messageFlags = (MessageFlags)reader.ReadInt32();

                    logger.VerboseFormat("Decode message: cmd={0}, id={1}, flags={2}", messageCmd, messageId, messageFlags);

                    Stream inStream = outerStream;
                    // With the flag set, everything from the parameter count on is the deflate
                    // output of CompressBuffer; the true argument keeps the outer stream open when
                    // the wrapper is disposed.
                    if ((messageFlags & MessageFlags.Compressed) != 0)
                    {
                        inStream = new CountableDeflateStream(outerStream, CompressionMode.Decompress, true);
                    }

                    using (inStream)
                    {
                        parameters = ReadParameters(inStream);

                        // HeaderSize + len is the size of the whole frame as received, counted as
                        // the compressed figure.
                        UpdateDecodeStats(UncompressedHeaderSize + inStream.Length, HeaderSize + len);
                    }
                }
            }

            // The flags are returned as received, so Compressed stays set on a message that
            // arrived compressed.
            return new Message(messageId, messageCmd, messageFlags, parameters);
        }

        /// <summary>
        /// Lookup order: exact type in the table, then array handling, then XML serialization for
        /// anything else. Null maps to typeof(void), whose encoder writes only the Null tag.
        /// </summary>
        private Encoder GetEncoder(object obj)
        {
            Encoder encoder;

            var type = obj == null ? typeof(void) : obj.GetType();

            if (encoders.TryGetValue(type, out encoder))
            {
                return encoder;
            }

            if (type.IsArray)
            {
                return GetArrayEncoder(type);
            }

            // Unregistered types get a fresh Serializable encoder; its body carries the runtime
            // type name so the receiver can rebuild the object.
            return new Encoder(TransportType.Serializable, EncodeSerializable);
        }

        /// <summary>
        /// Arrays of a registered element type are tagged AtomicTypeArray and carry the element
        /// tag. Any other array is tagged ComplexTypeArray and carries the element type name plus
        /// each element as a serialized object. byte[] never gets here, because it has its own
        /// table entry.
        /// </summary>
        private Encoder GetArrayEncoder(Type type)
        {
            Encoder innerEncoder;
            if (encoders.TryGetValue(type.GetElementType(), out innerEncoder))
            {
                // innerEncoder is captured, so every element is written with the element type's
                // body writer.
                return new Encoder(TransportType.AtomicTypeArray, (writer, o) => EncodeArray(writer, o, innerEncoder));
            }

            innerEncoder = new Encoder(TransportType.Serializable, EncodeSerializable);
            return new Encoder(TransportType.ComplexTypeArray, (writer, o) => EncodeComplexArray(writer, o, innerEncoder));
        }

        private static void WriteHeader(BinaryWriter writer, MessageOpcode cmd, long messageId, MessageFlags messageFlags)
        {
            writer.Write(ProtocolId);
            writer.Write(ProtocolVer);
            // The literal is an int, so exactly 4 bytes are reserved at offset 2.
            writer.Write(0); // place-holder for the message size
            writer.Write((short)cmd);
            writer.Write(messageId);
            writer.Write((int)messageFlags);
        }

        /// <summary>
        /// Writes the little-endian length at offset 2 straight into the final array; e.g. a
        /// 300-byte buffer gets 294.
        /// </summary>
        private static void FillMessageSize(byte[] buffer)
        {
            BinaryWriter writer = new BinaryWriter(new MemoryStream(buffer, OffsetMessageSize, 4));
            writer.Write(buffer.Length - HeaderSize);
        }

        /// <summary>
        /// Overwrites the flags at offset 16 in place; callers pass the MemoryStream's own buffer
        /// before ToArray copies it.
        /// </summary>
        private static void SetMessageFlags(byte[] buffer, MessageFlags messageFlags)
        {
            BinaryWriter writer = new BinaryWriter(new MemoryStream(buffer, OffsetMessageFlags, 4));
            writer.Write((int)messageFlags);
        }

        private void WriteParameters(BinaryWriter writer, ICollection<KeyValuePair<string, object>> parameters)
        {
            // The count is written as 16 bits, matching ReadInt16 in ReadParameters.
            writer.Write((short)parameters.Count);
            foreach (var entry in parameters)
            {
                // Names use BinaryWriter's length-prefixed UTF-8 string format, which ReadString
                // reads back.
                writer.Write(entry.Key);
                EncodeEntry(writer, entry.Value);
            }
        }

        private void EncodeEntry(BinaryWriter writer, object value)
        {
            // Each value is its 16-bit tag followed by its body; the decoder chooses its reader
            // from the tag alone.
            Encoder encoder = GetEncoder(value);
            encoder.EncodeType(writer);
            encoder.EncodeValue(writer, value);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "No need - MemoryStream doesn't have a finalizer")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "No need - DeflateStream doesn't have a finalizer")]
        private static byte[] CompressBuffer(IMessage message, MemoryStream stream)
        {
            // Without the flag, the bytes go out exactly as written.
            if ((message.Flags & MessageFlags.Compressed) == 0)
            {
                return stream.ToArray();
            }

            // Too short to compress: clear the flag in the written header so the receiver does not
            // try to inflate.
            if (stream.Length < MinMessageSizeForCompression)
            {
                SetMessageFlags(stream.GetBuffer(), message.Flags & ~MessageFlags.Compressed);
                return stream.ToArray();
            }

            using (var mstream = new MemoryStream())
            {
                // write the header as is (to later change the flags)
                mstream.Write(stream.GetBuffer(), 0, UncompressedHeaderSize);

                // leaveOpen is true so mstream survives this wrapper; disposing the wrapper
                // flushes the last compressed block before mstream.Length is measured below.
                using (var dstream = new DeflateStream(mstream, CompressionMode.Compress, true))
                {
                    // Only the parameter section after the 20-byte header is deflated.
                    int len = (int)stream.Length - UncompressedHeaderSize;

                    dstream.Write(stream.GetBuffer(), UncompressedHeaderSize, len);
                }

                // Both lengths include the 20-byte header. E.g. 1000 bytes in and 950 out gives
                // 0.95, so the compressed copy is returned with Compressed still set.
                if ((double)mstream.Length / stream.Length < DesiredCompressionRatio)
                {
                    return mstream.ToArray();
                }
            }

            // Compression did not save enough, so send the plain bytes with the flag cleared.
            SetMessageFlags(stream.GetBuffer(), message.Flags & ~MessageFlags.Compressed);
            return stream.ToArray();
        }

        /// <summary>
        /// For array tags this first reads extra bytes from the stream (an element tag or an
        /// element type name), mirroring what EncodeArray and EncodeComplexArray write before the
        /// count.
        /// </summary>
        private Decoder GetDecoder(BinaryReader reader, TransportType type)
        {
            if (type == TransportType.AtomicTypeArray)
            {
                // Element tag that EncodeArray wrote right after the array tag.
                TransportType valueType = (TransportType)reader.ReadInt16();

                Decoder decoder;
                // An unknown element tag falls through to the final lookup, where AtomicTypeArray
                // has no entry, so it ends in the InvalidDataException.
                if (decoders.TryGetValue(valueType, out decoder))
                {
                    Type arrayType = decoder.Type.MakeArrayType();
                    return new Decoder(arrayType, dataReader => DecodeArray(dataReader, decoder.Type, decoder));
                }
            }
            
            if (type == TransportType.ComplexTypeArray)
            {
                // The element type name passes through the same namespace check as single
                // serialized values.
                Type valueType = ReadValueType(reader);
                // Each element is decoded with the Serializable decoder, which reads that
                // element's own type name; valueType only sets the array's element type.
                return new Decoder(valueType.MakeArrayType(), dataReader => DecodeArray(dataReader, valueType, decoders[TransportType.Serializable]));
            }

            Decoder origDecoder;
            if (decoders.TryGetValue(type, out origDecoder))
            {
                return origDecoder;
            }

            throw new InvalidDataException("Unsupported data type on decode: " + type);
        }

        private IDictionary<string, object> ReadParameters(Stream inStream)
        {
            BinaryReader reader = new BinaryReader(inStream);
            // A negative count makes the Dictionary constructor throw.
            short count = reader.ReadInt16();
            IDictionary<string, object> parameters = new Dictionary<string, object>(count);
            for (var i = 0; i < count; ++i)
            {
                var paramName = reader.ReadString();
                var value = DecodeEntry(reader);
                // If a name repeats, the last value read wins.
                parameters[paramName] = value;
            }
            return parameters;
        }

        private object DecodeEntry(BinaryReader reader)
        {
            // The same 16-bit tag that Encoder.EncodeType wrote.
            TransportType type = (TransportType)reader.ReadInt16();
            Decoder decoder = GetDecoder(reader, type);
            return decoder.DecodeValue(reader);
        }

        private void UpdateEncodeStats(long uncompressed, long compressed)
        {
            // Per-context counters when a context is set, global ones otherwise.
            if (statContext.HasValue)
            {
                statManager.AddByContext(CounterNames.TransportUncompressedBytesSent, statContext.Value, uncompressed);
                statManager.AddByContext(CounterNames.TransportCompressedBytesSent, statContext.Value, compressed);
            }
            else
            {
                statManager.Add(CounterNames.TransportUncompressedBytesSent, uncompressed);
                statManager.Add(CounterNames.TransportCompressedBytesSent, compressed);
            }

            // Throughput is taken from the frame length after compression, in kilobytes.
            ServiceStatisticInfrastructure.TryIncrementSparseStatistic(MetricType.ServerNetworkSendThroughput, MathUtils.BytesToKBytes(compressed));
        }

        private void UpdateDecodeStats(long uncompressed, long compressed)
        {
            if (statContext.HasValue)
            {
                statManager.AddByContext(CounterNames.TransportUncompressedBytesReceived, statContext.Value, uncompressed);
                statManager.AddByContext(CounterNames.TransportCompressedBytesReceived, statContext.Value, compressed);
            }
            else
            {
                statManager.Add(CounterNames.TransportUncompressedBytesReceived, uncompressed);
                statManager.Add(CounterNames.TransportCompressedBytesReceived, compressed);
            }

            // Throughput is taken from the received frame size, in kilobytes.
            ServiceStatisticInfrastructure.TryIncrementSparseStatistic(MetricType.ServerNetworkReceiveThroughput, MathUtils.BytesToKBytes(compressed));
        }

        /// <summary>
        /// Resolves an assembly-qualified name written by the encoder; with false, Type.GetType
        /// returns null instead of throwing when the name does not resolve.
        /// </summary>
        private static Type ReadValueType(BinaryReader reader)
        {
            string typeName = reader.ReadString();
            Type type = Type.GetType(typeName, false);
            // The project's own types, and the System value types that calls carry as serializable
            // values (ulong, double, TimeSpan, DateTime).
            if (type == null || type.Namespace == null
                || !(type.Namespace.StartsWith("Ralsalia.", StringComparison.Ordinal)
                     || (type.IsValueType && type.Namespace == "System")))
            {
                // Any name that does not resolve, or a type outside namespaces starting with
                // "Ralsalia." that is not a System value type, is refused. E.g. System.String is a
                // reference type and is refused here.
                throw new InvalidDataException("Unsupported value type on decode: " + typeName);
            }
            return type;
        }

        /// <summary>
        /// Reads one value body; the tag has already been consumed by the caller.
        /// </summary>
        private delegate object DecodeAction(BinaryReader reader);

        /// <summary>
        /// Writes one value body; Encoder.EncodeType writes the tag separately.
        /// </summary>
        private delegate void EncodeAction(BinaryWriter writer, object obj);

        /// <summary>
        /// Represents the encoder struct of the encode action delegation
        /// </summary>
        private class Encoder
        {
            /// <summary>
            /// Wire tag written in front of the body.
            /// </summary>
            private readonly TransportType type;
            private readonly EncodeAction encodeAction;

            /// <summary>
            /// Initializes a new instance of the <see cref="Encoder"/> class.
            /// </summary>
            /// <param name="type">The type.</param>
            /// <param name="encodeAction">The encode action.</param>
            public Encoder(TransportType type, EncodeAction encodeAction)
            {
                this.type = type;
                this.encodeAction = encodeAction;
            }

            /// <summary>
            /// Encodes the type.
            /// </summary>
            /// <param name="writer">The writer.</param>
            public void EncodeType(BinaryWriter writer)
            {
                // The tag is always 16 bits; DecodeEntry and GetDecoder read it back with
                // ReadInt16.
                writer.Write((short)type);
            }

            /// <summary>
            /// Encodes the value.
            /// </summary>
            /// <param name="writer">The writer.</param>
            /// <param name="value">The value.</param>
            public void EncodeValue(BinaryWriter writer, object value)
            {
                encodeAction(writer, value);
            }
        }

        /// <summary>
        /// Represents the decoder struct of the decode action delegation
        /// </summary>
        private class Decoder
        {
            /// <summary>
            /// CLR type of decoded values; GetDecoder uses it to build the array type for
            /// AtomicTypeArray.
            /// </summary>
            private readonly Type type;
            private readonly DecodeAction decodeAction;

            /// <summary>
            /// Initializes a new instance of the <see cref="Decoder"/> class.
            /// </summary>
            /// <param name="type">The type.</param>
            /// <param name="decodeAction">The decode action.</param>
            public Decoder(Type type, DecodeAction decodeAction)
            {
                this.type = type;
                this.decodeAction = decodeAction;
            }

            /// <summary>
            /// Gets the type.
            /// </summary>
            public Type Type
            {
                get
                {
                    return type;
                }
            }

            /// <summary>
            /// Decodes the value.
            /// </summary>
            /// <param name="reader">The reader.</param>
            /// <returns></returns>
            public object DecodeValue(BinaryReader reader)
            {
                return decodeAction(reader);
            }
        }

        #region Encode Methods
        /// <summary>
        /// Layout: type byte, name string, size, raw signature bytes, Int32 block count, then raw
        /// block signature bytes. Signatures have no length prefix; the decoder reads exactly 16
        /// bytes for each, so each one has to be 16 bytes long to keep the stream aligned.
        /// </summary>
        private static void EncodeTransferStreamInfo(BinaryWriter writer, TransferStreamInfo info)
        {
            writer.Write((byte) info.Type);
            writer.Write(info.Name);
            writer.Write(info.Size);
            writer.Write(info.Signature.Bytes);
            
            // A null list and an empty list both write a count of 0, and the decoder returns null
            // block signatures for either.
            if (info.BlockSignatures != null)
            {
                writer.Write(info.BlockSignatures.Count);
                if (info.BlockSignatures.Count > 0)
                {
                    foreach (var block in info.BlockSignatures)
                    {
                        writer.Write(block.Signature.Bytes);
                    }
                }
            }
            else
            {
                writer.Write(0);
            }
        }

        /// <summary>
        /// Same layout as EncodeTransferStreamInfo, using UpgradeSignature bytes;
        /// DecodeUpgradeTransferStreamInfo also reads 16 bytes per signature.
        /// </summary>
        private static void EncodeUpgradeTransferStreamInfo(BinaryWriter writer, UpgradeTransferStreamInfo info)
        {
            writer.Write((byte)info.Type);
            writer.Write(info.Name);
            writer.Write(info.Size);
            writer.Write(info.Signature.SignatureBytes);

            if (info.BlockSignatures != null)
            {
                writer.Write(info.BlockSignatures.Count);
                if (info.BlockSignatures.Count > 0)
                {
                    foreach (var block in info.BlockSignatures)
                    {
                        writer.Write(block.Hash.SignatureBytes);
                    }
                }
            }
            else
            {
                writer.Write(0);
            }
        }

        /// <summary>
        /// Raw bytes only; DecodeSignature reads back exactly 16.
        /// </summary>
        private static void EncodeSignature(BinaryWriter writer, Signature signature)
        {
            writer.Write(signature.Bytes);
        }

        private static void EncodeServerError(BinaryWriter writer, ServerError error)
        {
            // Sent as an Int32 and cast back to ServerError.Code on decode.
            writer.Write((int)error.ErrorCode);
        }

        /// <summary>
        /// Count first, then the more-mismatches flag, then for each entry: path, expected and
        /// actual signature bytes, expected and actual size, and a content type byte.
        /// </summary>
        private static void EncodeSignatureMismatchError(BinaryWriter writer, SignatureMismatchError error)
        {
            writer.Write(error.Mismatches.Count);
            writer.Write(error.HasMoreMismatches);

            foreach (var mismatch in error.Mismatches)
            {
                writer.Write(mismatch.Path);
                writer.Write(mismatch.ExpectedSig.Bytes);
                writer.Write(mismatch.ActualSig.Bytes);
                writer.Write(mismatch.ExpectedSize);
                writer.Write(mismatch.ActualSize);
                writer.Write((byte) mismatch.MismatchContent);
            }
        }

        /// <summary>
        /// Failure count, then for each failure its IO error code (read back as Int32) and its
        /// path.
        /// </summary>
        private static void EncodeUploadPartialySucceededError(BinaryWriter writer, UploadPartiallySucceededError error)
        {
            writer.Write(error.Failures.Count);

            foreach (var failure in error.Failures)
            {
                writer.Write(failure.IoErrorCode);
                writer.Write(failure.FilePath);
            }
        }

        /// <summary>
        /// Read back as a char followed by a UInt64.
        /// </summary>
        private static void EncodeNotEnoughDiskSpaceError(BinaryWriter writer, NotEnoughDiskSpaceError error)
        {
            writer.Write(error.DriveLetter);
            writer.Write(error.RequiredSize);
        }

        private static void EncodePendingAuthenticationError(BinaryWriter writer, PendingAuthenticationError error)
        {
            writer.Write(error.UserMessage);
        }

        private static void EncodeUserAuthenticationError(BinaryWriter writer, UserAuthenticationError error)
        {
            // Read back as an Int32.
            writer.Write(error.Win32Error);
        }

        private static void EncodeCvdSuspendedError(BinaryWriter writer, CvdSuspendedError error)
        {
            // Read back as a Boolean.
            writer.Write(error.Manual);
        }

        private static void EncodeCanceledByUserError(BinaryWriter writer, CanceledByUserError error)
        {
            // Sent as an Int32 and cast back to CancelSource on decode.
            writer.Write((int)error.Source);
        }

        /// <summary>
        /// Needs an explicit Int32 length, because BinaryWriter.Write(byte[]) writes the bytes
        /// alone.
        /// </summary>
        private static void EncodeByteArray(BinaryWriter writer, byte[] bytes)
        {
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static void EncodeString(BinaryWriter writer, string value)
        {
            writer.Write(value);
        }

        private static void EncodeLong(BinaryWriter writer, long value)
        {
            writer.Write(value);
        }

        private static void EncodeInt(BinaryWriter writer, int value)
        {
            writer.Write(value);
        }

        private static void EncodeBoolean(BinaryWriter writer, bool value)
        {
            writer.Write(value);
        }

        /// <summary>
        /// Writes the element tag, an Int32 count, then each body with no per-element tag; every
        /// element uses the same encoder.
        /// </summary>
        private static void EncodeArray(BinaryWriter writer, object value, Encoder encoder)
        {
            encoder.EncodeType(writer);
            var array = (System.Collections.ICollection)value;
            writer.Write(array.Count);
            foreach (object o in array)
            {
                encoder.EncodeValue(writer, o);
            }
        }

        /// <summary>
        /// Writes the array's element type name, an Int32 count, then each element through
        /// EncodeSerializable, which adds that element's own type name.
        /// </summary>
        private static void EncodeComplexArray(BinaryWriter writer, object value, Encoder encoder)
        {
            var array = (System.Collections.ICollection)value;
            // Element type of the array object itself, e.g. Foo for Foo[]; the decoder uses it
            // only to create the array.
            Type t = array.GetType().GetElementType();
            writer.Write(t.AssemblyQualifiedName);
            writer.Write(array.Count);
            foreach (object o in array)
            {
                encoder.EncodeValue(writer, o);
            }
        }

        /// <summary>
        /// Logs the failure and the object, then rethrows the same exception, so EncodeMessage
        /// fails as a whole.
        /// </summary>
        private static void EncodeSerializable(BinaryWriter writer, object value)
        {
            try
            {
                EncodeSerializableInner(value, writer);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to encode an object", ex);
                logger.ErrorFormat("object: {0}", value);
                throw;
            }
        }

        /// <summary>
        /// Body: assembly-qualified type name, Int32 byte length, then the XML bytes.
        /// </summary>
        private static void EncodeSerializableInner(object value, BinaryWriter writer)
        {
            var t = value.GetType();
            writer.Write(t.AssemblyQualifiedName);
            using (var inner = new MemoryStream())
            {
                XmlUtils.XmlSerializeObject(value, new StreamWriter(inner));
                // GetBuffer can be longer than the data, so only Length bytes are written.
                var len = (int)inner.Length;
                writer.Write(len);
                writer.Write(inner.GetBuffer(), 0, len);
            }
        }

        /// <summary>
        /// A null value is only the Null tag; DecodeNull reads nothing back.
        /// </summary>
        private static void EncodeNull()
        {
            // no need to do anything
        }
        #endregion

        #region Decode Methods
        /// <summary>
        /// Mirrors EncodeTransferStreamInfo field for field.
        /// </summary>
        private static object DecodeTransferStreamInfo(BinaryReader reader)
        {
            var type = (StreamType)reader.ReadByte();
            var name = reader.ReadString();
            var size = reader.ReadInt64();
            var signatureBytes = reader.ReadBytes(16);
            // The count written as Int32 is read as unsigned; a value of 0 leaves blockSignatures
            // null.
            var numOfSigBlocks = reader.ReadUInt32();
            BlockInfo[] blockSignatures = null;

            if (numOfSigBlocks > 0)
            {
                blockSignatures = ArrayAllocator<BlockInfo>.Allocate((int)numOfSigBlocks);
                for (int i = 0; i < numOfSigBlocks; i++)
                {
                    var hashBytes = reader.ReadBytes(16);
                    blockSignatures[i] = new BlockInfo(new Signature(hashBytes));
                }
            }

            return new TransferStreamInfo(type, name, size, new Signature(signatureBytes), blockSignatures);
        }

        /// <summary>
        /// Mirrors EncodeUpgradeTransferStreamInfo field for field.
        /// </summary>
        private static object DecodeUpgradeTransferStreamInfo(BinaryReader reader)
        {
            var type = (UpgradeStreamType)reader.ReadByte();
            var name = reader.ReadString();
            var size = reader.ReadInt64();
            var signatureBytes = reader.ReadBytes(16);
            var numOfSigBlocks = reader.ReadUInt32();
            UpgradeBlockInfo[] blockSignatures = null;

            if (numOfSigBlocks > 0)
            {
                blockSignatures = ArrayAllocator<UpgradeBlockInfo>.Allocate((int)numOfSigBlocks);
                for (int i = 0; i < numOfSigBlocks; i++)
                {
                    var hashBytes = reader.ReadBytes(16);
                    blockSignatures[i] = new UpgradeBlockInfo(new UpgradeSignature { SignatureBytes = hashBytes });
                }
            }

            return new UpgradeTransferStreamInfo(type, name, size, new UpgradeSignature { SignatureBytes = signatureBytes }, blockSignatures);
        }

        /// <summary>
        /// Exactly 16 bytes, with no length prefix.
        /// </summary>
        private static object DecodeSignature(BinaryReader reader)
        {
            return new Signature(reader.ReadBytes(16));
        }

        private static object DecodeServerError(BinaryReader reader)
        {
            return new ServerError((ServerError.Code)reader.ReadInt32());
        }

        /// <summary>
        /// Mirrors EncodeSignatureMismatchError; mismatchCount sizes the list before any entry is
        /// read.
        /// </summary>
        private static object DecodeSignatureMismatchError(BinaryReader reader)
        {
            var mismatchCount = reader.ReadInt32();
            var hasMoreMismatches = reader.ReadBoolean();
            var mismatches = new List<SignatureMismatchInfo>(mismatchCount);
            for (var i = 0; i < mismatchCount; ++i)
            {
                var path = reader.ReadString();
                var expected = new Signature(reader.ReadBytes(16));
                var actual = new Signature(reader.ReadBytes(16));
                var expectedFileSize = reader.ReadInt64();
                var actualFileSize = reader.ReadInt64();
                var mismatchContentType = (Common.Exceptions.SignatureMismatchType)reader.ReadByte();
                mismatches.Add(new SignatureMismatchInfo(path, expected, actual, expectedFileSize, actualFileSize, mismatchContentType));
            }

            return new SignatureMismatchError(mismatches, hasMoreMismatches);
        }

        /// <summary>
        /// Reads the same layout as DecodeSignatureMismatchError, because the encoder writes
        /// PartialDiffOutOfSync with the SignatureMismatchError writer; only the returned type
        /// differs.
        /// </summary>
        private static object DecodePartialDiffOutOfSyncError(BinaryReader reader)
        {
            var mismatchCount = reader.ReadInt32();
            var hasMoreMismatches = reader.ReadBoolean();
            var mismatches = new List<SignatureMismatchInfo>(mismatchCount);
            for (var i = 0; i < mismatchCount; ++i)
            {
                var path = reader.ReadString();
                var expected = new Signature(reader.ReadBytes(16));
                var actual = new Signature(reader.ReadBytes(16));
                var expectedFileSize = reader.ReadInt64();
                var actualFileSize = reader.ReadInt64();
                var mismatchContentType = (Common.Exceptions.SignatureMismatchType)reader.ReadByte();
                mismatches.Add(new SignatureMismatchInfo(path, expected, actual, expectedFileSize, actualFileSize, mismatchContentType));
            }

            return new PartialDiffOutOfSync(mismatches, hasMoreMismatches);
        }

        /// <summary>
        /// Mirrors EncodeUploadPartialySucceededError: count, then code and path pairs.
        /// </summary>
        private object DecodeUploadPartialySucceededError(BinaryReader reader)
        {
            var failureCount = reader.ReadInt32();
            var failures = new List<UploadPartiallySucceededInfo>(failureCount);
            for (var i = 0; i < failureCount; ++i)
            {
                var errorCode = reader.ReadInt32();
                var path = reader.ReadString();
                failures.Add(new UploadPartiallySucceededInfo(errorCode, path));
            }

            return new UploadPartiallySucceededError(failures);
        }

        private static object DecodeNotEnoughDiskSpaceError(BinaryReader reader)
        {
            // C# evaluates the constructor argument before the initializer, so the char is read
            // before the UInt64, matching the write order.
            return new NotEnoughDiskSpaceError(reader.ReadChar()) { RequiredSize = reader.ReadUInt64() };
        }

        private static object DecodePendingAuthenticationError(BinaryReader reader)
        {
            return new PendingAuthenticationError(reader.ReadString());
        }

        private static object DecodeUserAuthenticationError(BinaryReader reader)
        {
            return new UserAuthenticationError(reader.ReadInt32());
        }

        private static object DecodeCvdSuspendedError(BinaryReader reader)
        {
            return new CvdSuspendedError(reader.ReadBoolean());
        }

        private static object DecodeCanceledByUserError(BinaryReader reader)
        {
            return new CanceledByUserError((CancelSource)reader.ReadInt32());
        }

        private static object DecodeInt(BinaryReader reader)
        {
            return reader.ReadInt32();
        }

        private static object DecodeLong(BinaryReader reader)
        {
            return reader.ReadInt64();
        }

        /// <summary>
        /// No encoder entry uses this tag, so a ulong value encoded by this class goes out as
        /// Serializable instead.
        /// </summary>
        private static object DecodeUlong(BinaryReader reader)
        {
            return reader.ReadUInt64();
        }

        private static object DecodeString(BinaryReader reader)
        {
            return reader.ReadString();
        }

        /// <summary>
        /// The length passes through ArrayAllocator.ValidateAllocation before ReadBytes allocates.
        /// </summary>
        private static object DecodeByteArray(BinaryReader reader)
        {
            var lenBuffer = reader.ReadInt32();
            ArrayAllocator<byte>.ValidateAllocation(lenBuffer);
            return reader.ReadBytes(lenBuffer);
        }

        /// <summary>
        /// Reads the Int32 count, creates an array of elementType and fills it with one decoder
        /// call per element; no per-element tag is read.
        /// </summary>
        private static object DecodeArray(BinaryReader reader, Type elementType, Decoder decoder)
        {
            var len = reader.ReadInt32();
            Array array = ArrayAllocator<object>.CreateArrayInstance(elementType, (long)len);
            for (var i = 0; i < len; ++i)
            {
                var value = decoder.DecodeValue(reader);
                array.SetValue(value, i);
            }
            return array;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Not necessary - MemoryStream does not have a finalizer")]
        private static object DecodeSerializable(BinaryReader reader)
        {
            // Type name first, then the Int32 length, then the XML bytes, as
            // EncodeSerializableInner wrote them.
            Type type = ReadValueType(reader);
            int len = reader.ReadInt32();
            ArrayAllocator<byte>.ValidateAllocation(len);
            byte[] bytes = reader.ReadBytes(len);
            MemoryStream ms = new MemoryStream(bytes, 0, bytes.Length);
            return XmlUtils.XmlDeserializeObject(new StreamReader(ms), type);
        }

        /// <summary>
        /// Null has no body, so nothing is read.
        /// </summary>
        private static object DecodeNull(BinaryReader reader)
        {
            return null;
        }

        /// <summary>
        /// Single byte, as BinaryWriter.Write(bool) wrote it.
        /// </summary>
        private static object DecodeBoolean(BinaryReader reader)
        {
            return reader.ReadBoolean();
        }
        #endregion
    }
}
