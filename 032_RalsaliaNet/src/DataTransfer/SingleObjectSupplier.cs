/*
 * Sends one object, either a file or a byte array, as a single transfer stream, and also acts as
 * the stream manager for the single signature-set response from the receiver. The object is sent
 * either as plain file data or, when block diff is enabled and the size reaches the minimum chunk
 * size, as a block-diff sender built from chunk hashes. When the response stream's last progress
 * arrives, its response info is passed to the block-diff sender. Completion and normal sending are
 * handled by SingleStreamSupplier.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net.DataTransfer
{
  /// <summary>
  /// An IStreamSupplier that can supply a single stream from memory/file. Also handles sending the response and receiving the signature.
  /// </summary>
  public class SingleObjectSupplier : SingleStreamSupplier, IStreamManager
  {
    private static readonly ILogger logger = LogFactory.GetLogger(typeof(SingleObjectSupplier));
    /// <summary>
    /// Created in CreateStream and set to null once the last progress has been handled.
    /// </summary>
    private SignatureResponseStream responseStream;

    // Create supplier based on file
    public SingleObjectSupplier(IFileOpener fileOpener,  string path, string streamName, IOptimizationOptions options, Action<long, bool> itemCallback,
                                Action<ServerError> completionCallback, IChunkHashEnumeratorCache chunkHashEnumeratorCache)
      : base(CreateTransferStream(fileOpener, path, streamName, options, chunkHashEnumeratorCache), itemCallback, completionCallback)
    {
    }

    // Create supplier based on memory buffer
    public SingleObjectSupplier(byte[] data, string streamName, IOptimizationOptions options, Action<long, bool> itemCallback,
                                Action<ServerError> completionCallback, IChunkHashEnumeratorCache chunkHashEnumeratorCache)
      : base(CreateTransferStream(data, streamName, options, chunkHashEnumeratorCache), itemCallback, completionCallback)
    {
    }

    private static ITransferStream CreateTransferStream(IFileOpener opener, string path, string streamName, IOptimizationOptions options, IChunkHashEnumeratorCache chunkHashEnumeratorCache)
    {
      // Opens the file for reading as plain data; the stream is owned by the transfer stream built
      // below.
      IFileStream stream = opener.OpenFileRead(new FileProperties
      {
        path = path,
        type = FileType.PlainData
      });

      // A file stream without a signature attribute is sent with Signature.EmptySignature.
      Signature streamSignature = GetStreamSignature(stream);
      
      // Example: with EnableBlockDiff true and MinSizeToChunk 1048576, a 2000000-byte file is sent
      // as a block diff and a 500-byte file is sent whole; a file of exactly 1048576 bytes is also
      // chunked.
      if (NeedsToChunk(options, stream.Length))
      {
        TransferStreamInfo fromInfo = new TransferStreamInfo(StreamType.BlockDiff, streamName, stream.Length, streamSignature);
        logger.TraceFormat("Generating block diff for {0}: {1}", streamName, fromInfo);

        IEnumerable<ChunkInfo> fromChunks = chunkHashEnumeratorCache.EnumerateChunkHashes(opener, path, streamSignature);

        return new BlockDiffSenderStream(fromChunks, stream, fromInfo);
      }

      return new FileStreamAdapter(stream, new TransferStreamInfo(StreamType.FileData, streamName, stream.Length, streamSignature));
    }

    private static Signature GetStreamSignature(IFileStream stream)
    {
      Signature attribute = stream.Signature;
      if (attribute.IsNull)
        return Signature.EmptySignature;

      return attribute;
    }

    private static ITransferStream CreateTransferStream(byte[] data, string streamName, IOptimizationOptions options, IChunkHashEnumeratorCache chunkHashEnumeratorCache)
    {
      // A byte array has no stored signature, so one is computed over the full buffer.
      Signature originalSignature = GetSignature(data);

      if (NeedsToChunk(options, data.Length))
      {
        TransferStreamInfo fromInfo = new TransferStreamInfo(StreamType.BlockDiff, streamName, data.Length, originalSignature);
        logger.TraceFormat("Generating block diff for {0}: {1}", streamName, fromInfo);

        // Chunk hashes are read from one MemoryBasedStream, and a separate MemoryBasedStream over
        // the same array is handed to the sender.
        IEnumerable<ChunkInfo> originalChunks = chunkHashEnumeratorCache.EnumerateChunkHashes((IFileStream)new MemoryBasedStream(data));

        return new BlockDiffSenderStream(originalChunks, new MemoryBasedStream(data), fromInfo);
      }
      return  new FileStreamAdapter(new MemoryBasedStream(data), new TransferStreamInfo(StreamType.FileData, streamName, data.Length, originalSignature));      
    }

    private static Signature GetSignature(byte[] data)
    {
      using (SignatureCalc sigCalc = new SignatureCalc())
      {
        return sigCalc.CalculateSignature(data);
      }
    }

    private static bool NeedsToChunk(IOptimizationOptions options, long dataSize)
    {
      return options.EnableBlockDiff && dataSize >= options.MinSizeToChunk;
    }

    public ServerError CreateStream(int streamId, TransferStreamInfo streamInfo, IXmitTarget responseCallback)
    {
      // Only a SignatureSetResponse stream is accepted; any other type throws ArgumentException.
      if (streamInfo.Type != StreamType.SignatureSetResponse)
        throw new ArgumentException("Unexpected stream type: " + streamInfo);

      // Replaces any earlier response stream without closing it.
      this.responseStream = new SignatureResponseStream(streamInfo);
   
      return ServerError.Success;
    }

    public ITransferStream GetStream(int streamId)
    {
      // Ignores streamId, because this manager has only one stream.
      return responseStream;
    }

    public void UpdateStreamProgress(int streamId, long bytesWritten, bool isLast)
    {
      // The cast requires streamToSend to be the block-diff sender, which CreateTransferStream
      // builds only when NeedsToChunk holds; the response is closed normally only after its info
      // has been handed over.
      if (isLast)
      {
        ((BlockDiffSenderStream)this.streamToSend).SetBlockDiff(this.responseStream.ResponseInfo);
        this.responseStream.Close(false);
        this.responseStream = null;
      }
    }

    public void CloseStream(int streamId)
    {
      // Close(true) is the form used on cleanup paths in these files, and Close(false) is used
      // after a normal last update.
      if (this.responseStream != null)
        this.responseStream.Close(true);
    }

    public void CleanUp()
    {
      // The finally block ensures the outgoing stream is still closed and released even if closing
      // the response stream throws.
      try
      {       
        if (this.responseStream != null)
          this.responseStream.Close(true);
      }
      finally
      {
        if (this.streamToSend != null)
        {
          this.streamToSend.Close(true);
          this.streamToSend = null;
        }
      }
    }

    public System.Collections.Generic.IList<string> RemoveSignatureMismatchList(Signature signature, SignatureMismatchType signatureMismatchType)
    {
    	// Signature mismatch lists are not supported by this supplier.
    	throw new NotSupportedException();
    }

    public void Flush()
    {
    }

    public void UpdateStreamProgress(int streamId, long bytesWritten, bool isLast, Action<Common.FileSystem.IoStatus, Action<Common.FileSystem.IoStatus>, Action<ServerError>> closeCompletionCallback)
    {
      // Progress is applied synchronously, then the close continuation is reported as
      // IoStatus.Success with no-op callbacks.
      UpdateStreamProgress(streamId, bytesWritten, isLast);
      closeCompletionCallback(Common.FileSystem.IoStatus.Success, x => { }, x => { });
    }
  }
}
