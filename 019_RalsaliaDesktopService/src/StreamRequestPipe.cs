/*
 * Exchanges binary messages with the mini filter driver over a pipe opened by Connect, which must
 * run before any other member because every send and receive goes through the pipe object it
 * stores. GetStreamRequest decodes one incoming message field by field into a StreamRequest and
 * resolves the path and the requesting process's executable path along the way. The request
 * context read from the driver is sent back unchanged in the completion or failure reply, so it is
 * what ties a reply to its request. All outgoing messages, the mode switches included, share one
 * fixed-size layout built by CreateRequestBuffer.
 */
using System;
using System.IO;
using System.Text;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Handles a named pipe between service and the mini filter driver.
    /// </summary>
    public class StreamRequestPipe : IStreamRequestPipe, IDisposable
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof (StreamRequestPipe));
        /// <summary>
        /// Path strings arrive as UTF-16 little-endian bytes, so their length prefix counts bytes,
        /// not characters: 20 bytes decode to 10 characters.
        /// </summary>
        private readonly Encoding encoding = Encoding.Unicode;

        /// <summary>
        /// Null until Connect runs; Dispose tolerates that case.
        /// </summary>
        private IMiniFilterPipe miniFilterPipe;

        #region IStreamRequestPipe Members

        /// <summary>
        /// Connects to the pipe.
        /// </summary>
        public void Connect()
        {
            miniFilterPipe = T.Self.CreateMiniFilterPipe(@"\MirageStreamPort");
            logger.Debug("Connected to mini filter stream port");
        }

        /// <summary>
        /// Disconnects from the pipe.
        /// </summary>
        public void Dispose()
        {
            if (miniFilterPipe != null)
            {
                miniFilterPipe.Dispose();
            }
        }

        /// <summary>
        /// Receive a stream request.
        /// </summary>
        /// <returns>Return an instance of the StreamRequest.</returns>
        public StreamRequest GetStreamRequest()
        {
            StreamRequest request;
            // Fields are read in wire order: type, context, pid, index number, path. Reading any
            // of them out of order shifts every later field. The reader is disposed once the
            // request is built.
            using (IBinaryStreamReader reader = miniFilterPipe.GetMessage())
            {
                var type = ExtractType(reader);
                var context = ExtractContext(reader);
                var pid = ExtractPid(reader);
                var indexNumber = ExtractIndexNumber(reader);
                string path = ExtractPath(reader);
                string exePath = SafeGetProcessFullPath(pid);
                logger.TraceFormat("Stream request {0} {1} {2} {3}", type, context, path, exePath);
                request = new StreamRequest(path, context, type, pid, indexNumber, exePath);
            }
            return request;
        }

        /// <summary>
        /// Any exception from the lookup is logged at debug level and becomes an empty string, so a
        /// process that cannot be resolved does not stop the request from being returned.
        /// </summary>
        private string SafeGetProcessFullPath(uint pid)
        {
            try
            {
                return T.Self.GetProcessFullPath(pid);
            }
            catch (Exception ex)
            {
                logger.DebugFormat("GetProcessFullPath failed with {0}", ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Complete the previously received stream request.
        /// </summary>
        /// <param name="request">Request to complete.</param>
        public void CompleteStreamRequest(StreamRequest request)
        {
            logger.TraceFormat("Completing I/O request for file {0} context {1} type {2}", 
                request.path, request.requestContext, request.type);
            // Only the context reaches the driver; the path and type are used just for logging.
            byte[] buffer = CreateRequestBuffer(DriverConstants.StreamPipeRequestCode.COMPLETE_REQUEST,
                request.requestContext);
            miniFilterPipe.SendMessage(buffer);
            logger.Trace("Sent complete message for file " + request.path + " successfully.");
        }

        /// <summary>
        /// Fail the previously received stream request.
        /// </summary>
        /// <param name="request">Request to fail.</param>
        public void FailStreamRequest(StreamRequest request)
        {
            logger.TraceFormat("Failing I/O request for file {0} context {1} type {2} ",
                request.path, request.requestContext, request.type);
            byte[] buffer = CreateRequestBuffer(DriverConstants.StreamPipeRequestCode.FAIL_REQUEST,
                request.requestContext);
            miniFilterPipe.SendMessage(buffer);
            logger.Trace("Sent fail message for file " + request.path + " successfully.");
        }

        /// <summary>
        /// Ask the driver to switch to streaming mode.
        /// </summary>
        public void SwitchDriverToStreamingMode()
        {
            logger.DebugFormat("Switching driver to streaming mode.");
            // Mode switches carry no payload, so a zero pointer fills the data slot to keep the
            // common layout.
            IntPtr data = IntPtr.Zero;
            byte[] buffer = CreateRequestBuffer(DriverConstants.StreamPipeRequestCode.SWITCH_TO_STREAMING, data);
            miniFilterPipe.SendMessage(buffer);
            logger.DebugFormat("Driver switched to streaming mode.");
        }

        /// <summary>
        /// Ask the driver to switch to non-streaming mode.
        /// </summary>
        public void SwitchDriverToNonStreamingMode()
        {
            logger.DebugFormat("Switching driver to non-streaming mode.");
            IntPtr data = IntPtr.Zero;
            byte[] buffer = CreateRequestBuffer(DriverConstants.StreamPipeRequestCode.SWITCH_TO_NON_STREAMING, data);
            miniFilterPipe.SendMessage(buffer);
            logger.DebugFormat("Driver switched to non-streaming mode.");
        }

        #endregion

        /// <summary>
        /// Writes a 4-byte code and then a pointer-sized value into a zeroed buffer of the fixed
        /// message size. In a 64-bit process that is 4 + 8 = 12 bytes, and the rest stays zero. The
        /// buffer must be at least that large for both writes to fit.
        /// </summary>
        private byte[] CreateRequestBuffer(DriverConstants.StreamPipeRequestCode code, IntPtr data)
        {
            var buffer = new byte[DriverConstants.StreamPipeMessageSize];
            using (var writer = new BinaryWriter(new MemoryStream(buffer)))
            {
                writer.Write((Int32) code);
                WriteIntPtr(writer, data);
                writer.Flush();
            }
            return buffer;
        }

        /// <summary>
        /// The width follows IntPtr.Size, 4 bytes in a 32-bit process and 8 in a 64-bit one,
        /// mirroring ExtractContext.
        /// </summary>
        private void WriteIntPtr(BinaryWriter binaryWriter, IntPtr data)
        {
            if (IntPtr.Size == 4)
            {
                binaryWriter.Write(data.ToInt32());
                return;
            }
            binaryWriter.Write(data.ToInt64());
        }

        #region Message extraction

        private uint ExtractPid(IBinaryStreamReader reader)
        {
            return reader.ReadUInt32();
        }

        private long ExtractIndexNumber(IBinaryStreamReader reader)
        {
            return reader.ReadInt64();
        }

        private StreamRequestType ExtractType(IBinaryStreamReader reader)
        {
            return (StreamRequestType) reader.ReadInt32();
        }

        /// <summary>
        /// Reads 4 or 8 bytes depending on IntPtr.Size, so the offsets of all later fields depend
        /// on the process bitness.
        /// </summary>
        private IntPtr ExtractContext(IBinaryStreamReader reader)
        {
            if (IntPtr.Size == 4)
            {
                return new IntPtr(reader.ReadInt32());
            }
            return new IntPtr(reader.ReadInt64());
        }

        /// <summary>
        /// The raw string is passed to GetDosPath, and when that returns null the raw string is
        /// kept as the path.
        /// </summary>
        private string ExtractPath(IBinaryStreamReader reader)
        {
            var ntPath = ExtractString(reader);
            var path = T.Self.GetDosPath(ntPath);
            return path ?? ntPath;
        }

        private string ExtractString(IBinaryStreamReader reader)
        {
            // The 32-bit byte count comes just before the string bytes.
            var byteCount = reader.ReadInt32();
            byte[] bytes = reader.ReadBytes(byteCount);
            return encoding.GetString(bytes);
        }

        #endregion
    }
}
